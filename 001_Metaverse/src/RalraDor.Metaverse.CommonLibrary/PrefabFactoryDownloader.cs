/*
 * Fetches resource files by URL, using a disk cache of file bytes and last-modified metadata,
 * either synchronously on the calling thread or through a single background worker thread. For the
 * async path, a caller enqueues one task keyed by URL, the worker thread performs the request and
 * fills in the task's result fields, and the owner must keep calling UpdateAsyncDownloadsStatus,
 * which runs the callback on its own thread and removes the task. Only one task may be pending at
 * a time, so the next async request can be enqueued only after the previous callback has been
 * delivered. Both paths send conditional requests when metadata exists, and they treat 304
 * responses and DNS, timeout or connection failures as "not modified", reading the cached copy
 * instead.
 */
using RalraDor.Network.CommonLibrary;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Threading;

namespace RalraDor.Metaverse.CommonLibrary
{
    public class PrefabFactoryDownloader
    {
        /// <summary>
        /// Shared state for one async download: the worker thread writes the flags and result
        /// fields, and UpdateAsyncDownloadsStatus reads them once IsStarted and IsFinished are both
        /// true.
        /// </summary>
        private class InThreadDownloadTask
        {
            public string AbsoluteUrl { get; set; }

            public bool IsStarted { get; set; }

            public bool IsFinished { get; set; }

            public bool IsFinishedOnError { get; set; }

            public PrefabFactoryCache.CachedFileMetaData MetaData { get; set; }

            /// <summary>
            /// True when the server answered 304 or the network was unreachable; the caller then
            /// reads the file from the disk cache instead of ResponseBodyBytes.
            /// </summary>
            public bool NotModified { get; set; }

            public byte[] ResponseBodyBytes { get; set; }

            /// <summary>
            /// Stays DateTime.MinValue unless an HTTP 200 response supplied a Last-Modified value.
            /// </summary>
            public DateTime ServerLastModified { get; set; }

            /// <summary>
            /// Receives (notModified, body, serverLastModified) and runs on the thread calling
            /// UpdateAsyncDownloadsStatus, not on the worker thread.
            /// </summary>
            public Action<bool, byte[], DateTime> Callback { get; set; }
        }

        private PrefabFactoryCache _cache = null;

        /// <summary>
        /// Keyed by absolute URL and holds at most one task, because EnqueueDownloadRequestInThread
        /// refuses to add a task while another is present.
        /// </summary>
        private ConcurrentDictionary<string, InThreadDownloadTask> _downloadTasks;

        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Milliseconds the worker sleeps between polls; it starts at 250, a value that neither
        /// SetRushMode setting produces.
        /// </summary>
        private int _threadSleepDelay = 250;

