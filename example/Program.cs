// The host's part: what Windows and the game do around the ad stack, one command a part.
using System;
using System.Linq;
using HillClimbRacing.BackgroundTasks;
using Windows.ApplicationModel.Background;
using Windows.Storage;
using Windows.UI.Notifications;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The first argument picks the command, and only tile reads the rest. The exit code is
            // 0 for tile, 2 for a missing or unknown command, and otherwise whatever the chosen
            // Run returns.
            switch (args.FirstOrDefault())
            {
                case "tile":
                    Tile(args.Skip(1).ToArray());
                    return 0;
                case "telvovan": return TelvoVanExample.Run();
                case "drale":
                    return DraleRelExample.Run();
                case "ads":
                    return Ads.Run();
                default:
                    Console.Error.WriteLine("usage: example tile [message…] | telvovan | drale | ads");
                    return 2;
            }
        }

        /// <summary>The game stores its tile messages; the system then runs the background task.</summary>
        private static void Tile(string[] messages)
        {
            // Messages are stored only when some are given; with none, whatever the container
            // already holds is left in place.
            if (messages.Length > 0)
            {
                var container = ApplicationData.Current.LocalSettings.CreateContainer("TileNotifications", ApplicationDataCreateDisposition.Always);
                container.Values["messages"] = messages;
            }
            // Runs the background task directly through its interface, with a SystemTaskInstance,
            // instead of waiting for the system to start it.
            IBackgroundTask task = new LiveTileUpdater();
            task.Run(new SystemTaskInstance());

            var tile = TileUpdateManager.CreateTileUpdaterForApplication().Notifications;
            // Prints each notification's XML, or "tile: cleared" when there are none.
            Console.WriteLine(tile.Count == 0 ? "tile: cleared" : string.Join(Environment.NewLine, tile.Select(n => "tile: " + n.Content.GetXml())));
        }
    }
}
