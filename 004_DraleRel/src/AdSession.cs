/*
 * Records one ad showing as an entity that can be serialized as a data contract. It holds
 * identifiers, timing, the duration and start time of each play, errors, clicks, extra info and
 * user actions. The primary key comes from Id, which defaults to a new GUID string, and index
 * lookup is not supported. IsCompletedView returns true once it has been set; otherwise it
 * compares the longest recorded play with the ad's duration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using DraleRel.vigLogging;
using DraleRel.utils;

namespace DraleRel
{
    [DataContract]
    class AdSession:DBEntity
    {

        //This to fulfill the function
        public object[] GetIndex(string name)
        {
            // Every name throws, so nothing can look this entity up by index.
            throw new NotImplementedException("Index is not implemented");
        }

        //This to fulfill the function
        public object GetPrimaryKey()
        {
            // The key is Id run through MiscUtils.ToPrimitiveType, so two sessions share a key
            // only if they share an Id.
            return MiscUtils.ToPrimitiveType(this.Id); 
        }

        [DataMember]
        public string Id { get; set; } = Guid.NewGuid().ToString();
        [DataMember]
        public string Placement { get; set; }
        [DataMember]
        public string User { get; set; }
        [DataMember]
        public string AdData { get; set; }
        [DataMember]
        public TimeSpan AdDuration { get; set; } = TimeSpan.MinValue;
        [DataMember]
        public string AdType { get; set; } = "zenteza_local";
        [DataMember]
        public bool Incentivized { get; set; }
        [DataMember]
        public DateTime StartTime { get; set; } = DateTime.Now;
        [DataMember]
        public DateTime EndTime { get; set; } = DateTime.Now;
        [DataMember]
        public List<TimeSpan> PlaysDuration { get; set; } = new List<TimeSpan>();
        [DataMember]
        public List<DateTime> PlaysStart { get; set; } = new List<DateTime>();
        [DataMember]
        public List<string> ErrorList { get; set; } = new List<string>();
        [DataMember]
        public List<string> Clicks { get; set; } = new List<string>();
        [DataMember]
        public Dictionary<string, string> ExtraInfo { get; set; } = new Dictionary<string, string>();
        [DataMember]
        public Dictionary<int, Dictionary<DateTime, KeyValuePair<string, string>>> UserActions { get; set; } = new Dictionary<int, Dictionary<DateTime, KeyValuePair<string, string>>>();
        [DataMember]
        public DateTime DownloadClicked { get; set; } = DateTime.Now;
        [DataMember]
        public TimeSpan ReadyIn { get; set; } = TimeSpan.FromMilliseconds(0);
        /// <summary>
        /// Only this backing field carries DataMember, so only a flag that was set explicitly
        /// survives serialization, while the computed fallback is recalculated on each read.
        /// </summary>
        [DataMember]
        private bool isCompletedView = false;
        //override setter and getter of isCompletedView
        public bool IsCompletedView
        {
            set
            {
                isCompletedView = value;
            }
            get
            {
                if (isCompletedView == false)
                {
                    if (this.PlaysDuration.Count > 0 && this.AdDuration != TimeSpan.MinValue)
                    {
                        // For example, a longest play of 25,000 ms in a 30,000 ms ad gives about
                        // 0.833, which returns true, but 24,000 ms gives exactly 0.8, which
                        // returns false because the comparison is strict.
                        return (this.PlaysDuration.Max().TotalMilliseconds) / (this.AdDuration.TotalMilliseconds) > 0.8f;
                    }
                    else
                    {
                        // No plays have been recorded or the duration is unknown, so the view
                        // cannot count as complete.
                        return false;
                    }
                }
                else
                    return true;
            }
        }
    }
}
