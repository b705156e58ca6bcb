/*
 * Adapts the ad object from AdFactory to the VideoProvider contract. That object announces
 * availability through OnAdPlayableChanged, so this class keeps it in mVideoAdReady, and Load
 * answers from that flag without making a request. The start and end events track whether a video
 * is playing, and the view event reports completion or cancellation to the manager. An error
 * diagnostic during playback is reported as a playback failure.
 */
using DraleRel;

namespace Valrerex.AdSdk
{
	class ZentezaVideoProvider : VideoProvider
	{
		private ZentezaAd mZentezaAd;
		private bool mVideoAdReady;
		private bool mVideoPlaying;

		private static readonly Log Log = new Log("Zenteza Video Provider");

		private string mAppId;

		internal ZentezaVideoProvider(string appId)
			{
			Log.Info("Initializing Zenteza Video Provider");
			mAppId = appId;
			mVideoAdReady = false;

			mZentezaAd = AdFactory.GetInstance(mAppId);
			mZentezaAd.Diagnostic += ZentezaAd_Diagnostic;
			mZentezaAd.OnAdPlayableChanged += ZentezaAd_OnAdPlayableChanged;
			mZentezaAd.OnAdStart += ZentezaAd_OnAdStart;
			mZentezaAd.OnAdEnd += ZentezaAd_OnAdEnd;
			mZentezaAd.OnVideoView += ZentezaAd_OnVideoView;
		}

		private void ZentezaAd_OnVideoView(object sender, AdViewEventArgs e)
		{
			// A view that wasn't completed is reported as cancelled.
			OnFinished(!e.IsCompletedView);
		}

		internal override void Load()
		{
			// Load answers at once: a ready ad is reported as loaded, otherwise as failed, which
			// sends the manager on to its next provider.
			if (IsVideoAvailable())
			{
				OnLoaded();
			}
			else
			{
				OnLoadingFailed();
			}
		}

		internal override string AdServerId { get { return Providers.ZentezaServerId(AdType.Video); } }

		internal override bool IsVideoAvailable()
		{
			return mVideoAdReady;
		}

		internal override bool IsVideoPlaybackOngoing()
		{
			return mVideoPlaying;
		}

		internal override void Show()
		{
			if (IsVideoAvailable())
			{
				mVideoPlaying = true;
#pragma warning disable 4014
				// The task is not awaited; the start, end and view events report the outcome.
				mZentezaAd.PlayAdAsync(new AdConfig());
#pragma warning restore 4014
			}
		}

		internal override void Close()
		{
			// No close call is made on the DraleRel here, so Hide and MoveNext cannot stop a
			// playing Zenteza ad.
			Log.Error("Zenteza video can't be closed");
		}

		private void ZentezaAd_OnAdEnd(object sender, AdEndEventArgs e)
		{
			mVideoPlaying = false;
		}

		private void ZentezaAd_OnAdStart(object sender, AdEventArgs e)
		{
			mVideoPlaying = true;
		}

		private void ZentezaAd_OnAdPlayableChanged(object sender, AdPlayableEventArgs e)
		{
			mVideoAdReady = e.AdPlayable;
			// A playable ad is reported even when no Load asked for it; the manager ignores it
			// unless this provider is current.
			if (mVideoAdReady)
			{
				OnLoaded();
			}
			else if(!mVideoPlaying)
			{
				// Also need to check if video is playing or not. Zenteza call one of these events also
				// during the ad playback (when ad can't move to next video).
				OnLoadingFailed();
			}
		}


		private void ZentezaAd_Diagnostic(object sender, DiagnosticLogEvent e)
		{
			if (e.Level == DiagnosticLogLevel.DIAGNOSTIC_LOG_LEVEL_ERROR)
			{
				Log.Error("{0} : {1}", e.Level.ToString(), e.Message);
				if (mVideoPlaying)
				{
					Log.Error("Video has been started but error occured after that. Video playback failed");
					OnPlaybackFailed();
					mVideoPlaying = false;
				}
			}
			else
			{
				Log.Debug("{0} : {1}", e.Level.ToString(), e.Message);
			}
		}

		internal override void SetLogLevel(LogLevel level)
		{
			Log.LogLevel = level;
		}
	}
}
