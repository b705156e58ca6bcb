// Stand-in for Windows.Devices (geolocation, device enumeration) of the Windows Runtime: location access is denied
// unless the host's part sets a position (Geolocator.SimulatePosition), and there are no devices to enumerate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Devices.Geolocation
{
    public partial struct BasicGeoposition
    {
        public double Latitude;
        public double Longitude;
    }

    public sealed partial class Geopoint
    {
        public BasicGeoposition Position { get; internal set; }
    }

    public sealed partial class Geocoordinate
    {
        public double Accuracy { get; internal set; }
        public double? Speed { get; internal set; }
        public DateTimeOffset Timestamp { get; internal set; }
        public Geopoint Point { get; internal set; }
    }

    public sealed partial class Geoposition
    {
        public Geocoordinate Coordinate { get; internal set; }
    }

    public sealed partial class Geolocator
    {
        private static Geopoint simulated;
        private static double simulatedAccuracy;

        /// <summary>The host's part: the device is at this position from now on, or has none again (null).</summary>
        public static void SimulatePosition(BasicGeoposition? position, double accuracyMeters = 10)
        {
            simulatedAccuracy = accuracyMeters;
            simulated = position.HasValue ? new Geopoint { Position = position.Value } : null;
        }

        /// <summary>The position the host's part set, read now; with none, fails as Windows does when the user has
        /// denied the app location access.</summary>
        public IAsyncOperation<Geoposition> GetGeopositionAsync()
        {
            var point = simulated;
            if (point == null)
                return Task.FromException<Geoposition>(new UnauthorizedAccessException("Access is denied.") { HResult = unchecked((int)0x80070005) }).AsAsyncOperation();
            var coordinate = new Geocoordinate { Accuracy = simulatedAccuracy, Point = point, Timestamp = DateTimeOffset.Now };
            return Task.FromResult(new Geoposition { Coordinate = coordinate }).AsAsyncOperation();
        }
    }
}

namespace Windows.Devices.Geolocation.Geofencing
{
    public enum GeofenceState { None = 0, Entered = 1, Exited = 2, Removed = 4 }
}

namespace Windows.Devices.Enumeration.Pnp
{
    public enum PnpObjectType { Unknown = 0, DeviceInterface = 1, DeviceContainer = 2, Device = 3, DeviceInterfaceClass = 4, AssociationEndpoint = 5, AssociationEndpointContainer = 6, AssociationEndpointService = 7 }

    public sealed partial class PnpObject
    {
        public IReadOnlyDictionary<string, object> Properties { get; internal set; }

        /// <summary>No devices are known here: the collection is empty.</summary>
        public static IAsyncOperation<PnpObjectCollection> FindAllAsync(PnpObjectType type, IEnumerable<string> requestedProperties, string aqsFilter) =>
            Task.FromResult(new PnpObjectCollection(new List<PnpObject>())).AsAsyncOperation();
    }

    public sealed partial class PnpObjectCollection : IReadOnlyList<PnpObject>
    {
        private readonly IReadOnlyList<PnpObject> items;

        internal PnpObjectCollection(IReadOnlyList<PnpObject> items) { this.items = items; }

        public PnpObject this[int index] => items[index];

        public int Count => items.Count;

        public IEnumerator<PnpObject> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
