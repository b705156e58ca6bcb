/*
 * Describes one queued HTTP request that can be stored as a database entity and serialized with
 * DataContract. It holds the target, method, headers, query and body fields, its state, retry and
 * backoff settings, and an expiry time. GetIndex supplies the key values for the named secondary
 * indexes. GetPrimaryKey supplies Id. ToJsonObject gives a JSON view of most fields.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Windows.Data.Json;
using DraleRel.utils;

namespace DraleRel
{
    [DataContract]
    class NetworkRequest : DBEntity
    {
        [DataMember]
        public string Id { get; set; } = Guid.NewGuid().ToString();
        [DataMember]
        public string Url { get; set; }
        [DataMember]
        public NetworkRequestMethod Method { get; set; } = NetworkRequestMethod.GET;
        [DataMember]
        public NetworkRequestState State { get; set; } = NetworkRequestState.NEW;
        [DataMember]
        public Dictionary<string, string> Headers { get; set; } = new();
        [DataMember]
        public Dictionary<string, string> Query { get; set; } = new();
        [DataMember]
        public Dictionary<string, string> Data { get; set; } = new();
        [DataMember]
        public string Group { get; set; }
        [DataMember]
        public string Cid { get; set; } = String.Empty;
        [DataMember]
        public string Cid2 { get; set; } = String.Empty;
        [DataMember]
        public string LocalCacheFileFolderName { get; set; } = String.Empty;
        [DataMember]
        public bool AsFile { get; set; } = false;
        [DataMember]
        public bool KeepFile { get; set; } = false;
        /// <summary>
        /// Initialised to local time when the instance is created.
        /// </summary>
        [DataMember]
        public DateTime When { get; set; } = DateTime.Now;
        [DataMember]
        public int RetryCount { get; set; } = 1;
        [DataMember]
        public int RetryPass { get; set; } = 0;
        [DataMember]
        public TimeSpan RetryPeriod { get; set; } = TimeSpan.FromSeconds(30);
        [DataMember]
        public TimeSpan MaxBackoffPeriod { get; set; } = TimeSpan.FromSeconds(30);
        [DataMember]
        public bool ProgressiveBackoffEnabled { get; set; } = false;
        /// <summary>
        /// By default a request expires seven days after it is created.
        /// </summary>
        [DataMember]
        public DateTime BestBefore { get; set; } = DateTime.Now + TimeSpan.FromDays(7);
        [DataMember]
        public NetworkResultContentType ExpectedContentType { get; set; } = NetworkResultContentType.ANY;
        [DataMember]
        public bool UseGzip { get; set; } = false;


        /// <summary>
        /// Each index name maps to the values stored for that index, converted by ToPrimitiveType.
        /// StateWhen is a two-part key of State followed by When, so entries sort by state first
        /// and by time within a state. Any name not listed here throws NotImplementedException.
        /// </summary>
        public object[] GetIndex(string name)
        {

            switch (name)
            {
                case "StateWhen":
                    return new object[] { State.ToPrimitiveType(), When.ToPrimitiveType() };
                case "BestBefore":
                    return new object[] { BestBefore.ToPrimitiveType() };
                case "cid1":
                    return new object[] { Group.ToPrimitiveType() };
            }
            throw new NotImplementedException("Index is not implemented");
        }

        public object GetPrimaryKey()
        {
            return Id.ToPrimitiveType();
        }

        /// <summary>
        /// Id, AsFile, KeepFile, LocalCacheFileFolderName, ExpectedContentType and UseGzip are left
        /// out.
        /// </summary>
        public JsonObject ToJsonObject()
        {
            var result = new JsonObject();
            result.Add("Url", JsonValue.CreateStringValue(Url));
            result.Add("Group", JsonValue.CreateStringValue(Group));
            result.Add("Cid", JsonValue.CreateStringValue(Cid));
            result.Add("Cid2", JsonValue.CreateStringValue(Cid2));
            // DateTime and TimeSpan values are written with their default ToString, so the date
            // text follows the current culture and is not a fixed machine format.
            result.Add("When", JsonValue.CreateStringValue(When.ToString()));
            result.Add("RetryCount", JsonValue.CreateNumberValue(RetryCount));
            result.Add("RetryPass", JsonValue.CreateNumberValue(RetryPass));
            result.Add("RetryPeriod", JsonValue.CreateStringValue(RetryPeriod.ToString()));
            result.Add("MaxBackoffPeriod", JsonValue.CreateStringValue(MaxBackoffPeriod.ToString()));
            result.Add("ProgressiveBackoffEnabled", JsonValue.CreateBooleanValue(ProgressiveBackoffEnabled));
            result.Add("BestBefore", JsonValue.CreateStringValue(BestBefore.ToString()));
            result.Add("State", JsonValue.CreateStringValue(State.ToString()));
            result.Add("Method", JsonValue.CreateStringValue(Method.ToString()));
            // The three dictionaries are nested as JSON objects through DictionaryToJson rather
            // than written as strings.
            result.Add("Headers", Headers.DictionaryToJson());
            result.Add("Query", Query.DictionaryToJson());
            result.Add("Data", Data.DictionaryToJson());
            return result;
        }
    }
}
