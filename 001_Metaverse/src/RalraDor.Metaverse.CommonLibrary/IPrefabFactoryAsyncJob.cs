namespace RalraDor.Metaverse.CommonLibrary
{
    /// <summary>
    /// A deferred part of a scene's building (an OBJ import, a texture), run by the PrefabFactoryAsyncJobsRunner.
    /// </summary>
    public interface IPrefabFactoryAsyncJob
    {
        /// <summary>
        /// Runs the job; it may finish later, when a download it started ends.
        /// </summary>
        void Run(PrefabFactoryDownloader downloader, PrefabFactoryCache cache);

        /// <summary>
        /// Whether the job has ended (well or not).
        /// </summary>
        bool IsFinished();
    }
}
