/*
 * Gathers the identifiers sent with requests: a settable publisher id, the system advertising id,
 * and a hardware id read once and then cached. AsUrlPost and AsQuery build the same fields and
 * differ only in the publisher key name. Both add "ifa" only when an advertising id exists.
 */
using System;
using System.Collections.Generic;
using DraleRel.utils;
using Windows.System.UserProfile;

namespace DraleRel
{
    class DeviceId : IDeviceId
    {
        private string hardwareId = null;

        public string PublisherId { get; set; } = "zentezaTest";

        public string AdvertisingId { get; } = AdvertisingManager.AdvertisingId;

        public string HardwareId
        {
            get
            {
                // The first read stores the result. If getHardwareId throws, the advertising id is
                // stored instead, so later reads return that fallback without retrying.
                if (hardwareId == null)
                {
                    try
                    {
                        hardwareId = MiscUtils.getHardwareId();
                    }
                    catch (Exception)
                    {
                        hardwareId = this.AdvertisingId;
                    }
                }
                return hardwareId;
            }
        }

        /// <summary>
        /// A null or empty advertising id counts as tracking disabled, and the flag is sent
        /// lower-cased as "true" or "false".
        /// </summary>
        public bool AdTrackingEnabled { get { return !string.IsNullOrEmpty(this.AdvertisingId); } }

        public Dictionary<string, string> AsUrlPost()
        {
            var fields = new Dictionary<string, string> { { "pubAppId", this.PublisherId },
            { "isu", this.HardwareId}, { "adTrackingEnabled", this.AdTrackingEnabled.ToString().ToLower() }};
            if (this.AdTrackingEnabled)
            {
                fields.Add("ifa", this.AdvertisingId);
            }
            return fields;
        }

        public Dictionary<string, string> AsQuery()
        {
            var fields = new Dictionary<string, string> { { "app_id", this.PublisherId },
            { "isu", this.HardwareId}, { "adTrackingEnabled", this.AdTrackingEnabled.ToString().ToLower() }};
            if (this.AdTrackingEnabled)
            {
                fields.Add("ifa", this.AdvertisingId);
            }
            return fields;
        }
    }
}
