/*
 * Decodes raw image bytes into a BitmapImage by copying them into an in-memory stream.
 */
using System;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using Windows.UI.Xaml.Media.Imaging;

namespace TelvoVan.Helpers
{
    static class BitmapImageHelper
    {
        public static async Task<BitmapImage> CreateBitmapImage(byte[] data)
        {
            BitmapImage bitmapImage = new BitmapImage();
            var stream = new InMemoryRandomAccessStream();
            using (var writer = new DataWriter(stream))
            {
                writer.WriteBytes(data);
                await writer.StoreAsync();
                // Writing leaves the stream position at the end; rewinding lets SetSource read the
                // image from its first byte.
                stream.Seek(0);
                bitmapImage.SetSource(stream);
                return bitmapImage;
            }
        }
    }
}
