/*
 * Drains four FIFO job queues in a fixed priority: OBJ loads first, then colour textures, normal
 * textures, and 360 textures. Each RunSomeJobs call polls download status and runs jobs until
 * about 200 ms have elapsed. A job still unfinished after Run becomes the single pending job, and
 * later calls do nothing else until it reports finished. The return value tells the caller whether
 * to call again.
 */
using System;
using System.Collections.Generic;

namespace RalraDor.Metaverse.CommonLibrary
{
    public class PrefabFactoryAsyncJobsRunner
    {
        private PrefabFactoryDownloader _downloader;
        private PrefabFactoryCache _cache;

        private Queue<PrefabFactoryAsyncJobLoadObj> _objLoadJobsQueue;
        private Queue<PrefabFactoryAsyncJobLoadTexture> _textureColorJobsQueue;
        private Queue<PrefabFactoryAsyncJobLoadTexture> _textureNormalJobsQueue;
        private Queue<PrefabFactoryAsyncJobLoadTexture> _texture360JobsQueue;

        /// <summary>
        /// At most one job is pending at a time. While it is set, no queue is touched.
        /// </summary>
        private IPrefabFactoryAsyncJob _currentPendingJob;

        public PrefabFactoryAsyncJobsRunner(PrefabFactoryDownloader downloader, PrefabFactoryCache cache)
        {
            _downloader = downloader;
            _cache = cache;
            _objLoadJobsQueue = new Queue<PrefabFactoryAsyncJobLoadObj>();
            _textureColorJobsQueue = new Queue<PrefabFactoryAsyncJobLoadTexture>();
            _textureNormalJobsQueue = new Queue<PrefabFactoryAsyncJobLoadTexture>();
            _texture360JobsQueue = new Queue<PrefabFactoryAsyncJobLoadTexture>();
        }

        public void AddObjLoadJob(PrefabFactoryAsyncJobLoadObj job)
        {
            _objLoadJobsQueue.Enqueue(job);
        }
        public void AddTextureColorLoadJob(PrefabFactoryAsyncJobLoadTexture job)
        {
            _textureColorJobsQueue.Enqueue(job);
        }
        public void AddTexture360LoadJob(PrefabFactoryAsyncJobLoadTexture job)
        {
            _texture360JobsQueue.Enqueue(job);
        }
        public void AddTextureNormalLoadJob(PrefabFactoryAsyncJobLoadTexture job)
        {
            _textureNormalJobsQueue.Enqueue(job);
        }
        
        public void SetRushMode(bool isRush)
        {
            _downloader.SetRushMode(isRush);
        }

        // Reurns true if some jhobs are remaining
        public bool RunSomeJobs()
        {
            double maxMsToSpendGlobally = 200.0;
            DateTime beginTime = DateTime.UtcNow;
            // Download status is polled before the pending-job check, so downloads keep
            // progressing on calls that do nothing else.
            _downloader.UpdateAsyncDownloadsStatus();

            // If we had a pending job, we wait for it and skip all next ones
            if (_currentPendingJob != null)
            {
                // A call that clears a finished pending job goes on to run queued jobs in the same
                // call. A call that finds it still running returns true even when all queues are
                // empty.
                if (_currentPendingJob.IsFinished())
                {
                    _currentPendingJob = null;
                }
                else
                {
                    return true; // still more jobs to finalise
                }
            }

            // The time budget is checked only before dequeuing. A single 250 ms job therefore runs
            // to completion, and every later loop condition fails at once, leaving the other
            // queues for the next call.
            while (_objLoadJobsQueue.Count > 0 && (DateTime.UtcNow - beginTime).TotalMilliseconds < maxMsToSpendGlobally)
            {   
                var job = _objLoadJobsQueue.Dequeue();
                job.Run(_downloader, _cache);
                if (!job.IsFinished())
                {
                    _currentPendingJob = job;
                    return true;
                }
            }

            while (_textureColorJobsQueue.Count > 0 && (DateTime.UtcNow - beginTime).TotalMilliseconds < maxMsToSpendGlobally)
            {
                var job = _textureColorJobsQueue.Dequeue();
                job.Run(_downloader, _cache);
                if (!job.IsFinished())
                {
                    _currentPendingJob = job;
                    return true;
                }
            }
            while (_textureNormalJobsQueue.Count > 0 && (DateTime.UtcNow - beginTime).TotalMilliseconds < maxMsToSpendGlobally)
            {
                var job = _textureNormalJobsQueue.Dequeue();
                job.Run(_downloader, _cache);
                if (!job.IsFinished())
                {
                    _currentPendingJob = job;
                    return true;
                }
            }
            while (_texture360JobsQueue.Count > 0 && (DateTime.UtcNow - beginTime).TotalMilliseconds < maxMsToSpendGlobally)
            {
                var job = _texture360JobsQueue.Dequeue();
                job.Run(_downloader, _cache);
                if (!job.IsFinished())
                {
                    _currentPendingJob = job;
                    return true;
                }
            }

            // False is returned only when all four queues are empty and no job has been left
            // pending in this call.
            if (_objLoadJobsQueue.Count <= 0 &&
                _textureColorJobsQueue.Count <= 0 &&
                _textureNormalJobsQueue.Count <= 0 &&
                _texture360JobsQueue.Count <= 0
            )
            {
                return false;
            }
            return true;
        }
    }
}
