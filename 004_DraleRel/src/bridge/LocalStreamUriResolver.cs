/*
 * Resolves URIs requested by a web view into input streams. A few fixed paths are served from
 * in-memory strings: an HTML wrapper around the third-party MRAID markup, the supplied script, and
 * a small mraid.js stub. Paths under /relativePath/ are read from the app's local data folder, and
 * any other path is looked up in the in-memory zip. The three constructor values are kept for the
 * resolver's lifetime, and each string is UTF-8 encoded into an in-memory stream before it is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Networking.BackgroundTransfer;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Web;
using Windows.Security.Cryptography.Core;

using DraleRel.utils;

namespace DraleRel.bridge
{
    class LocalStreamUriResolver : IUriToStreamResolver
    {
        InMemoryZipHelper zipStream;
        String thirdPartyMraidContent;
        String zentezaMRAIDMinJSContent;

        public LocalStreamUriResolver(InMemoryZipHelper zipStream, string thirdPartyMraidContent, String zentezaMRAIDMinJSContent)
        {
            this.zipStream = zipStream;
            this.thirdPartyMraidContent = thirdPartyMraidContent;
            this.zentezaMRAIDMinJSContent = zentezaMRAIDMinJSContent;

        }

        /// <summary>
        /// Only the URI's AbsolutePath is matched, so the host and the query string do not change
        /// which content is returned.
        /// </summary>
        public IAsyncOperation<IInputStream> UriToStreamAsync(Uri uri)
        {
            if (uri == null)
            {
                throw new Exception("URI cannot be null");
            }
            string path = uri.AbsolutePath;
            return GetContent(path).AsAsyncOperation();
        }

        /// <summary>
        /// Paths are compared exactly and case-sensitively, in this order. For example,
        /// "/relativePath/img/a.png" is loaded as "img/a.png" from local app data. Any exception
        /// from a loader, including a missing file, is replaced by a generic "Invalid path"
        /// exception, without the original exception attached.
        /// </summary>
        async private Task<IInputStream> GetContent(string path)
        {
            try
            {
                if (path == "/zentezaThirdPartyMraid.html")
                {
                    return await LoadThirdPartyMraidContent();
                }
                else if (path == "/zenteza.mraid.min.js")
                {
                    return await LoadMraidMinJS();
                }
                else if (path == "/mraid.js")
                {
                    return await LoadMRAIDJSContent();
                }
                else if (path.StartsWith("/relativePath/"))
                {
                    return await getLocalCachedFile(path.Substring("/relativePath/".Length));
                }
                return await zipStream.getFileAsync(path);
            }
            catch (Exception)
            {
                throw new Exception("Invalid path");
            }
        }

        async Task<IInputStream> getLocalCachedFile(String path)
        {
            // The remaining path is appended unchanged to the ms-appdata local root, so it may
            // include subfolders.
            var file = await StorageFile.GetFileFromApplicationUriAsync(new Uri("ms-appdata:///local/" + path));
            var fileStream = await file.OpenAsync(FileAccessMode.Read);
            return fileStream;
        }

        /// <summary>
        /// The string's bytes are copied into a new InMemoryRandomAccessStream on a thread-pool
        /// task. The input stream is taken at position 0 so the reader gets the whole content.
        /// </summary>
        async Task<IInputStream> convertToInputStream(String inputString)
        {
            var stream = new MemoryStream(Encoding.UTF8.GetBytes(inputString));
            InMemoryRandomAccessStream s = null;
            await Task.Run(() =>
            {
                s = new InMemoryRandomAccessStream();
                var outputStream = s.AsStreamForWrite();
                stream.CopyTo(outputStream);
                outputStream.Flush();
            });

            return s == null ? null : s.GetInputStreamAt(0);
        }

        async Task<IInputStream> LoadMRAIDJSContent()
        {
            // Creates window.zenteza only when it does not exist yet, so loading this stub never
            // overwrites an existing object.
            String s1 = "!function(n){'use strict';n.zenteza=n.zenteza||{}}(window); ;;;";
            return await convertToInputStream(s1);
        }

        async Task<IInputStream> LoadThirdPartyMraidContent()
        {
            // The third-party markup is inserted as-is into the adTemplate div. The page loads
            // zenteza.mraid.min.js by a relative URL, which resolves against this root-level page
            // to "/zenteza.mraid.min.js" and comes back through this resolver.
            String contentOfFile = "<!DOCTYPE html><html><head><meta charset='UTF-8'><meta name='viewport' content='width=device-width, " +
                "initial-scale=1, user-scalable=no'><title>Zenteza Third-Party MRAID Template</title><script src='zenteza.mraid.min.js'>" +
                "</script></head><body style='width:100%;margin:0;padding:0;text-align:center;'><div id='adTemplate'>" +
                thirdPartyMraidContent + "</div></body></html>\n";
            return await convertToInputStream(contentOfFile);
        }

        async Task<IInputStream> LoadMraidMinJS()
        {
            // Serves the script string passed to the constructor. A null value makes the UTF-8
            // encoding throw, which surfaces as "Invalid path".
            return await convertToInputStream(zentezaMRAIDMinJSContent);
        }
    }
}
