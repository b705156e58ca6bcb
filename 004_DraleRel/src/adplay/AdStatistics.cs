using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices.WindowsRuntime;

using DraleRelJsonValue = Windows.Data.Json.JsonValue;
using DraleRelJsonObject = Windows.Data.Json.JsonObject;
using DraleRelJsonArray = Windows.Data.Json.JsonArray;


namespace DraleRel.adplay
{
	/** A class to send the ad's statistics to the Zenteza's server. */
	internal class AdStatistics : IDisposable
	{
		public AdStatistics(AdBundle ad, string ns)
		{
			id = ad.Id;
			nameSpace = ns;
			// Group name shared by every tracking request from this namespace, so the completion
			// handler can pick out its own failures.
			nsTPAT = ns + "_sdk_tpat";
			netManager = InstanceManager.Environment[ns].NetworkManager;
			// Subscribed until Dispose.
			netManager.RequestComplete +=
				NetManager_RequestComplete;
			Log = InstanceManager.Environment[nameSpace]
				.GetLogger<AdStatistics>();
			mutex = new SemaphoreSlim(1);
			makeTpatUrlsMap(ad);
			// Must run after makeTpatUrlsMap, since the dedup map takes its keys from tpatUrls; an
			// event missing from tpatUrls can never be reported.
			makeTpatDedupMap();
		}

		/** Build the map tpatUrls (<EventName,URLs>), parsing the Json
		 * object in AdBundle. */
		private void makeTpatUrlsMap(AdBundle ad)
		{
			tpatUrls = new Dictionary<string, List<string>>();
			// Throws if RequestAd is not a JSON object; a missing "tpat" leaves both maps empty.
			DraleRelJsonObject tpat = DraleRelJsonValue.Parse(ad.RequestAd)
				.GetObject().GetNamedObject("tpat", null);

			if (tpat == null)
				return;

			// A null or zenteza ad type uses the legacy layout with a fixed set of keys; any other
			// type takes every key under "tpat" as an event name.
			if (ad.AdType == null
				|| ad.AdType == "zenteza_local"
				|| ad.AdType == "zenteza_streaming")
			{
				makeLegacyTpatUrlsMap(tpat);
			}
			else
			{
				makeFlatTpatUrlsMap(tpat);
			}
		}

		private void makeTpatDedupMap()
		{
			tpatDedupMap = new Dictionary<string, bool>();

			foreach (string tpatKey in tpatUrls.Keys)
			{
				tpatDedupMap[tpatKey] = false;
			}
		}

		private void makeFlatTpatUrlsMap(DraleRelJsonObject tpat)
		{
			IEnumerator<string> eventNames = tpat.Keys.GetEnumerator();

			while (eventNames.MoveNext())
			{
				string key = eventNames.Current;
				tpatUrls[key] = extractUrlsInJson(tpat[key]);
			}
		}

		private void makeLegacyTpatUrlsMap(DraleRelJsonObject tpat)
		{
			if (tpat.ContainsKey("play_percentage"))
			{
				extractPlayPercentage(tpat["play_percentage"].GetArray());
			}

			extractUrlsByKey(tpat, "mute");
			extractUrlsByKey(tpat, "unmute");
			extractUrlsByKey(tpat, "postroll_click");
			extractUrlsByKey(tpat, "postroll_view");
			extractUrlsByKey(tpat, "video_close");
		}

		/** Process the Json object key and save the urls in the tpatUrls. */
		private void extractUrlsByKey(DraleRelJsonObject tpat, string key)
		{
			if (tpat.ContainsKey(key))
			{
				tpatUrls[key] = extractUrlsInJson(tpat[key]);
			}
		}

		/** Returns all the urls for the Json value. */
		private List<string> extractUrlsInJson(Windows.Data.Json.IJsonValue jsonValue)
		{
			var urls = new List<string>();
			// Every value must be a JSON array; non-string entries are skipped, so an array of
			// objects yields an empty list.
			DraleRelJsonArray jsonUrls = jsonValue.GetArray();

			if (jsonUrls != null)
			{
				foreach (Windows.Data.Json.IJsonValue url in jsonUrls)
				{
					if (url.ValueType == Windows.Data.Json.JsonValueType.String)
						urls.Add(url.GetString());
				}
			}

			return urls;
		}

