/*
 * Current geocoordinate, whether a location is available, and a POST-ready string dictionary of
 * it.
 */
using System;
using System.Collections.Generic;
using Windows.Devices.Geolocation;

namespace DraleRel
{
  interface ILocationManager
  {
    Geocoordinate Location { get; }
    Boolean IsLocationAvailable { get; }

    Dictionary<string, string> AsUrlPost();
  }
}
