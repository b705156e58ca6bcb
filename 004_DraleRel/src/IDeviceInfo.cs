/*
 * Device facts such as screen size, OS, connection type, volume and carrier, exportable as a
 * string dictionary for POST requests.
 */
using System;
using System.Collections.Generic;

namespace DraleRel
{
  interface IDeviceInfo
  {
    Double ScreenWidth { get; set; }
    Double ScreenHeight { get; set; }
    String OsVersion { get; set; }
    String UserAgent { get; }
    String Model { get; }
    ConfigConnectionType ConnectionType { get; set; }
    Double Volume { get; set; }

    Boolean SoundEnabled { get; }

    String NetworkOperator { get; }

    Dictionary<String, String> AsUrlPost();
  }
}
