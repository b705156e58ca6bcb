using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace TelvoVan.Common.Core
{
    internal static class ImageLoader
    {
        /// <summary>
        /// Returns image bytes for provided URL
        /// </summary>
        /// <param name="imageUrl">Image URL as a string</param>
        /// <returns>Image bytes as a byte[] or null (if loading or reading fails)</returns>
        public async static Task<byte[]> LoadAdImageAsync(String imageUrl)
        {
            // A new client is created per call and disposed when the call ends.
            using HttpClient httpClient = new HttpClient();
            byte[] imageData;
            try
            {
                imageData = await httpClient.GetByteArrayAsync(imageUrl);
                // An empty body is reported the same as a failure, as null.
                if (imageData == null || imageData.Length == 0)
                {
                    imageData = null;
                }
            }
            catch
            {
                imageData = null;
            }
            return imageData;
        }
    }
}