		/** Process the Json value to specify the urls to execute every time
		 * the mentioned percentage of the video playing is reached. */
		private void extractPlayPercentage(DraleRelJsonArray jsonValue)
		{
			if (jsonValue != null)
			{
				foreach (Windows.Data.Json.IJsonValue val in jsonValue)
				{
					DraleRelJsonObject playPerceJson = val.GetObject();

					// This gets the "checkpoint" value as a percentage. The value is written with
					// a dot whatever the locale, and 0.29 * 100 is rounded to 29, not cut to 28.
					int perce = (int)Math.Round(Convert.ToDouble(
						DraleRel.utils.MiscUtils
							.GetNamedValue<string>(playPerceJson, "checkpoint"),
						System.Globalization.CultureInfo.InvariantCulture)
						* 100);

					string key = string.Format("play_percentage_{0}", perce);

					tpatUrls[key] = extractUrlsInJson(
						playPerceJson.GetNamedArray("urls"));
				}
			}
		}

/** A functions to set the Ad type when ad-markup is present.
	* @param [in] adType The type of Ad to ser. */
		public async void SetAdType(string adType)
		{
			await DraleRel.utils.MiscUtils.ExclusiveExecutionGuard(
				mutex, () => {
				doSetAdType(adType);
			});
		}

		private void doSetAdType(string adType)
		{
			// Needs SetSession to have been called first, otherwise adSession is null and this
			// throws.
			adSession.AdType = adType;
		}

		/** A functions to set estimated Ad duration when ad-markup is present.
	* @param [in] duration Time duration of the Ad. */
		public async void SetAdDuration(TimeSpan duration)
		{
			await DraleRel.utils.MiscUtils.ExclusiveExecutionGuard(
				mutex, () => {
				doSetAdDuration(duration);
			});
		}

		private void doSetAdDuration(TimeSpan duration)
		{
			adSession.AdDuration = duration;
		}

		/** To set the CompletedView Flag to true when marking OnAdEnd event
		 */
		public async Task MarkAdViewCompleted()
		{
			await DraleRel.utils.MiscUtils.ExclusiveTaskExecutionGuard(
				mutex, async () =>
				{
					doMarkAdViewCompleted();
					// Saved as the other records are, so the end of the ad reads it back.
					await getDbInstance();
					await db.BulkWriteAsync(() => sessions.Save(adSession));
					return true;
				});
		}

		private void doMarkAdViewCompleted()
		{
			adSession.IsCompletedView = true;
		}

		/** To report error. the error will be stored locally.
* @param [in] error The text of the error log. */
		public async Task ReportError(string error)
		{
			await DraleRel.utils.MiscUtils.ExclusiveTaskExecutionGuard(
				mutex, async () =>
				{
					await getDbInstance();
					doReportError(error);
					return true;
				});
		}

		/** To report error. the error will be stored locally.
* @param [in] error The text of the error log. */
		public void doReportError(string error)
		{
			// Errors are saved through sessions, which ReportError opens first, since an error can
			// come before any other report.
			adSession.ErrorList.Add(error);
			sessions.Save(adSession);
		}

		/** Report an action on an element on the client identified as //tpatKey// to the Zenteza's Backend.
	* @param [in] tpat_key The key of the event triggered.
	* @return True if the Tpat exists and was not called before, false otherwise. */

		public async Task<bool> ReportTPAT(string tpatKey)
		{
			return await DraleRel.utils.MiscUtils.ExclusiveTaskExecutionGuard(
				mutex, async () =>
				{
					return await doReportTPAT(tpatKey);
				});
		}

		private async Task<bool> doReportTPAT(string tpatKey)
		{
			// If it's unknown or it's already sent (true) return false
			if (!tpatDedupMap.ContainsKey(tpatKey) || tpatDedupMap[tpatKey])
				return false;

			// Marked before the requests are queued, so a failure while queuing still leaves the
			// key spent and it is never retried from here.
			tpatDedupMap[tpatKey] = true;

			List<NetworkRequest> requests = new List<NetworkRequest>();

			/* Creating request to each single url registered for the tpat key. */
			foreach (string item in tpatUrls[tpatKey])
			{
				IEnvironment env = InstanceManager.Environment[nameSpace];
				NetworkRequest request = env.SetPlatformUserAgent(env.NetworkRequest);
				// Each URL gets the local time at queuing, e.g. 20240101093005123 for
				// 09:30:05.123, in place of %timestamp%.
				request.Url = item.Replace("%timestamp%",
					DateTime.Now.ToString("yyyyMMddHHmmssfff"));
				request.Group = nsTPAT;
				// Tracking requests use the critical retry count with the soft-error delay between
				// attempts.
				request.RetryCount =
					InstanceManager.Environment[nameSpace]
					.RetryAttemptCritical;
				request.RetryPeriod =
					InstanceManager.Environment[nameSpace]
					.DelayForSoftError;
				requests.Add(request);
			}

			if (requests.Count > 0)
			{
				foreach (NetworkRequest r in requests)
				{
					// Queued one by one in URL order; each call is awaited before the next.
					await netManager.AddRequestAsync(r);
				}
			}

			return true;
		}

