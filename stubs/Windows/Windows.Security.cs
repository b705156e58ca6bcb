// Stand-in for Windows.Security (cryptographic buffers and hashes, device information) of the Windows Runtime:
// hashing by System.Security.Cryptography, buffers as byte arrays, the device as this machine.
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using Windows.Storage.Streams;

namespace Windows.Security.Cryptography
{
    public enum BinaryStringEncoding { Utf8 = 0, Utf16LE = 1, Utf16BE = 2 }

    public static partial class CryptographicBuffer
    {
        public static IBuffer ConvertStringToBinary(string value, BinaryStringEncoding encoding) => (encoding switch
        {
            BinaryStringEncoding.Utf16LE => Encoding.Unicode,
            BinaryStringEncoding.Utf16BE => Encoding.BigEndianUnicode,
            _ => Encoding.UTF8,
        }).GetBytes(value ?? "").AsBuffer();

        /// <summary>Lowercase hexadecimal.</summary>
        public static string EncodeToHexString(IBuffer buffer) => Convert.ToHexStringLower(buffer.ToArray());
    }
}

namespace Windows.Security.Cryptography.Core
{
    public static partial class HashAlgorithmNames
    {
        public static string Md5 => "MD5";
    }

    public sealed partial class HashAlgorithmProvider
    {
        private readonly Func<byte[], byte[]> hash;

        private HashAlgorithmProvider(Func<byte[], byte[]> hash) { this.hash = hash; }

        public static HashAlgorithmProvider OpenAlgorithm(string algorithm) => algorithm?.ToUpperInvariant() switch
        {
            "MD5" => new HashAlgorithmProvider(MD5.HashData),
            "SHA1" => new HashAlgorithmProvider(SHA1.HashData),
            "SHA256" => new HashAlgorithmProvider(SHA256.HashData),
            "SHA384" => new HashAlgorithmProvider(SHA384.HashData),
            "SHA512" => new HashAlgorithmProvider(SHA512.HashData),
            _ => throw new ArgumentException($"The hash algorithm is not supported: {algorithm}", nameof(algorithm)),
        };

        /// <summary>
        /// Only one-shot hashing is offered here; the library's provider also has HashLength and
        /// CreateHash for hashing in steps.
        /// </summary>
        public IBuffer HashData(IBuffer data) => hash(data.ToArray()).AsBuffer();
    }
}

namespace Windows.Security.ExchangeActiveSyncProvisioning
{
    /// <summary>This machine: its name and id, and what its firmware tables (DMI) say of it where they can be read.</summary>
    public sealed partial class EasClientDeviceInformation
    {
        public EasClientDeviceInformation()
        {
            var machineId = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
            Id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(machineId)));
        }

        public Guid Id { get; }

        public string OperatingSystem => "WINDOWS";

        public string SystemManufacturer => Dmi("sys_vendor");

        public string SystemProductName => Dmi("product_name");

        public string SystemSku => Dmi("product_sku");

        public string SystemFirmwareVersion => Dmi("bios_version");

        public string SystemHardwareVersion => Dmi("product_version");

        private static string Dmi(string name)
        {
            var path = "/sys/class/dmi/id/" + name;
            try
            {
                return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
            }
            catch (UnauthorizedAccessException)
            {
                return "";
            }
        }
    }
}
