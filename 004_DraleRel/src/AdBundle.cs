/*
 * Builds and describes ad bundles from server JSON responses. AdBundle holds one ad's part URLs,
 * ready parts, template settings, status and expiry; it is serialized through its data contract
 * and indexed as a DBEntity by state and best-before date, with Id as the primary key.
 * AdBundleLoader.CreateAdBundle reads "adType", falling back to the caller's default, and hands
 * the response to one of four loaders. Local and Zenteza MRAID bundles start in LOAD with remote
 * URLs in PartsUrls still to fetch. Streaming and third-party MRAID bundles start READY, with
 * their content already in PartsReady or MraidContent.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using Windows.Data.Json;
using DraleRel.utils;
using DraleRel.logs;


namespace DraleRel
{
    [DataContractAttribute]
    internal class AdBundle : DBEntity
    {
        [DataMemberAttribute]
        public string AdType { get; set; } = String.Empty;
        [DataMemberAttribute]
        public string Id { get; set; }
        [DataMemberAttribute]
        public string Campaign { get; set; }
        /// <summary>
        /// Computed from Campaign on every read and not a data member, so it is not stored with the
        /// bundle and appears only in ToJsonObject output. Streaming bundles never set Campaign.
        /// </summary>
        public string LocalCacheFolderName { get { return MiscUtils.ConvertToValidFolderName(Campaign); } }

        /// <summary>
        /// Keys are part names such as "video", "postBundle", "templateURL" or a cacheable
        /// replacement key, and each value is the remote URL for that part.
        /// </summary>
        [DataMemberAttribute]
        public Dictionary<string, string> PartsUrls { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Uses the same part keys as PartsUrls, but each value is where the part is ready. The
        /// "video" value is parsed as a Uri by IsVideoPartStreaming.
        /// </summary>
        [DataMemberAttribute]
        public Dictionary<string, string> PartsReady { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// None of the loaders below fill this map.
        /// </summary>
        [DataMemberAttribute]
        public Dictionary<string, string> PartsMD5 { get; set; } = new Dictionary<string, string>();
        [DataMemberAttribute]
        public Dictionary<string, string> TemplateSettingMap { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Stays empty unless the third-party MRAID loader decodes content into it. IsWebPartExist
        /// treats any non-empty value as a web part.
        /// </summary>
        [DataMemberAttribute]
        public string MraidContent { get; set; } = String.Empty;

        [DataMemberAttribute]
        public string RequestAd { get; set; }


        #region AdBundle state and expiry
        [DataMemberAttribute]
        public Dictionary<string, DateTimeOffset> PartsDate { get; set; } = new Dictionary<string, DateTimeOffset>();

        [DataMemberAttribute]
        public AdBundleState Status { get; set; } = AdBundleState.NEW;

        /// <summary>
        /// The default of DateTime.Now is replaced by every loader that returns a bundle, using the
        /// response's "expiry" timestamp converted to local time.
        /// </summary>
        [DataMemberAttribute]
        public DateTime BestBefore { get; set; } = DateTime.Now;

        [DataMemberAttribute]
        public DateTime ReceivedAt { get; set; } = DateTime.Now;

        [DataMemberAttribute]
        public TimeSpan ReadyIn { get; set; } = TimeSpan.FromMilliseconds(0);

        #endregion


        #region AdBundle functions

        /// <summary>
        /// Only checks whether the key exists. An empty or unusable value still counts as present.
        /// </summary>
        public bool IsVideoPartExist()
        {
            return PartsReady.ContainsKey("video");
        }

        public bool IsMraidAd()
        {
            return AdType == "zenteza_mraid" || AdType == "third_party_mraid";
        }

        /// <summary>
        /// True if there is a ready post bundle, a ready template, or inline MRAID content.
        /// </summary>
        public bool IsWebPartExist()
        {
            return PartsReady.ContainsKey("postBundle")
                || PartsReady.ContainsKey("templateURL")
                || MraidContent != string.Empty;
        }

        public bool IsVideoPartStreaming()
        {
            // The guard is required because the PartsReady indexer would throw
            // KeyNotFoundException when there is no video entry.
            if(IsVideoPartExist())
            {
                Uri streamStripePath = new Uri(PartsReady["video"]);
                return streamStripePath.Scheme == "http" || streamStripePath.Scheme == "https";
            }

            return false;
        }

        public JsonObject ToJsonObject()
        {
            JsonObject jsonAdBundle = new JsonObject();
            jsonAdBundle.Add("Id", JsonValue.CreateStringValue(Id));
            jsonAdBundle.Add("AdType", JsonValue.CreateStringValue(AdType));
            jsonAdBundle.Add("Campaign", JsonValue.CreateStringValue(Campaign));
            jsonAdBundle.Add("LocalCacheFolderName", JsonValue.CreateStringValue(LocalCacheFolderName));
            jsonAdBundle.Add("MraidContent", JsonValue.CreateStringValue(MraidContent));
            jsonAdBundle.Add("RequestAd", JsonValue.CreateStringValue(RequestAd));
            jsonAdBundle.Add("Status", JsonValue.CreateStringValue(Status.ToString()));
            // DateTime and TimeSpan ToString use the default format, so the text for BestBefore
            // depends on the current culture.
            jsonAdBundle.Add("BestBefore", JsonValue.CreateStringValue(BestBefore.ToString()));
            jsonAdBundle.Add("ReceivedAt", JsonValue.CreateStringValue(ReceivedAt.ToString()));
            jsonAdBundle.Add("ReadyIn", JsonValue.CreateStringValue(ReadyIn.ToString()));
            jsonAdBundle.Add("PartsUrls", MiscUtils.DictionaryToJson(PartsUrls, false));
            jsonAdBundle.Add("PartsReady", MiscUtils.DictionaryToJson(PartsReady, false));
            jsonAdBundle.Add("PartsMD5", MiscUtils.DictionaryToJson(PartsMD5, false));
            jsonAdBundle.Add("TemplateSettingMap", MiscUtils.DictionaryToJson(TemplateSettingMap, false));

            return jsonAdBundle;
        }

        #endregion

        #region DBEntity
        /// <summary>
        /// Supports only the "State" and "BestBefore" index names. Any other name throws, so
        /// callers must query with exactly these strings.
        /// </summary>
        public object[] GetIndex(string name)
        {
            switch (name)
            {
                case "State":
                    return new object[]{ MiscUtils.ToPrimitiveType(Status) };
                case "BestBefore":
                    return new object[]{ MiscUtils.ToPrimitiveType(BestBefore) };
                default:
                    throw new NotImplementedException("Index is not implemented");
            }
        }

        public object GetPrimaryKey()
        {
            return MiscUtils.ToPrimitiveType(Id);
        }
        #endregion
    }

    abstract class AdBundleLoader
    {
        #region factory method
        public static AdBundle CreateAdBundle(JsonObject response, string defaultAdType)
        {
            String adType = null;
            // Any exception from GetNamedString, such as a missing key or a non-string value,
            // selects defaultAdType instead.
            try
            {
                adType = response.GetNamedString("adType");
            }
            catch(Exception)
            {
                adType = defaultAdType;
            }

            AdBundleLoader loader = null;

            // An unrecognised or null type matches no case, so loader stays null and the method
            // returns null.
            switch (adType)
            {
                case "zenteza_local":
                    loader = new ZentezaLocalAdBundleLoader();
                    break;
                case "zenteza_streaming":
                    loader = new ZentezaStreamingAdBundleLoader();
                    break;
                case "zenteza_mraid":
                    loader = new ZentezaMRAIDAdBundleLoader();
                    break;
                case "third_party_mraid":
                    loader = new ThirdPartyMRAIDAdBundleLoader();
                    break;
            }

            if(loader != null)
            {
                return loader.LoadAdBundle(response);
            }

            return null;
        }
        #endregion
        /// <summary>
        /// Implementations read required fields with GetNamedString, which throws if a key is
        /// missing or has the wrong type. These exceptions pass up through CreateAdBundle uncaught.
        /// </summary>
        public abstract AdBundle LoadAdBundle(JsonObject response);
    }

    class ZentezaLocalAdBundleLoader : AdBundleLoader
    {
        public override AdBundle LoadAdBundle(JsonObject response)
        {
            AdBundle adBundle = new AdBundle();
            adBundle.AdType = "zenteza_local";
            adBundle.Id = response.GetNamedString("id");
            String url;
            // A null url leaves the video part out, so the bundle may carry only a post bundle.
            MiscUtils.TryGetNamedValue<String>(response, "url", out url);
            if(url != null)
            {
                adBundle.PartsUrls.Add("video", url);
            }
            
            String postBundle;
            MiscUtils.TryGetNamedValue<String>(response, "postBundle", out postBundle);
            if(postBundle != null)
            {
                adBundle.PartsUrls.Add("postBundle", postBundle);
            }

            // A response with neither "url" nor "postBundle" yields null before "campaign" and
            // "expiry" are read.
            if(adBundle.PartsUrls.Count == 0) return null;


            adBundle.Campaign = response.GetNamedString("campaign");
            adBundle.BestBefore = MiscUtils.ConvertLocalTimeFromTimestamp(MiscUtils.GetNamedValue<double>(response, "expiry"));
            // LOAD marks that the URLs in PartsUrls still have to be fetched before the bundle can
            // show.
            adBundle.Status = AdBundleState.LOAD;

            return adBundle;
        }
    }

    class ZentezaStreamingAdBundleLoader : AdBundleLoader
    {
        public override AdBundle LoadAdBundle(JsonObject response)
        {
            AdBundle adBundle = new AdBundle()
            {
                AdType = "zenteza_streaming",
                Id = response.GetNamedString("id")
            };
            // The remote URL goes straight into PartsReady, so IsVideoPartStreaming returns true
            // for an http or https URL. PartsUrls stays empty because nothing needs downloading.
            adBundle.PartsReady.Add("video", response.GetNamedString("url"));
            adBundle.Status = AdBundleState.READY;
            adBundle.BestBefore = MiscUtils.ConvertLocalTimeFromTimestamp(MiscUtils.GetNamedValue<double>(response, "expiry"));
            return adBundle;
        }
    }

    class ZentezaMRAIDAdBundleLoader : AdBundleLoader
    {
        public override AdBundle LoadAdBundle(JsonObject response)
        {
            AdBundle adBundle = new AdBundle();
            adBundle.AdType = "zenteza_mraid";
            adBundle.Id = response.GetNamedString("id");
            adBundle.PartsUrls.Add("templateURL", response.GetNamedString("templateURL"));
            adBundle.Campaign = response.GetNamedString("campaign");
            JsonObject templateSetting = response.GetNamedObject("templateSettings");
            // Passing null as the default makes a missing "normal_replacements" return null
            // instead of throwing, so this section is optional.
            JsonObject normalReplacements = templateSetting.GetNamedObject("normal_replacements", null);
            if(normalReplacements != null)
            {
                foreach(var key in normalReplacements.Keys)
                {
                    String value = normalReplacements.GetNamedString(key);
                    // Assigning through the indexer means a repeated key overwrites the earlier
                    // value instead of throwing.
                    adBundle.TemplateSettingMap[key] = value;
                }
            }

            JsonObject cachableReplacements = templateSetting.GetNamedObject("cacheable_replacements", null);
            if(cachableReplacements != null)
            {
                foreach(var key in cachableReplacements.Keys)
                {
                    JsonObject cachableReplacement = cachableReplacements.GetNamedObject(key);
                    // Replacements missing either "extension" or "url" are skipped. The extension
                    // is only checked, never stored.
                    if(cachableReplacement.ContainsKey("extension")
                        && cachableReplacement.ContainsKey("url"))
                    {
                        // Add throws ArgumentException if a replacement key is already in
                        // PartsUrls, for example one named "templateURL".
                        adBundle.PartsUrls.Add(key, cachableReplacement.GetNamedString("url"));
                    }
                }
            }

            adBundle.Status = AdBundleState.LOAD;
            adBundle.BestBefore = MiscUtils.ConvertLocalTimeFromTimestamp(MiscUtils.GetNamedValue<double>(response, "expiry"));
            return adBundle;
        }
    }

    class ThirdPartyMRAIDAdBundleLoader : AdBundleLoader
    {
        public override AdBundle LoadAdBundle(JsonObject response)
        {
            AdBundle adBundle = new AdBundle()
            {
                AdType = "third_party_mraid",
                Id = response.GetNamedString("id"),
                Campaign = response.GetNamedString("campaign")
            };
            // Content arrives as base64-encoded UTF-8. Invalid base64 makes FromBase64String throw
            // FormatException, which the loader does not catch.
            byte[] mraidContentBytes = System.Convert.FromBase64String(response.GetNamedString("mraidContent"));
            adBundle.MraidContent = Encoding.UTF8.GetString(mraidContentBytes, 0, mraidContentBytes.Length);
            // READY because the whole creative is inline in MraidContent, so there are no parts to
            // fetch.
            adBundle.Status = AdBundleState.READY;
            adBundle.BestBefore = MiscUtils.ConvertLocalTimeFromTimestamp(MiscUtils.GetNamedValue<double>(response, "expiry"));
            return adBundle;
        }
    }
}