		/** To report a user interaction.
	* @param [in] actionEvent The action event to report.
	* @param [in] actionValue The value of the action.
	* @param [in] registerToClicks If the action is register to the UI clicks for statistics.
	* @return True if the operation succeeded, false if not. */

		public async Task<bool> ReportUserInteraction(string actionEvent, string actionValue, bool registerToClicks)
		{
			return await DraleRel.utils.MiscUtils.ExclusiveTaskExecutionGuard(
				mutex, async () =>
				{
					return await doReportUserInteraction(actionEvent, actionValue, registerToClicks);
				});
		}

		private async Task<bool> doReportUserInteraction(string actionEvent, string actionValue, bool registerToClicks)
		{
			await getDbInstance();

			await db.BulkWriteAsync(() =>
			{
				if (registerToClicks == true)
				{
					adSession.Clicks.Add(actionEvent);
				}

				// Actions are filed under the index of the latest StartPlay; before any play this
				// is -1.
				int playNumber = adSession.PlaysStart.Count - 1;

				if (!adSession.UserActions.ContainsKey(playNumber))
				{
					adSession.UserActions.Add(
						playNumber,
						new Dictionary<DateTime, KeyValuePair<string, string>>());
				}

				// Two actions in the same play within one clock tick get distinct times, so
				// Dictionary.Add keeps both.
				DateTime time = DateTime.Now;
				while (adSession.UserActions[playNumber].ContainsKey(time)) time = time.AddTicks(1);
				adSession.UserActions[playNumber].Add(
					time,
					new KeyValuePair<string, string>(actionEvent, actionValue));

				sessions.Save(adSession);
			});

			return true;
		}

		/** Report an action on an element on the client, without URLs (TPAT).
	* @param [in] action The action to report.
	* @return True if the operation succeeded, false if not. */

		public async Task<bool> ReportAction(ClickEvent.Action action)
		{
			return await DraleRel.utils.MiscUtils.ExclusiveTaskExecutionGuard(
				mutex, async () =>
				{
					return await doReportAction(action);
				});
		}

		private async Task<bool> doReportAction(ClickEvent.Action action)
		{
			await getDbInstance();

			await db.BulkWriteAsync(() =>
			{
				// Back is not in clickMap, so it is recorded as a user action but never as a
				// click.
				if (clickMap.ContainsKey(action))
				{
					adSession.Clicks.Add(clickMap[action]);
				}

				if (userActionMap.ContainsKey(action))
				{
					int playNumber = adSession.PlaysStart.Count - 1;

					if (!adSession.UserActions.ContainsKey(playNumber))
					{
						adSession.UserActions.Add(
							playNumber,
							new Dictionary<DateTime, KeyValuePair<string, string>>());
					}

					DateTime time = DateTime.Now;
					while (adSession.UserActions[playNumber].ContainsKey(time)) time = time.AddTicks(1);
					adSession.UserActions[playNumber].Add(
						time,
						new KeyValuePair<string, string>(
							userActionMap[action], string.Empty));
				}

				// Both Download and CTA count as a download; the latest click overwrites the
				// earlier time.
				if (action == ClickEvent.Action.Download
					 || action == ClickEvent.Action.CTA)
				{
					adSession.DownloadClicked = DateTime.Now;
				}

				sessions.Save(adSession);
			});

			return true;
		}

