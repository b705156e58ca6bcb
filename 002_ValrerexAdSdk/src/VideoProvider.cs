/*
 * Defines the base that every video provider extends. The manager is attached through SetManager,
 * subclasses report their events through the protected On methods, which forward to that manager,
 * and the abstract members are what the manager calls. A provider must be given a manager before
 * it raises any event.
 */
namespace Valrerex.AdSdk
{
    abstract class VideoProvider
    {
        protected VideoManager mManager;
        /// <summary>
        /// Set by DiscardAfterLoad when the manager hides during a load; a subclass that checks it
        /// drops the next loaded ad.
        /// </summary>
        protected bool bDiscardAfterLoad;

        protected VideoProvider()
        {
        }

        internal void SetManager(VideoManager manager)
        {
            mManager = manager;
        }

        protected void OnLoaded()
        {
            mManager.OnLoaded(this);
        }

        protected void OnLoadingFailed()
        {
            mManager.OnLoadingFailed(this);
        }

        protected void OnPlaybackFailed()
        {
            mManager.OnFinished(this, VideoManager.PlaybackFinished.Failed);
        }

        protected void OnFinished(bool cancelled)
        {
            if (cancelled)
                mManager.OnFinished(this, VideoManager.PlaybackFinished.Cancel);
            else
                mManager.OnFinished(this, VideoManager.PlaybackFinished.Success);
        }

        internal void DiscardAfterLoad()
        {
            bDiscardAfterLoad = true;
        }

        internal abstract void SetLogLevel(LogLevel level);

        internal abstract string AdServerId { get; }
        internal abstract bool IsVideoAvailable();
        internal abstract bool IsVideoPlaybackOngoing();
        internal abstract void Load();
        internal abstract void Show();
        internal abstract void Close();
    }
}
