/*
 * Picks and drives one video ad provider at a time from an ordered list, moving on to the next
 * when one fails to load. Providers are registered with AddProvider, then SortProviders builds the
 * working list from server ids and resets state. Load, Show, Hide and MoveNext move a small state
 * machine (Idle, Loading, Loaded, Viewing), while the provider calls themselves are queued to the
 * UI dispatcher. Providers answer through OnLoaded, OnLoadingFailed and OnFinished, which update
 * the state and pass results on to AdManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.UI.Core;
using Windows.UI.Xaml;

namespace Valrerex.AdSdk
{
	class VideoManager
	{
		enum State
		{
			Idle,
			Loading,
			Loaded,
			Viewing,
		}
		public enum PlaybackFinished
		{
			Success,
			Cancel,
			Failed,
		}

		private static readonly Log Log = new Log("VideoManager");

		private AdManager mAdManager;
		private State mState;
		private VideoProvider mCurrentProvider;
		private List<VideoProvider> mConfiguredProviders = new List<VideoProvider>();
		private List<VideoProvider> mSortedProviders = new List<VideoProvider>();
		private int mCurrentIndex;
		/// <summary>
		/// Counts load failures in a row across providers; a successful load or Reset sets it back
		/// to 0.
		/// </summary>
		private int mFailedProviders;
		/// <summary>
		/// Kept from Load so that a retry after a failure, or the loaded callback, can start
		/// playback.
		/// </summary>
		private bool mPlayAfterLoad;

		private CoreDispatcher mDispatcher;

		internal VideoManager(AdManager adManager)
		{
			mAdManager = adManager;
			mState = State.Idle;
			mFailedProviders = 0;
			mCurrentIndex = 0;

			mDispatcher = Window.Current.Dispatcher;
		}

		internal void AddProvider(VideoProvider provider)
		{
			// Providers are told apart by AdServerId, so adding two with the same id throws.
			if (mConfiguredProviders.Any(p => p.AdServerId == provider.AdServerId))
				throw new InvalidOperationException("Same interstitial provider added twice.");

			provider.SetManager(this);
			mConfiguredProviders.Add(provider);
		}

		internal bool HasProviders { get { return mSortedProviders.Count > 0; } }

		internal bool VideoAdsAvailable()
		{
			if (mSortedProviders.Count > 0)
			{
				foreach (VideoProvider p in mSortedProviders)
				{
					if (p.IsVideoAvailable())
						return true;
				}
			}

			return false;
		}

		internal bool IsVideoPlaybackOngoing()
		{
			return (mCurrentProvider != null && mCurrentProvider.IsVideoPlaybackOngoing());
		}

		internal void Reset()
		{
			if(mCurrentProvider != null)
			{
				// Provider calls are queued to the UI thread, so the close happens later; the field
				// is cleared now, so a Load right after this starts from the top of the list.
				var provider = mCurrentProvider;
				RunInUiThread(v => provider.Close());
				mCurrentProvider = null;
			}
			mFailedProviders = 0;
			mCurrentIndex = 0;

			mState = State.Idle;
		}

		internal void SortProviders(string[] providerIds)
		{
			Log.Info("Sorting Interstitial providers with id count of {0}", providerIds.Length);

			mSortedProviders.Clear();
			// Ids with no registered provider are skipped, and registered providers not named are
			// left out; for ids [B, A] with both registered, B is tried first.
			foreach (string s in providerIds)
			{
				foreach (VideoProvider p in mConfiguredProviders)
				{
					if (p.AdServerId == s)
					{
						mSortedProviders.Add(p);
						break;
					}
				}
			}

			// Reset existing state
			Reset();
		}

		internal void Load(bool playAfterLoad = false)
		{
			if (!mSortedProviders.Any())
			{
				Log.Error("No sorted video providers. Can't load");
				return;
			}
			if (mState == State.Loading)
			{
				Log.Error("Already loading a video");
				return;
			}
			else if (mState == State.Loaded)
			{
				Log.Info("Video has been loaded already");
				if (playAfterLoad)
				{
					Show();
					return;
				}
				mAdManager.OnVideoLoaded();
				return;
			}

			Log.Info("Loading video");

			// A provider kept after OnFinished is loaded again; only when none is set is the one
			// at mCurrentIndex chosen, wrapping past the end to 0.
			if(mCurrentProvider == null)
			{
				if (mCurrentIndex >= mSortedProviders.Count)
					mCurrentIndex = 0;

				mCurrentProvider = mSortedProviders[mCurrentIndex];
			}

			mPlayAfterLoad = playAfterLoad;
			mState = State.Loading;
			RunInUiThread(v =>
			{
				mCurrentProvider.Load();
			});
		}

		internal void Show()
		{
			if (mState != State.Loaded)
			{
				Log.Error("Video is not loaded and is not ready to shown");
				return;
			}
			Log.Info("Showing video {0}.", mCurrentProvider.AdServerId);

			mState = State.Viewing;
			RunInUiThread(v =>
			{
				mCurrentProvider.Show();
			});
		}

		internal void Hide()
		{
			if(mCurrentProvider != null && mState == State.Viewing)
			{
				// The field is cleared below before the queued close runs.
				var provider = mCurrentProvider;
				RunInUiThread(v =>
				{
					provider.Close();
				});
			}

			// A load in flight can't be stopped, so the provider is told to drop the ad once it
			// arrives.
			if(mState == State.Loading)
			{
				mCurrentProvider.DiscardAfterLoad();
			}

			mCurrentProvider = null;
			mPlayAfterLoad = false;
			mState = State.Idle;
		}

		internal void MoveNext()
		{
			if(mCurrentProvider != null && mState == State.Viewing)
			{
				// The field is cleared below before the queued close runs.
				var provider = mCurrentProvider;
				RunInUiThread(v =>
				{
					provider.Close();
				});
			}
			mCurrentProvider = null;
			mState = State.Idle;

			// The index isn't wrapped here; Load wraps it back to 0 when it runs past the end.
			mCurrentIndex++;
		}

		internal void OnLoaded(VideoProvider provider)
		{
			Log.Info("Video {0} loaded.", provider.AdServerId);

			// Callbacks from a provider that is not current, such as one that loaded in the
			// background, are ignored.
			if (mCurrentProvider == null)
				return;
			if (mCurrentProvider.AdServerId != provider.AdServerId)
				return;

			mFailedProviders = 0;
			mState = State.Loaded;

			mAdManager.OnVideoLoaded();

			if (mPlayAfterLoad)
			{
				Show();
				mPlayAfterLoad = false;
			}
		}

		internal void OnFinished(VideoProvider provider, PlaybackFinished reason)
		{
			Log.Info("Video {0} has been finished..", provider.AdServerId);
			// The current provider is kept, so the next Load asks the same provider again.
			mState = State.Idle;

			switch (reason)
			{
				case PlaybackFinished.Success:
					mAdManager.OnVideoFinished();
					break;
				case PlaybackFinished.Failed:
					mAdManager.OnVideoPlaybackFailed();
					break;
				case PlaybackFinished.Cancel:
					mAdManager.OnVideoCancelled();
					break;
			}
		}

		internal void OnLoadingFailed(VideoProvider provider)
		{
			Log.Info("Video {0} failed.", provider.AdServerId);

			if (mCurrentProvider == null)
				return;

			if (mCurrentProvider.AdServerId != provider.AdServerId)
				return;

			mCurrentProvider = null;
			mState = State.Idle;

			mCurrentIndex++;
			if (mCurrentIndex >= mSortedProviders.Count)
				mCurrentIndex = 0;

			mFailedProviders++;

			// With two providers, A and B, failures go A, B, then A again: the count reaches 3,
			// which exceeds 2, so the first provider gets a second try before state is reset and
			// AdManager is told.
			if (mFailedProviders > mSortedProviders.Count)
			{
				Log.Error("All providers failed. couldn't load videos.");
				Reset();
				mAdManager.OnVideoLoadingFailed();
			}
			else
			{
				Load(mPlayAfterLoad);
			}
		}

		internal void SetLogLevel(LogLevel level)
		{
			Log.LogLevel = level;
			foreach(VideoProvider p in mSortedProviders)
			{
				p.SetLogLevel(level);
			}
		}

		private void RunInUiThread(IdleDispatchedHandler handler)
		{
			// Handlers are queued at idle priority and not awaited; without a dispatcher none of
			// them runs.
			if(mDispatcher != null)
			{
				try
				{
					mDispatcher.RunIdleAsync(handler);
				}
				catch(Exception e)
				{
					Log.Error(e.ToString());
				}
			}
		}
	}
}
