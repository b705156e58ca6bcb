/*
 * Keeps the device's most recent geographic fix and turns it into form fields. The constructor
 * starts a background loop. Each pass asks a Geolocator for a position, stores its coordinate in
 * Location, then schedules the next pass after the environment's LocationUpdateDelay. AsUrlPost
 * reads whatever fix is current when it is called.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Devices.Geolocation;

namespace DraleRel
{
    class LocationManager : ILocationManager
    {
        private IDiagnosticLog Log = null;
        private string ns = null;

        public LocationManager(string ns)
        {
            this.ns = ns;
            // The namespace key is kept in a field because every update pass looks up the delay in
            // the same environment entry.
            this.Log = InstanceManager.Environment[ns].GetLogger<LocationManager>();
            // The first fix is requested off the constructor's thread, so Location stays null and
            // IsLocationAvailable stays false until it arrives.
            _ = Task.Run(() =>
            {
                UpdateLocation();
            });
        }

        public Geocoordinate Location { get; private set; }
        public bool IsLocationAvailable
        {
            get
            {
                return this.Location != null;
            }
        }

        private async Task UpdateLocation()
        {
            try
            {
                Log.Trace("Updating location");
                var locator = new Geolocator();
                var pos = await locator.GetGeopositionAsync();
                var coord = pos.Coordinate;
                this.Location = coord;
                // The next pass is only scheduled after a fix succeeds. An exception skips this
                // line, so one failed attempt ends the update loop.
                _ = Task.Delay(InstanceManager.Environment[ns].LocationUpdateDelay).ContinueWith(task => UpdateLocation());
            }
            catch (Exception e)
            {
                Log.Error("Can not update location", e);
            }
        }
       
        public Dictionary<string, string> AsUrlPost()
        {
            if(!this.IsLocationAvailable)
            {
                // With no fix yet, the result is an empty dictionary, never null.
                return new Dictionary<string, string>();
            }
            var result = new Dictionary<string, string>();
            // Invariant culture keeps the decimal point fixed whatever the device locale, so 12.5
            // is never written as "12,5".
            result.Add("demo[location][accuracyMeters]", Location.Accuracy.ToString(System.Globalization.CultureInfo.InvariantCulture));
            result.Add("demo[location][lat]", Location.Point.Position.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture));
            result.Add("demo[location][long]", Location.Point.Position.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // A missing, NaN or infinite speed is sent as "0", so the field always holds a finite
            // number.
            result.Add("demo[location][speedMetersPerSecond]", (!Location.Speed.HasValue || Double.IsNaN(Location.Speed.Value) || Double.IsInfinity(Location.Speed.Value)) ? "0" : Location.Speed.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Milliseconds since the Unix epoch.
            result.Add("demo[location][timestampMillis]", Location.Timestamp.ToUnixTimeMilliseconds().ToString());
            return result;
        }
    }
}
