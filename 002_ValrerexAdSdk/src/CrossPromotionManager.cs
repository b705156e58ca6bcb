/*
 * Picks and displays cross-promotion dialogs. AddPromotionList merges promotions into an in-memory
 * list. ShowPromotion filters that list by placement, disabled state and reshow interval, picks
 * the lowest position and opens the dialog in a full-window popup on the UI thread. Last-shown
 * times are keyed by the guid string and written through AdManager.SetContainerValue as a
 * composite of binary DateTimes. Disabled guids are stored the same way as an array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Valrerex.AdSdk.Json;

namespace Valrerex.AdSdk
{
	class CrossPromotionManager
	{
		const string DisabledPromotionsKey = "DisabledPromotions";
		const string PromotionTimestampKey = "PromotionTimestampKey";
		public CrossPromotionManager(AdManager manager, ApplicationDataContainer container)
		{
			mManager = manager;
			mDataContainer = container;
			mPromotions = new List<Promotion>();
			mPromotionTimestamps = new Dictionary<string, DateTime>();
			mAllowPromotions = true;

			// load promotion timestamps
			var appDataCompositeValue = mManager.GetContainerValue<ApplicationDataCompositeValue>(PromotionTimestampKey);
			// Each stored value is a long from DateTime.ToBinary, so FromBinary restores it with
			// its DateTimeKind.
			if (appDataCompositeValue != null)
			{
				foreach (var kvp in appDataCompositeValue)
				{
					var timestampLong = (long) kvp.Value;
					var timestamp = DateTime.FromBinary(timestampLong);
					mPromotionTimestamps[kvp.Key] = timestamp;
				}
			}

			// Window.Current is read here, so the constructor has to run on the UI thread.
			mDispatcher = Window.Current.Dispatcher;
		}

		public void AddPromotionList(List<Promotion> list)
		{
			foreach (var promotion in list)
			{
				// Promotions whose guid is already present are skipped, so adding the same list
				// twice adds nothing.
				if (!HasPromotionSaved(promotion))
				{
					mPromotions.Add(promotion);
				}
			}

			var removedSomething = false;
			// The keys are copied with ToList because entries are removed inside the loop.
			// Timestamps for guids with no loaded promotion are pruned, and storage is rewritten
			// only when something was pruned.
			foreach (var id in mPromotionTimestamps.Keys.ToList())
			{
				if (HasPromotionSaved(id)) continue;
				mPromotionTimestamps.Remove(id);
				removedSomething = true;
			}

			if (removedSomething)
			{
				var appDataCompositeValue = new ApplicationDataCompositeValue();
				foreach (var kvp in mPromotionTimestamps)
				{
					appDataCompositeValue[kvp.Key] = kvp.Value.ToBinary();
				}

				mManager.SetContainerValue(PromotionTimestampKey, appDataCompositeValue);
			}
		}

		private bool HasPromotionSaved(Promotion crossPromo)
		{
			foreach (var promo in mPromotions)
			{
				if (promo.guid == crossPromo.guid)
				{
					return true;
				}
			}

			return false;
		}

		private bool HasPromotionSaved(string promoId)
		{
			foreach (var promo in mPromotions)
			{
				if (promo.guid.ToString().Equals(promoId))
				{
					return true;
				}
			}

			return false;
		}

		public void ShowPromotion(PromotionType promotionPlacement)
		{
			var placement = (int) promotionPlacement;

			// if there are no promotions OR promotions are not allowed
			if (mPromotions == null || !mAllowPromotions)
			{
				return;
			}

			var disabledPromotions = DisabledPromotions.ToList();

			// Gather suitable promotions
			var promotionList = new List<Promotion>();
			foreach (var promo in mPromotions)
			{
				if (promo.promo_placement == placement && CanShowTimedPromotion(promo))
				{
					promotionList.Add(promo);
				}
			}

			if (promotionList.Count == 0)
				return;

			// get the promotion with the lowest position value
			promotionList.Sort((x, y) => x.position.CompareTo(y.position));
			var chosenPromotion = promotionList[0];

			// Without internet access nothing is shown and no timestamp is saved. The dialog is
			// built through the captured dispatcher, and the RunAsync task is not awaited.
			if(chosenPromotion != null && mManager.HasInternetAccess())
				mDispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
				{
					try
					{
						var dialog = new CrossPromotionDialog(this, chosenPromotion);
						var bounds = Window.Current.Bounds;
						mPromotionContainer = new Grid { Width = bounds.Width, Height = bounds.Height };
						mPromotionContainer.Children.Add(dialog);
						// The timestamp is saved before CreatePopup runs, so the reshow window
						// starts even if that call throws.
						SavePromotionTimestamp(chosenPromotion);
						Utils.CreatePopup(mPromotionContainer);
					}
					catch (Exception exception)
					{
						Log.Error("Failed to create CrossPromotionDialog: {0}", exception.Message);
					}
				});
		}

		public string ServerUrl()
		{
			return mManager.ServerUrl;
		}

		public string GetLocale()
		{
			return mManager.GetLocale();
		}

		public string GetAdvertisingId()
		{
			return mManager.GetAdvertisingId();
		}

		internal void ClosePromotion()
		{
			if (mPromotionContainer == null) return;

			// This expects the container to be hosted as a Popup's child. Clearing the field makes
			// IsCrossPromotionOpen return false.
			var popup = mPromotionContainer.Parent as Popup;
			popup.IsOpen = false;
			popup.Child = null;
			mPromotionContainer = null;
		}

		public bool IsCrossPromotionOpen()
		{
			if (mPromotionContainer == null) return false;
			return true;
		}

		internal void RemovePromotion(Promotion promotion)
		{
			// Remove this cross promotion
			mPromotions.Remove(promotion);
		}

		internal void DisablePromotion(Promotion promotion)
		{
			// Append this cross promotion to disabled promotions
			var disabledPromotions = DisabledPromotions.ToList();
			disabledPromotions.Add(promotion.guid);
			DisabledPromotions = disabledPromotions.ToArray();

			// Remove this cross promotion
			RemovePromotion(promotion);
		}

		internal bool IsDisabled(Promotion promo)
		{
			return DisabledPromotions.ToList().Contains(promo.guid);
		}

		internal void SavePromotionTimestamp(Promotion promo)
		{
			if (promo.reshow == 0)
			{
				// if reshow time is 0 we don't have to save timestamp
				return;
			}

			var id = promo.guid.ToString();

			var timestamp = DateTime.Now;
			mPromotionTimestamps[id] = timestamp;

			var appDataCompositeValue = new ApplicationDataCompositeValue();
			foreach (var kvp in mPromotionTimestamps)
			{
				appDataCompositeValue[kvp.Key] = kvp.Value.ToBinary();
			}

			mManager.SetContainerValue(PromotionTimestampKey, appDataCompositeValue);
		}

		internal bool CanShowTimedPromotion(Promotion promo)
		{
			if (IsDisabled(promo))
			{
				return false;
			}

			var reshowInterval = promo.reshow;
			if (reshowInterval == 0)
				return true;

			var id = promo.guid.ToString();
			if (mPromotionTimestamps.ContainsKey(id))
			{
				var now = DateTime.Now;
				var savedTime = mPromotionTimestamps[id];
				var diff = now - savedTime;
				// Reshow is measured in hours and the comparison is strict. With reshow 24, a
				// promotion shown 30 hours ago passes and one shown exactly 24 hours ago does not.
				// A promotion with no saved timestamp passes.
				if (diff.TotalHours > reshowInterval)
				{
					return true;
				}

				return false;
			}

			return true;
		}

		/// <summary>
		/// A null read from settings becomes an empty array, so callers always get an array.
		/// </summary>
		private Guid[] DisabledPromotions
		{
			get => mManager.GetContainerValue<Guid[]>(DisabledPromotionsKey) ?? new Guid[0]; 
			set => mManager.SetContainerValue(DisabledPromotionsKey, value);
		}

		public void SizeChanged(double width, double height)
		{
			if (mPromotionContainer != null)
			{
				mPromotionContainer.Width = width;
				mPromotionContainer.Height = height;
			}
		}

		public AdManager GetAdManager()
		{
			return mManager;
		}

		public void AllowPromotions(bool allow)
		{
			mAllowPromotions = allow;
		}

		/// <summary>
		/// This also returns false while AdManager reports video ads playing. ShowPromotion reads
		/// mAllowPromotions directly instead.
		/// </summary>
		public bool AllowPromotions()
		{
			if (mManager.IsDisplayingVideoAds())
			{
				// shouldn't show cross promotions when video ads are played
				return false;
			}

			return mAllowPromotions;
		}

		AdManager mManager;
		ApplicationDataContainer mDataContainer;

		List<Promotion> mPromotions;
		Dictionary<string, DateTime> mPromotionTimestamps; // key is promotion guid

		/// <summary>
		/// It is set when a dialog is built and cleared by ClosePromotion. IsCrossPromotionOpen and
		/// SizeChanged depend on it.
		/// </summary>
		Grid mPromotionContainer;
		CoreDispatcher mDispatcher;
        private static readonly Log Log = new Log("CrossPromotionManager");

        bool mAllowPromotions;
	}
}
