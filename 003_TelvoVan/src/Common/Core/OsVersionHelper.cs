/*
 * Turns the packed device family version into a dotted four-part string, and can find a
 * root-container device by its device class through a PnP property query.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Enumeration.Pnp;
using Windows.System.Profile;

namespace TelvoVan.Common.Core
{
    internal static class OsVersionHelper
    {
        // http://msdn.microsoft.com/en-us/library/windows/hardware/ff543667(v=vs.85).aspx
        private const string DeviceDriverVersionKey = "{A8B865DD-2E3D-4094-AD97-E593A70C75D6},3";

        /// <summary>
        /// Restricts the PnP search to devices whose container id is the root container.
        /// </summary>
        private const string RootQuery = "System.Devices.ContainerId:=\"{00000000-0000-0000-FFFF-FFFFFFFFFFFF}\"";
        private const string RootContainer = "{00000000-0000-0000-FFFF-FFFFFFFFFFFF}";

        private const string HalDeviceClass = "4d36e966-e325-11ce-bfc1-08002be10318";
        private const string DeviceClassKey = "{A45C254E-DF1C-4EFD-8020-67D146A850E0},10";

        public static string GetWindowsVersion()
        {
            // Derive the version number from Windows.System.Profile 
            var sv = AnalyticsInfo.VersionInfo.DeviceFamilyVersion;
            ulong v = ulong.Parse(sv);
            ulong v1 = (v & 0xFFFF000000000000L) >> 48;
            ulong v2 = (v & 0x0000FFFF00000000L) >> 32;
            ulong v3 = (v & 0x00000000FFFF0000L) >> 16;
            ulong v4 = (v & 0x000000000000FFFFL);
            return $"{v1}.{v2}.{v3}.{v4}";
        }

        private static async Task<PnpObject> GetHalDevice(params string[] properties)
        {
            try
            {
                // We need to include the DeviceClassKey as well. 
                // This is scenario specific, namely finding out the Device Class.
                var devices = await PnpObject.FindAllAsync(PnpObjectType.Device, properties.Concat(new[] { DeviceClassKey }), RootQuery);
                // DeviceClassKey was appended last, so each device's last property is its class;
                // the first device whose class equals HalDeviceClass is returned, and null if none
                // matches or the query throws.
                return devices.Where(d => d.Properties != null && d.Properties.Any())
                              .Select(rootDevice => new { rootDevice, lastProperty = rootDevice.Properties.Last() })
                              .Where(d => d.lastProperty.Value != null)
                              .Where(d => d.lastProperty.Value.ToString().Equals(HalDeviceClass))
                              .Select(d => d.rootDevice)
                              .FirstOrDefault();
            }
            catch (Exception)
            {
            }

            return null;
        }
    }
}
