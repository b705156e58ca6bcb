// Stand-in for Windows.UI (Color, Colors), Windows.UI.Popups (a message dialog writes one line to
// standard output and answers with its first command) and Windows.UI.ViewManagement (one fixed 1280x720 landscape view).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.UI
{
    public partial struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { A = a, R = r, G = g, B = b };
    }

    public static partial class Colors
    {
        public static Color Transparent => Color.FromArgb(0, 255, 255, 255);
        public static Color Black => Color.FromArgb(255, 0, 0, 0);
        public static Color White => Color.FromArgb(255, 255, 255, 255);
    }
}

namespace Windows.UI.Popups
{
    public partial interface IUICommand
    {
        string Label { get; set; }
    }

    public sealed partial class UICommand : IUICommand
    {
        public UICommand(string label) { Label = label; }
        public string Label { get; set; }
    }

    /// <summary>A message box: ShowAsync writes one line to standard output and answers with its first command
    /// (a "Close" command when it has none).</summary>
    public sealed partial class MessageDialog
    {
        public MessageDialog(string content) : this(content, "") { }
        public MessageDialog(string content, string title) { Content = content; Title = title; }
        public string Content { get; set; }
        public string Title { get; set; }
        public IList<IUICommand> Commands { get; } = new List<IUICommand>();

        public IAsyncOperation<IUICommand> ShowAsync() => Show().AsAsyncOperation();

        private async Task<IUICommand> Show()
        {
            Console.WriteLine($"[message] {Title} | {Content} | {string.Join(" ", Commands.Select(c => "[" + c.Label + "]"))}");
            await Task.Yield();
            return Commands.FirstOrDefault() ?? new UICommand("Close");
        }
    }
}

namespace Windows.UI.ViewManagement
{
    public enum ApplicationViewOrientation { Landscape = 0, Portrait = 1 }

    /// <summary>The one view: it fills the 1280x720 window, so it is landscape.</summary>
    public sealed partial class ApplicationView
    {
        private static readonly ApplicationView view = new ApplicationView();

        public static ApplicationView GetForCurrentView() => view;

        public ApplicationViewOrientation Orientation
        {
            get
            {
                var size = Windows.UI.Xaml.Window.CurrentSize;
                return size.Height > size.Width ? ApplicationViewOrientation.Portrait : ApplicationViewOrientation.Landscape;
            }
        }

        public bool SuppressSystemOverlays { get; set; }
    }

    /// <summary>The phone's status bar: this screen has none to show, so hiding and showing do nothing.</summary>
    public sealed partial class StatusBar
    {
        private static readonly StatusBar bar = new StatusBar();

        public static StatusBar GetForCurrentView() => bar;

        public IAsyncAction HideAsync() => Task.CompletedTask.AsAsyncAction();
        public IAsyncAction ShowAsync() => Task.CompletedTask.AsAsyncAction();
    }
}
