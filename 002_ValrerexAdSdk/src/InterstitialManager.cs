/*
 * Runs a waterfall of interstitial providers for AdManager. Providers are registered once per type
 * and then ordered by server id in SortProviders. Load asks the provider at the current index.
 * That provider reports back through OnLoaded, OnFailed or OnFinished, which move the Ready,
 * Loading, Loaded, Showing state and forward results to AdManager. Each failure advances to the
 * next provider until the failure count exceeds the sorted list's length. Provider calls are
 * queued on the UI dispatcher at idle priority.
 */
namespace Valrerex.AdSdk
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Windows.UI.Core;
	using Windows.UI.Xaml;

	class InterstitialManager
	{
        enum State { Ready, Loading, Loaded, Showing }
        private readonly List<InterstitialProvider> mConfiguredProviders = new List<InterstitialProvider>();
        private State mState;
        private AdManager mAdManager;

        private InterstitialProvider mCurrentProvider;
        private int mCurrentIndex;
        private static readonly Log Log = new Log("InterstitialManager");

        internal InterstitialManager(AdManager adManager)
		{
			mAdManager = adManager;
			mState = State.Ready;
			mDispatcher = Window.Current.Dispatcher;
		}

		internal void AddProvider(InterstitialProvider provider)
		{
			// Only one provider per concrete type is accepted. A second instance of the same class
			// throws.
			if (mConfiguredProviders.Any(p => p.GetType() == provider.GetType()))
			{
				throw new InvalidOperationException("Same interstitial provider added twice.");
			}

			provider.SetManager(this);
			mConfiguredProviders.Add(provider);
		}

		List<InterstitialProvider> mSortedProviders;
		int mFailedProviders;
		CoreDispatcher mDispatcher;

		/// <summary>
		/// This is valid only after SortProviders has built the sorted list.
		/// </summary>
		internal bool HasProviders => mSortedProviders.Count > 0;

		internal void Reset()
		{
			if (mCurrentProvider != null)
			{
				// Close runs later on the UI thread; the field is cleared now, so a Load right
				// after this starts from the top of the list.
				var provider = mCurrentProvider;
				RunInUiThread(v => provider.Close());
				mCurrentProvider = null;
			}

			mFailedProviders = mCurrentIndex = 0;
			mState = State.Ready;
		}

		internal void SortProviders(string[] providerIds)
		{
			Log.Info("Sorting Interstitial providers with id count of {0}", providerIds.Length);
			// Join keeps the order of providerIds and drops ids that have no configured provider.
			// For example, ids [B, X, A] with providers A and B give [B, A].
			mSortedProviders = providerIds
				.Join(mConfiguredProviders, id => id, provider => provider.AdServerId, (id, provider) => provider)
				.ToList();
			Reset();
		}

		internal void Load()
		{
			// An ad that is already loaded is reported again instead of being reloaded, and a load
			// in progress is not restarted.
			if (mState == State.Loaded)
			{
				mAdManager.OnInterstitialLoaded();
				return;
			}

			if (mState == State.Loading)
			{
				Log.Error("Still loading previous interstitial.");
				return;
			}

			Log.Info("Loading interstitial.");
			if (mCurrentProvider == null)
			{
				// if we have run out of providers, start from top and
				// hope that some ads are available.
				if (mCurrentIndex >= mSortedProviders.Count) mCurrentIndex = 0;
				mCurrentProvider = mSortedProviders[mCurrentIndex];
			}

			mState = State.Loading;
			// The state changes now, while the provider's Load runs later on the UI thread.
			RunInUiThread(v => { mCurrentProvider.Load(); });
		}

		internal void Show()
		{
			if (mState != State.Loaded)
			{
				Log.Error("No interstitial loaded. Consider loading interstitial before trying to show it");
				Load();
				return;
			}

			Log.Info("Showing interstitial {0}.", mCurrentProvider.AdServerId);
			mState = State.Showing;
			RunInUiThread(v => { mCurrentProvider.Show(); });
		}

		internal void Hide()
		{
			if (mCurrentProvider != null && mState == State.Showing)
			{
				var provider = mCurrentProvider;
				RunInUiThread(v => provider.Close());
				mCurrentProvider = null;
			}

			if (mState == State.Loading)
			{
				// The loading provider is only flagged and stays current.
				mCurrentProvider.DiscardAfterLoad();
			}

			mState = State.Ready;
		}

		internal void MoveNext()
		{
			if (mCurrentProvider != null && mState == State.Showing)
			{
				var provider = mCurrentProvider;
				RunInUiThread(v => provider.Close());
				mCurrentProvider = null;
			}

			mState = State.Ready;
			++mCurrentIndex;
		}

		internal void OnLoaded(InterstitialProvider provider)
		{
			Log.Info("Interstitial {0} loaded.", provider.AdServerId);
			// Callbacks from a provider other than the current one, or arriving after it was
			// cleared, leave the state unchanged.
			if (mCurrentProvider != null && mCurrentProvider.AdServerId != provider.AdServerId)
			{
				return;
			}

			if (mCurrentProvider == null)
			{
				return;
			}

			mState = State.Loaded;
			mAdManager.OnInterstitialLoaded();
		}

		internal void OnFinished(InterstitialProvider provider, bool cancelled)
		{
			Log.Info("Interstitial {0} has been finished..", provider.AdServerId);
			mState = State.Ready;
			if (!cancelled)
			{
				mAdManager.OnInterstitialFinished();
			}
			else
			{
				mAdManager.OnInterstitialCancelled();
			}
		}

		internal void OnFailed(InterstitialProvider provider)
		{
			Log.Info("Interstitial {0} failed.", provider.AdServerId);
			mCurrentProvider = null;
			mState = State.Ready;
			// Example with three sorted providers starting at index 0: failures move the index to
			// 1, 2 and then 0. After the third failure the count is 3, which is not above 3, so
			// index 0 is tried again. A fourth failure resets and reports failure to AdManager.
			if (++mCurrentIndex >= mSortedProviders.Count)
			{
				mCurrentIndex = 0;
			}

			if (++mFailedProviders > mSortedProviders.Count)
			{
				Log.Error("All providers failed; couldn't load interstitial.");
				Reset();
				mAdManager.OnInterstitialFailed();
				return;
			}
			
			Load();
		}

		internal void SetLogLevel(LogLevel level)
		{
			Log.LogLevel = level;
		}

		/// <summary>
		/// RunIdleAsync runs the handler once the dispatcher is idle. With no dispatcher the
		/// handler is dropped, and errors from queueing it are only logged.
		/// </summary>
		void RunInUiThread(IdleDispatchedHandler handler)
		{
			if (mDispatcher != null)
			{
				try
				{
#pragma warning disable 4014
					mDispatcher.RunIdleAsync(handler);
#pragma warning restore 4014
				}
				catch (Exception e)
				{
					Log.Error(e.ToString());
				}
			}
		}
	}
}
