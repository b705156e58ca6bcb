// Stand-in for Windows.UI.Notifications (live tiles) of the Windows Runtime: the tile is kept in memory and each
// change is written as one line to standard output.
using System;
using System.Collections.Generic;
using Windows.Data.Xml.Dom;

namespace Windows.UI.Notifications
{
    public enum TileTemplateType
    {
        TileSquare150x150PeekImageAndText02 = 8,
        TileWide310x150ImageAndText01 = 42,
        TileSquare310x310ImageAndTextOverlay01 = 73,
    }

    public static partial class TileUpdateManager
    {
        private static readonly TileUpdater applicationUpdater = new TileUpdater();

        public static TileUpdater CreateTileUpdaterForApplication() => applicationUpdater;

        public static XmlDocument GetTemplateContent(TileTemplateType type)
        {
            var parts = type switch
            {
                TileTemplateType.TileSquare150x150PeekImageAndText02 => "<image id=\"1\" src=\"\"/><text id=\"1\"></text><text id=\"2\"></text>",
                _ => "<image id=\"1\" src=\"\"/><text id=\"1\"></text>",
            };
            var document = new XmlDocument();
            document.LoadXml($"<tile><visual version=\"2\"><binding template=\"{type}\">{parts}</binding></visual></tile>");
            return document;
        }
    }

    public sealed partial class TileNotification
    {
        public TileNotification(XmlDocument content) { Content = content; }

        public XmlDocument Content { get; }

        public string Tag { get; set; }
    }

    public sealed partial class TileUpdater
    {
        private readonly List<TileNotification> notifications = new List<TileNotification>();
        private bool queueEnabled;

        internal TileUpdater() { }

        /// <summary>What the tile shows now: its kept notifications, the latest last.</summary>
        public IReadOnlyList<TileNotification> Notifications
        {
            get { lock (notifications) return notifications.ToArray(); }
        }

        public void Clear()
        {
            lock (notifications) notifications.Clear();
            Console.WriteLine("[tile] cleared");
        }

        public void EnableNotificationQueue(bool enable) => queueEnabled = enable;

        public void Update(TileNotification notification)
        {
            lock (notifications)
            {
                if (!queueEnabled)
                {
                    notifications.Clear();
                }
                else
                {
                    // A notification with the tag of a kept one replaces it; the queue holds at most five.
                    notifications.RemoveAll(n => notification.Tag != null && n.Tag == notification.Tag);
                    if (notifications.Count == 5) notifications.RemoveAt(0);
                }
                notifications.Add(notification);
            }
            Console.WriteLine($"[tile] update tag={notification.Tag}: {notification.Content.GetXml()}");
        }
    }
}
