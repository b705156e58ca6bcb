/*
 * Tests the LiveTileUpdater background task by running it on a SystemTaskInstance and reading the
 * notifications it leaves on the app's tile updater. Each string array stored in the
 * "TileNotifications" settings container should become one notification tagged with its key, and a
 * missing container should leave the tile empty.
 */
using System.Linq;
using HillClimbRacing.BackgroundTasks;
using Windows.ApplicationModel.Background;
using Windows.Data.Xml.Dom;
using Windows.Storage;
using Windows.UI.Notifications;
using Xunit;

namespace Tests
{
    public class LiveTileTests
    {
        /// <summary>
        /// Run must complete the deferral before it returns, so the notifications can be read right
        /// after.
        /// </summary>
        private static TileNotification[] RunTask()
        {
            var instance = new SystemTaskInstance();
            ((IBackgroundTask)new LiveTileUpdater()).Run(instance);
            Assert.True(instance.Deferral.IsCompleted);
            return TileUpdateManager.CreateTileUpdaterForApplication().Notifications.ToArray();
        }

        [Fact]
        public void EachStoredGroupBecomesOneTaggedNotificationOnAllThreeSizes()
        {
            var settings = ApplicationData.Current.LocalSettings;
            // Deleting the container first drops groups left by other tests.
            settings.DeleteContainer("TileNotifications");
            var container = settings.CreateContainer("TileNotifications", ApplicationDataCreateDisposition.Always);
            container.Values["records"] = new[] { "Beat your record", "New vehicle" };
            container.Values["events"] = new[] { "Weekend event" };

            var tile = RunTask();
            // A second run replaces notifications by tag, so the count stays at two.
            RunTask();

            Assert.Equal(new[] { "events", "records" }, tile.Select(n => n.Tag).OrderBy(t => t));
            Assert.Equal(2, TileUpdateManager.CreateTileUpdaterForApplication().Notifications.Count);
            var records = tile.Single(n => n.Tag == "records").Content;
            var texts = records.GetElementsByTagName("text").Select(t => t.InnerText).ToArray();
            // One title and then the same message for each of the three bindings: four texts in
            // all.
            Assert.Equal(4, texts.Length);
            Assert.Equal("Hill Climb", texts[0]);
            // Either string of the group may be picked.
            Assert.Contains(texts[1], new[] { "Beat your record", "New vehicle" });
            Assert.All(texts.Skip(2), t => Assert.Equal(texts[1], t));
            Assert.Equal(3, records.GetElementsByTagName("binding").Count);
            Assert.Equal(new[] { "ms-appx:///assets/Square150x150Logo.png", "ms-appx:///assets/Wide310x150Logo.png", "ms-appx:///assets/Square310x310Logo.png" },
                records.GetElementsByTagName("image").Select(i => ((XmlElement)i).GetAttribute("src")));
            Assert.Equal("Weekend event", tile.Single(n => n.Tag == "events").Content.GetElementsByTagName("text")[1].InnerText);
        }

        [Fact]
        public void WithoutTheContainerTheTileStaysCleared()
        {
            var settings = ApplicationData.Current.LocalSettings;
            var container = settings.CreateContainer("TileNotifications", ApplicationDataCreateDisposition.Always);
            container.Values["records"] = new[] { "Beat your record" };
            RunTask();
            settings.DeleteContainer("TileNotifications");

            // With the container gone, the run clears the notification the earlier run added.
            Assert.Empty(RunTask());
        }
    }
}
