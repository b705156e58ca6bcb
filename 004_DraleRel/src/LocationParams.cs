using Windows.Devices.Geolocation;
using Windows.Devices.Geolocation.Geofencing;

namespace DraleRel
{
}
