/*
 * Device identifiers and tracking consent, convertible to string dictionaries for POST bodies or
 * query strings.
 */
using System;
using System.Collections.Generic;

namespace DraleRel
{
  interface IDeviceId
  {
    String PublisherId { get; set; }
    String HardwareId { get; }
    String AdvertisingId { get; }
    Boolean AdTrackingEnabled { get; }
    Dictionary<String, String> AsUrlPost();
    Dictionary<String, String> AsQuery();
  }
}
