using System;
using System.Linq;
using Windows.ApplicationModel.Background;
using Windows.Data.Xml.Dom;
using Windows.Storage;
using Windows.UI.Notifications;

namespace HillClimbRacing.BackgroundTasks
{
    public sealed class LiveTileUpdater : IBackgroundTask
    {
        // The Run method is the entry point of a background task.
        public void Run(IBackgroundTaskInstance taskInstance)
        {
            // Get a deferral, to prevent the task from closing prematurely 
            // while asynchronous code is still running.
            var deferral = taskInstance.GetDeferral();

            // Associate a cancellation handler with the background task.
            taskInstance.Canceled += Cancel;

            // Update runs synchronously, so the deferral only covers this call.
            Update();

            // Inform the system that the task is finished.
            deferral.Complete();
        }

        public static void Update()
        {
            // Clear all old tiles
            var tileUpdater = TileUpdateManager.CreateTileUpdaterForApplication();
            tileUpdater.Clear();
            // With queueing enabled, each group of messages shows as its own rotating tile
            // notification instead of each update replacing the last.
            tileUpdater.EnableNotificationQueue(true);

            // Load messages from the app settings and pick a random message out of the list
            var notificationContainer = ApplicationData.Current.LocalSettings.CreateContainer("TileNotifications", ApplicationDataCreateDisposition.Existing);
            // With the Existing disposition the container is null when it was never created, so
            // nothing is shown and the cleared tile stays on the default.
            if (notificationContainer != null && notificationContainer.Values.Any())
            {
                var rand = new Random();

                foreach (var item in notificationContainer.Values)
                {
                    // Each setting in the container must be a non-empty string array; another type
                    // makes this cast throw, and an empty array makes the next line throw.
                    var values = (string[])item.Value;
                    var xml = CreateContent(values[rand.Next(values.Length)]);
                    var notification = new TileNotification(xml);
                    // Using the setting key as the tag makes a later update with the same key
                    // replace that group's tile instead of adding one more.
                    notification.Tag = item.Key;
                    tileUpdater.Update(notification);
                }
            }
        }

        private static XmlDocument CreateContent(string message)
        {
            // Load the 3 templates that we're going to use for small, medium and large tile
            var smallTileXml = TileUpdateManager.GetTemplateContent(TileTemplateType.TileSquare150x150PeekImageAndText02);
            var mediumTileXml = TileUpdateManager.GetTemplateContent(TileTemplateType.TileWide310x150ImageAndText01);
            var largeTileXml = TileUpdateManager.GetTemplateContent(TileTemplateType.TileSquare310x310ImageAndTextOverlay01);

            // Copy the binding element from both medium and large to the smallTile document
            var mediumTileBinding = mediumTileXml.GetElementsByTagName("binding").Item(0);
            // A node from another document must be imported before it can be appended here; the
            // deep copy keeps its text and image children.
            mediumTileBinding = smallTileXml.ImportNode(mediumTileBinding, true);

            // Import the binding element of the large tile into the small document
            var largeTileBinding = largeTileXml.GetElementsByTagName("binding").Item(0);
            largeTileBinding = smallTileXml.ImportNode(largeTileBinding, true);

            // Add all the tile bindings to the visual element of the document
            var tileVisual = (XmlElement)smallTileXml.GetElementsByTagName("visual").Item(0);
            // Setting branding to none hides the app name on every size.
            tileVisual.SetAttribute("branding", "none");
            tileVisual.AppendChild(mediumTileBinding);
            tileVisual.AppendChild(largeTileBinding);

            // Set the content of all texts
            var textElements = smallTileXml.GetElementsByTagName("text");
            textElements[0].InnerText = "Hill Climb";
            textElements[1].InnerText = message;
            textElements[2].InnerText = message;
            // TileSquare150x150PeekImageAndText02 has two text fields and the other two templates
            // one each, so after the imports the document order is small title, small body, wide
            // text, large text; all four indexes must exist.
            textElements[3].InnerText = message;

            // Set the source of the identical images
            var imageElements = smallTileXml.GetElementsByTagName("image");
            (imageElements[0] as XmlElement).SetAttribute("src", "ms-appx:///assets/Square150x150Logo.png");
            (imageElements[1] as XmlElement).SetAttribute("src", "ms-appx:///assets/Wide310x150Logo.png");
            (imageElements[2] as XmlElement).SetAttribute("src", "ms-appx:///assets/Square310x310Logo.png");

            // Return the xml document
            return smallTileXml;
        }

        private void Cancel(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason)
        { 
        }
    }
}
