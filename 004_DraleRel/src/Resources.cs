/*
 * Supplies the ad player's images and script as base64 text. Each icon property returns the same
 * constant, while the script is read from the assembly's embedded resources on every access.
 */
using System;
using System.IO;

namespace DraleRel
{
    /// <summary>
    /// The player's resources as base64: the overlay icons (blank 1×1 placeholders) and the MRAID
    /// library zenteza.mraid.min.js, embedded from Resources/.
    /// </summary>
    internal static class Resources
    {
        private const string BlankPng = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGNgAAIAAAUAAXpeqz8AAAAASUVORK5CYII=";

        public static string vg_close => BlankPng;
        public static string CtaIcon => BlankPng;
        public static string vg_mute_off => BlankPng;
        public static string vg_mute_on => BlankPng;
        public static string vg_privacy => BlankPng;

        public static string vg_mraid_min_js
        {
            get
            {
                // GetManifestResourceStream returns null when no resource has this exact name, and
                // the CopyTo call below then throws NullReferenceException.
                using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("DraleRel.Resources.zenteza.mraid.min.js"))
                using (var bytes = new MemoryStream())
                {
                    stream.CopyTo(bytes);
                    // Each read loads and encodes the whole file again, and nothing is cached.
                    return Convert.ToBase64String(bytes.ToArray());
                }
            }
        }
    }
}
