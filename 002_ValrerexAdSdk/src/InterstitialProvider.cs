/*
 * Base class for ad sources driven by InterstitialManager. Subclasses implement load, show and
 * close, and report outcomes through OnLoaded, OnFailed and OnFinished, which need SetManager to
 * have been called first.
 */
namespace Valrerex.AdSdk
{
	abstract class InterstitialProvider
	{
		protected InterstitialManager mManager;
		protected bool bDiscardAfterLoad;

		abstract internal string AdServerId { get; }

		internal void SetManager(InterstitialManager manager)
		{
			mManager = manager;
		}

		abstract internal void Load();

		abstract internal void Show();

		abstract internal void Close();

		protected void OnLoaded()
		{
			mManager.OnLoaded(this);
		}

		protected void OnFailed()
		{
			mManager.OnFailed(this);
		}

		protected void OnFinished(bool cancelled)
		{
			mManager.OnFinished(this, cancelled);
		}

		internal void DiscardAfterLoad()
		{
			bDiscardAfterLoad = true;
		}
	}
}