		// Initialize db as needed, required as these methods can be called before Init is complete.
		private async Task getDbInstance()
		{
			// Only set up table ref once, threading issues might double create (with same db though).
			if (db == null)
			{
				db = await InstanceManager.Environment[nameSpace]
					.GetDbSafeAsync();

				// Retreive the Tables, wait for init to finish if not done already.
				sessions = InstanceManager.Environment[nameSpace]
					.GetTableSafe<AdSession>();
			}
		}

		/** To inform that started an Ad's video.
	* @return True if the operation succeeded, false if not. */

		public async Task<bool> StartPlay()
		{
			return await DraleRel.utils.MiscUtils.ExclusiveTaskExecutionGuard(
				mutex, async () =>
				{
					return await doStartPlay();
				});
		}

		private async Task<bool> doStartPlay()
		{
			await getDbInstance();

			await db.BulkWriteAsync(() =>
			{
				adSession.PlaysStart.Add(
					DateTime.Now);
				sessions.Save(adSession);
			});

			return true;
		}

		/** To inform that concludes the ad's video.
	* @param [in] videoDuration Duration of the video played by the user.
	* @return True if the operation succeeded, false if not. */

		public async Task<bool> EndPlay(TimeSpan videoDuration)
		{
			return await DraleRel.utils.MiscUtils.ExclusiveTaskExecutionGuard(
				mutex, async () =>
				{
					return await doEndPlay(videoDuration);
				});
		}

		private async Task<bool> doEndPlay(TimeSpan videoDuration)
		{
			await getDbInstance();

			await db.BulkWriteAsync(() =>
			{
				// A duration without a matching start is only logged and still stored, so the two
				// lists can differ in length.
				if (adSession.PlaysDuration.Count >= adSession.PlaysStart.Count)
				{
					Log.Error("Call to EndPlay Count {0} > StartPlay {1}",
						 adSession.PlaysDuration.Count,
						 adSession.PlaysStart.Count);
				}
				adSession.PlaysDuration.Add(
					videoDuration);
				sessions.Save(adSession);
			});

			return true;
		}

		/** To set the Ad Session objects.
	* @param [in] session The session of the Ad. */
		public void SetSession(AdSession session)
		{
			adSession = session;
		}

		//
		// Event handlers.
		//

		private void NetManager_RequestComplete(object sender, NetworkResult e)
		{
			// Only failures of this namespace's tracking requests are logged; retries happen
			// inside the network manager.
			if (e.Group == nsTPAT && e.Result == NetworkResultStatus.ERROR)
			{
				Log.Warn("Request fails: " + e.Group + " - " + e.Data);
			}
		}

		public void Dispose()
		{
			db = null;
			sessions = null;
			adSession = null;
			netManager.RequestComplete -= NetManager_RequestComplete;
			netManager = null;

			// After this, every public method throws, since they all take the semaphore.
			mutex.Dispose();
			mutex = null;
		}

		//
		// Private members.
		//

		private Dictionary<string, List<string>> tpatUrls
			= new Dictionary<string, List<string>>();

		private Dictionary<string, bool> tpatDedupMap;

		/** Map of relations between Click enums and string accepted in DB. */
		private static Dictionary<ClickEvent.Action, string> clickMap =
			new Dictionary<ClickEvent.Action, string>() {
				{ ClickEvent.Action.Close, "close" },
				{ ClickEvent.Action.Download, "download" },
				{ ClickEvent.Action.Replay, "replay" },
				{ ClickEvent.Action.CTA, "cta" },
				{ ClickEvent.Action.Mute, "muted" },
				{ ClickEvent.Action.UnMute, "unmuted" }
			};

		/** Map of relations between Actions to User Actions. */
		private static Dictionary<ClickEvent.Action, string> userActionMap =
			new Dictionary<ClickEvent.Action, string>() {
				{ ClickEvent.Action.Close, "close" },
				{ ClickEvent.Action.Download, "download" },
				{ ClickEvent.Action.Replay, "replay" },
				{ ClickEvent.Action.CTA, "cta" },
				{ ClickEvent.Action.Back, "back" },
				{ ClickEvent.Action.Mute, "muted" },
				{ ClickEvent.Action.UnMute, "unmuted" }
			};

		/** The AdBundle id */
		private string id;

		private string nameSpace;

		private string nsTPAT;

		private AdSession adSession;

		private NetworkManager netManager;

		private IDiagnosticLog Log;

		private DbInstance db;

		private TypedDbTable<AdSession> sessions;

		private SemaphoreSlim mutex;
	}
}