        /// <summary>
        /// Starts the worker as a background thread, so it does not keep the process alive, and it
        /// runs until Stop is called.
        /// </summary>
        public PrefabFactoryDownloader(PrefabFactoryCache cache)
        {
            _cache = cache;
            _downloadTasks = new ConcurrentDictionary<string, InThreadDownloadTask>();
            Thread thread = new Thread(MainLoopThread);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Rush mode polls every 25 ms, normal mode every 500 ms; this only changes how quickly a
        /// queued task is picked up, not the download itself.
        /// </summary>
        public void SetRushMode(bool isRush)
        {
            _threadSleepDelay = (isRush ? 25 : 500);
        }

        /// <summary>
        /// Polls for a queued task that has not started and downloads it on this thread. Exceptions
        /// are caught inside the loop so that the thread keeps running after a failed download.
        /// </summary>
        public void MainLoopThread()
        {
            while (!_cancellationTokenSource.IsCancellationRequested)
            {
                try
                {
                    // The sleep comes first, so a new task waits up to one delay before it starts,
                    // for example up to 500 ms in normal mode.
                    Thread.Sleep(_threadSleepDelay);
                    if (_downloadTasks.Count > 0)
                    {
                        InThreadDownloadTask firstTask = _downloadTasks.Values.First();
                        // The IsStarted check stops a finished task that has not yet been
                        // collected by UpdateAsyncDownloadsStatus from being downloaded again.
                        if (!firstTask.IsStarted)
                        {
                            try
                            {
                                DownloadInThread(firstTask);
                            }
                            finally
                            {
                                // Marks the task finished even when DownloadInThread throws. The
                                // silently swallowed WebException then leaves the callback to
                                // receive (false, null, MinValue) on the next update, which
                                // delivers null to the async caller.
                                firstTask.IsFinished = true;
                            }
                        }
                    }
                }
                catch (WebException)
                {
                }
                catch (Exception ex)
                {
                    // Warnings are not logged once Stop has been requested, because errors raised
                    // during shutdown are expected.
                    if (!_cancellationTokenSource.IsCancellationRequested)
                    {
                        Logger.Warning("Background download thread catched an error but the thread was saved: {0}\n{1}", ex.Message, ex.StackTrace);
                    }
                }
            }
        }

        /// <summary>
        /// Ends the worker loop after its current sleep or download. No later queued task is
        /// processed, because the token source is never replaced.
        /// </summary>
        public void Stop()
        {
            _cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Decodes the synchronously loaded bytes as UTF-8; a null byte array makes GetString
        /// throw.
        /// </summary>
        public string SyncLoadResourceFromURL(string absoluteUrl)
        {
            byte[] fileBytes = SyncLoadResourceBytesFromURL(absoluteUrl);
            return System.Text.Encoding.UTF8.GetString(fileBytes);
        }

        /// <summary>
        /// Must be called repeatedly, typically from the owning thread, to deliver the finished
        /// async result. Removing the task frees the single slot for the next enqueue.
        /// </summary>
        public void UpdateAsyncDownloadsStatus()
        {
            if (_downloadTasks.Count > 0)
            {
                InThreadDownloadTask firstTask = _downloadTasks.Values.First();
                if (firstTask.IsStarted && firstTask.IsFinished)
                {
                    // The callback runs before the task is removed, so while it runs the slot is
                    // still occupied and a nested AsyncLoadResourceBytesFromURL call from inside
                    // it would throw.
                    firstTask.Callback(firstTask.NotModified, firstTask.ResponseBodyBytes, firstTask.ServerLastModified);
                    int attempts = 0;
                    bool removed = false;
                    while (!removed)
                    {
                        attempts++;
                        removed = _downloadTasks.TryRemove(firstTask.AbsoluteUrl, out _);
                        if (!removed)
                        {
                            Thread.Sleep(25);
                        }
                        // Tries the removal up to 5 times with 25 ms sleeps between attempts
                        // (about 100 ms in total), then throws.
                        if (!removed && attempts == 5)
                        {
                            throw new Exception("Cannot remove a finished download task in the download thread");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A transient file is answered immediately and synchronously from disk. Otherwise a
        /// download is enqueued, and the callback fires later from UpdateAsyncDownloadsStatus.
        /// </summary>
        public void AsyncLoadResourceBytesFromURL(string absoluteUrl, Action<byte[]> callback)
        {
            try
            {
                byte[] fileBytes = null;
                if (_cache.IsDiskFileConsideredTransient(absoluteUrl))
                {
                    _cache.TryGetFileFromDiskCache(absoluteUrl, out fileBytes);
                    callback(fileBytes);
                }
                else
                {
                    PrefabFactoryCache.CachedFileMetaData metaData = null;
                    // Metadata may stay null when nothing is cached; the download then makes an
                    // unconditional request.
                    _cache.TryGetFileMetadataFromDiskCache(absoluteUrl, out metaData);
                    EnqueueDownloadRequestInThread(absoluteUrl, metaData, delegate (bool notModified, byte[] responseBodyBytes, DateTime serverLastModifiedDate)
                    {
                        AsyncLoadResourceBytesFromURL_callback(absoluteUrl, notModified, serverLastModifiedDate, responseBodyBytes, callback);
                    });
                }
            }
            catch (Exception ex)
            {
                // Only failures during the cache check or the enqueue reach this block, for
                // example enqueueing while another task is pending. Download errors occur later on
                // the worker thread.
                string message = string.Format("An exception was triggered while trying to download the file '{0}'... {1}\n{2}", absoluteUrl, ex.Message, ex.StackTrace);
                Logger.Error(message);
                throw;
            }
        }

        /// <summary>
        /// Turns the raw task result into bytes for the caller: a fresh body is written to the disk
        /// cache first, and "not modified" is answered from the existing cached copy.
        /// </summary>
        private void AsyncLoadResourceBytesFromURL_callback(string absoluteUrl, bool notModified, DateTime serverLastModifiedDate, byte[] responseBodyBytes, Action<byte[]> callback)
        {
            if (!notModified)
            {
                // A null body, from a failed or non-200 download, is not cached but is still
                // passed to the callback as null.
                if (responseBodyBytes != null)
                {
                    _cache.AddOrReplaceFileInDiskCache(absoluteUrl, responseBodyBytes, serverLastModifiedDate);
                }
                callback(responseBodyBytes);
            }
            else
            {
                // Network failures also arrive here as notModified, so what the caller gets is
                // whatever the disk cache holds, which may be nothing.
                _cache.TryGetFileFromDiskCache(absoluteUrl, out responseBodyBytes);
                callback(responseBodyBytes);
            }
        }


        private void EnqueueDownloadRequestInThread(string absoluteUrl, PrefabFactoryCache.CachedFileMetaData metaData, Action<bool, byte[], DateTime> callback)
        {
            // Both a running task and a finished one that has not been collected occupy the slot,
            // so this throws until UpdateAsyncDownloadsStatus has removed the previous task.
            if (_downloadTasks.Count > 0)
            {
                throw new Exception("The download thread supports only one download at a time but you are trying to enqueu a download request when the previous one is still running or was not retrieved by its requester");
            }
            InThreadDownloadTask inThreadDownloadTask = new InThreadDownloadTask
            {
                MetaData = metaData,
                IsFinished = false,
                IsStarted = false,
                Callback = callback,
                AbsoluteUrl = absoluteUrl
            };
            int attempts = 0;
            bool added = false;
            while (!added)
            {
                attempts++;
                // Tries the add up to 5 times, sleeping 25 ms after each failure, then throws.
                added = _downloadTasks.TryAdd(absoluteUrl, inThreadDownloadTask);
                if (!added)
                {
                    Thread.Sleep(25);
                }
                if (!added && attempts == 5)
                {
                    throw new Exception("Cannot insert a download task in the download thread");
                }
            }
        }

        /// <summary>
        /// Runs on the worker thread. It records its outcome only in the task's fields, and the
        /// collector reads them once IsFinished is set.
        /// </summary>
        private void DownloadInThread(InThreadDownloadTask downloadTask)
        {
            downloadTask.IsStarted = true;
            downloadTask.ResponseBodyBytes = null;
            WebRequest webRequest = WebRequest.Create(downloadTask.AbsoluteUrl);
            webRequest.Credentials = CredentialCache.DefaultCredentials;
            // With cached metadata, an http/https request becomes conditional via
            // If-Modified-Since, so an unchanged file returns 304 with no body.
            if (downloadTask.MetaData != null)
            {
                if (downloadTask.AbsoluteUrl.ToLower().StartsWith("http://") || downloadTask.AbsoluteUrl.ToLower().StartsWith("https://"))
                {
                    HttpWebRequest httpWebRequest = webRequest as HttpWebRequest;
                    // For http and https URLs, WebRequest.Create returns an HttpWebRequest, so
                    // this cast succeeds.
                    httpWebRequest.IfModifiedSince = downloadTask.MetaData.LastModifiedUTCDate;
                }
            }
            WebResponse webResponse = null;
            // The results are reset before the request so that every early exit below leaves
            // consistent defaults.
            downloadTask.NotModified = false;
            downloadTask.ServerLastModified = DateTime.MinValue;
            try
            {
                webResponse = webRequest.GetResponse();
            }
            catch (WebException exception)
            {
                bool triedFallbackLoadFromCache = false;
                // DNS, timeout and connection failures are treated as "not modified" so that the
                // cached copy is used offline. Any other WebException is either a 304 or is
                // rethrown.
                if (exception.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    Logger.Error("Cannot resolve the DNS while trying to download {0}, are you connected to the Internet or a local network ? We will try to load the cached version of the file if it exists.", downloadTask.AbsoluteUrl);
                    triedFallbackLoadFromCache = true;
                    downloadTask.NotModified = true;
                }
                else if (exception.Status == WebExceptionStatus.Timeout)
                {
                    Logger.Error("Timeout while downloading {0}, are you connected to the Internet or a local network ? We will try to load the cached version of the file if it exists.", downloadTask.AbsoluteUrl);
                    triedFallbackLoadFromCache = true;
                    downloadTask.NotModified = true;
                }
                else if (exception.Status == WebExceptionStatus.ConnectFailure)
                {
                    Logger.Error("Conneciton failure while downloading {0}, are you connected to the Internet or a local network ? We will try to load the cached version of the file if it exists.", downloadTask.AbsoluteUrl);
                    triedFallbackLoadFromCache = true;
                    downloadTask.NotModified = true;
                }
                if (!triedFallbackLoadFromCache)
                {
                    if (downloadTask.AbsoluteUrl.ToLower().StartsWith("http://") || downloadTask.AbsoluteUrl.ToLower().StartsWith("https://"))
                    {
                        // HttpWebRequest reports a 304 as a WebException that carries the
                        // response; this response is closed and treated as unchanged.
                        if (exception.Response is HttpWebResponse errorResponse && errorResponse.StatusCode == HttpStatusCode.NotModified)
                        {
                            errorResponse.Close();
                            downloadTask.NotModified = true;
                        }
                        else
                        {
                            Logger.Warning("Cannot download file {0}. The error was: {1}\n{2}", downloadTask.AbsoluteUrl, exception.Message, exception.StackTrace);
                            // Finished is set before rethrowing; the main loop's finally would
                            // also set it.
                            downloadTask.IsFinished = true;
                            throw;
                        }
                    }
                    else
                    {
                        Logger.Warning("Cannot read file {0}. The error was: {1}\n{2}", downloadTask.AbsoluteUrl, exception.Message, exception.StackTrace);
                        downloadTask.IsFinished = true;
                        throw;
                    }
                }
            }
            // This check applies only to HTTP responses; other schemes skip the status check and
            // keep ServerLastModified at MinValue.
            if (downloadTask.AbsoluteUrl.ToLower().StartsWith("http://") || downloadTask.AbsoluteUrl.ToLower().StartsWith("https://"))
            {
                if (!downloadTask.NotModified)
                {
                    // A 2xx response other than 200 is logged and leaves ResponseBodyBytes null,
                    // so the callback receives no data.
                    if (((HttpWebResponse)webResponse).StatusCode != HttpStatusCode.OK)
                    {
                        Logger.Warning("Cannot download file '{0}'. The server reported the error : (Status:{1}) {2}", downloadTask.AbsoluteUrl, ((HttpWebResponse)webResponse).StatusCode.ToString(), ((HttpWebResponse)webResponse).StatusDescription);
                        webResponse.Close();
                        downloadTask.IsFinished = true;
                        return;
                    }
                    downloadTask.ServerLastModified = ((HttpWebResponse)webResponse).LastModified;
                }
            }
            // The body is read only for a fresh response; in the not-modified case webResponse may
            // be null.
            if (!downloadTask.NotModified)
            {
                using (System.IO.Stream stream = webResponse.GetResponseStream())
                {
                    System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
                    // Copies the body through a 1 MiB buffer into memory.
                    stream.CopyTo(memoryStream, 1048576);
                    downloadTask.ResponseBodyBytes = memoryStream.ToArray();
                }
                webResponse.Close();
            }
            downloadTask.IsFinished = true;
        }

        /// <summary>
        /// Runs the same conditional-request and offline-fallback logic as DownloadInThread, but it
        /// blocks the caller and writes fresh bytes to the disk cache itself.
        /// </summary>
        public byte[] SyncLoadResourceBytesFromURL(string absoluteUrl)
        {
            try
            {
                byte[] fileBytes = null;
                // A transient file is returned straight from disk with no request, and may be null
                // if the cache has no copy.
                if (_cache.IsDiskFileConsideredTransient(absoluteUrl))
                {
                    _cache.TryGetFileFromDiskCache(absoluteUrl, out fileBytes);
                    return fileBytes;
                }
                PrefabFactoryCache.CachedFileMetaData metaData = null;
                _cache.TryGetFileMetadataFromDiskCache(absoluteUrl, out metaData);
                WebRequest webRequest = WebRequest.Create(absoluteUrl);
                webRequest.Credentials = CredentialCache.DefaultCredentials;
                if (metaData != null)
                {
                    if (absoluteUrl.ToLower().StartsWith("http://") || absoluteUrl.ToLower().StartsWith("https://"))
                    {
                        HttpWebRequest httpWebRequest = webRequest as HttpWebRequest;
                        httpWebRequest.IfModifiedSince = metaData.LastModifiedUTCDate;
                    }
                }

                WebResponse webResponse = null;
                bool fileNotModified = false;
                // Stays MinValue for non-HTTP schemes, which is the date then stored in the cache.
                DateTime fileLastModifiedOnServer = DateTime.MinValue;
                try
                {
                    webResponse = webRequest.GetResponse();
                }
                catch (WebException ex)
                {
                    bool triedFallbackLoadFromCache = false;
                    if (ex.Status == WebExceptionStatus.NameResolutionFailure)
                    {
                        Logger.Error("Cannot resolve the DNS while trying to download {0}, are you connected to the Internet or a local network ? We will try to load the cached version of the file if it exists.", absoluteUrl);
                        // Network failures fall back to the cached copy through the "not modified"
                        // path instead of failing the call.
                        fileNotModified = true;
                        triedFallbackLoadFromCache = true;
                    }
                    else if (ex.Status == WebExceptionStatus.Timeout)
                    {
                        Logger.Error("Timeout while downloading {0}, are you connected to the Internet or a local network ? We will try to load the cached version of the file if it exists.", absoluteUrl);
                        fileNotModified = true;
                        triedFallbackLoadFromCache = true;
                    }
                    else if (ex.Status == WebExceptionStatus.ConnectFailure)
                    {
                        Logger.Error("Conneciton failure while downloading {0}, are you connected to the Internet or a local network ? We will try to load the cached version of the file if it exists.", absoluteUrl);
                        fileNotModified = true;
                        triedFallbackLoadFromCache = true;
                    }
                    if (!triedFallbackLoadFromCache)
                    {
                        // Only a 304 from an http/https URL is accepted here; every other
                        // WebException propagates to the outer handler.
                        if ((absoluteUrl.ToLower().StartsWith("http://") || absoluteUrl.ToLower().StartsWith("https://")) && ex.Response is HttpWebResponse errorResponse && errorResponse.StatusCode == HttpStatusCode.NotModified)
                        {
                            errorResponse.Close();
                            fileNotModified = true;
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
                // For non-HTTP URLs, a not-modified state from a network failure leaves fileBytes
                // null, because only the HTTP branch reads the disk cache.
                if (absoluteUrl.ToLower().StartsWith("http://") || absoluteUrl.ToLower().StartsWith("https://"))
                {
                    if (fileNotModified)
                    {
                        _cache.TryGetFileFromDiskCache(absoluteUrl, out fileBytes);
                    }
                    else
                    {
                        // A non-200 2xx status throws here, whereas the async path returns null in
                        // the same case.
                        if (((HttpWebResponse)webResponse).StatusCode != HttpStatusCode.OK)
                        {
                            webResponse.Close();
                            throw new Exception(string.Format("PrefabFactoryXML: Error downloading a dependency '{0}' : {1}", absoluteUrl, ((HttpWebResponse)webResponse).StatusDescription));
                        }
                        fileLastModifiedOnServer = ((HttpWebResponse)webResponse).LastModified;
                    }
                }
                if (!fileNotModified)
                {
                    using (System.IO.Stream stream = webResponse.GetResponseStream())
                    {
                        System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
                        stream.CopyTo(memoryStream, 1048576);
                        fileBytes = memoryStream.ToArray();
                    }
                    // Every fresh download replaces the cached copy and records the server's
                    // Last-Modified date, which the next call sends as If-Modified-Since.
                    _cache.AddOrReplaceFileInDiskCache(absoluteUrl, fileBytes, fileLastModifiedOnServer);
                    webResponse.Close();
                }
                return fileBytes;
            }
            catch (Exception ex)
            {
                string message = string.Format("An exception was triggered while trying to download the file '{0}'... {1}\n{2}", absoluteUrl, ex.Message, ex.StackTrace);
                Console.WriteLine(message);
                // Every failure is logged to the console and rethrown wrapped in a new Exception
                // whose inner exception is the original.
                throw new Exception(string.Format("An exception was triggered while trying to download the file '{0}'", absoluteUrl), ex);
            }
        }
    }
}
