/*
 * Hashes a string with the WinRT cryptography APIs: the text becomes a UTF-8 buffer, which is
 * hashed, and the digest is then hex-encoded.
 */
using System;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage.Streams;

namespace TelvoVan.Common.Core
{
    internal static class HashGenerator
    {
        /// <summary>
        /// Returns the SHA-1 of the UTF-8 bytes as lowercase hex, 40 characters long.
        /// </summary>
        public static String Generate(String value)
        {
            IBuffer buffer = CryptographicBuffer.ConvertStringToBinary(value,
                BinaryStringEncoding.Utf8);
            // A new provider is opened on each call, so nothing is kept between calls.
            HashAlgorithmProvider hashAlgorithmProvider = HashAlgorithmProvider.OpenAlgorithm("SHA1");
            IBuffer buffHash = hashAlgorithmProvider.HashData(buffer);
            return CryptographicBuffer.EncodeToHexString(buffHash);
        }
    }
}
