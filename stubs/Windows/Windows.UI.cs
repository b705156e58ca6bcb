// Stand-in for Windows.UI (Color, Colors), Windows.UI.Text, Windows.UI.Popups (a message dialog writes one line to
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

        public override string ToString() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";
    }

    public static partial class Colors
    {
        public static Color Transparent => Color.FromArgb(0, 255, 255, 255);
        public static Color Black => Color.FromArgb(255, 0, 0, 0);
        public static Color White => Color.FromArgb(255, 255, 255, 255);
        public static Color Red => Color.FromArgb(255, 255, 0, 0);
        public static Color Green => Color.FromArgb(255, 0, 128, 0);
        public static Color Blue => Color.FromArgb(255, 0, 0, 255);
        public static Color Gray => Color.FromArgb(255, 128, 128, 128);
        public static Color LightGray => Color.FromArgb(255, 211, 211, 211);
        public static Color DarkGray => Color.FromArgb(255, 169, 169, 169);
        public static Color Yellow => Color.FromArgb(255, 255, 255, 0);
        public static Color Orange => Color.FromArgb(255, 255, 165, 0);
    }
}

namespace Windows.UI.Text
{
    public partial struct FontWeight
    {
        public ushort Weight;
    }

    public static partial class FontWeights
    {
        public static FontWeight Normal => new FontWeight { Weight = 400 };
        public static FontWeight SemiBold => new FontWeight { Weight = 600 };
        public static FontWeight Bold => new FontWeight { Weight = 700 };
    }
}

namespace Windows.UI.Popups
{
    public delegate void UICommandInvokedHandler(IUICommand command);

    public partial interface IUICommand
    {
        string Label { get; set; }
        object Id { get; set; }
        UICommandInvokedHandler Invoked { get; set; }
    }

    public sealed partial class UICommand : IUICommand
    {
        public UICommand() { }
        public UICommand(string label) { Label = label; }
        public UICommand(string label, UICommandInvokedHandler action) { Label = label; Invoked = action; }
        public UICommand(string label, UICommandInvokedHandler action, object commandId) { Label = label; Invoked = action; Id = commandId; }
        public string Label { get; set; }
        public object Id { get; set; }
        public UICommandInvokedHandler Invoked { get; set; }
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
        public uint DefaultCommandIndex { get; set; }
        public uint CancelCommandIndex { get; set; }

        public IAsyncOperation<IUICommand> ShowAsync() => Show().AsAsyncOperation();

        private async Task<IUICommand> Show()
        {
            Console.WriteLine($"[message] {Title} | {Content} | {string.Join(" ", Commands.Select(c => "[" + c.Label + "]"))}");
            await Task.Yield();
            var answer = Commands.FirstOrDefault() ?? new UICommand("Close");
            answer.Invoked?.Invoke(answer);
            return answer;
        }
    }
}

namespace Windows.UI.ViewManagement
{
    public enum ApplicationViewOrientation { Landscape = 0, Portrait = 1 }
    public enum UIColorType { Background = 0, Foreground = 1, AccentDark3 = 2, AccentDark2 = 3, AccentDark1 = 4, Accent = 5, AccentLight1 = 6, AccentLight2 = 7, AccentLight3 = 8, Complement = 9 }
    public enum UserInteractionMode { Mouse = 0, Touch = 1 }

    /// <summary>The one view: it fills the 1280x720 window, so it is landscape.</summary>
    public sealed partial class ApplicationView
    {
        private static readonly ApplicationView view = new ApplicationView();

        public static ApplicationView GetForCurrentView() => view;

        public ApplicationViewOrientation Orientation
        {
            get
            {
                var b = Windows.UI.Xaml.Window.Current?.Bounds ?? new Rect(0, 0, 1280, 720);
                return b.Height > b.Width ? ApplicationViewOrientation.Portrait : ApplicationViewOrientation.Landscape;
            }
        }

        public bool SuppressSystemOverlays { get; set; }
        public bool IsFullScreenMode { get; private set; }
        public Rect VisibleBounds => Windows.UI.Xaml.Window.Current?.Bounds ?? new Rect(0, 0, 1280, 720);
        public string Title { get; set; } = "";
        public int Id => 1;

        public bool TryEnterFullScreenMode() => IsFullScreenMode = true;
        public void ExitFullScreenMode() => IsFullScreenMode = false;
    }

    /// <summary>The phone's status bar: this screen has none to show, so hiding and showing do nothing.</summary>
    public sealed partial class StatusBar
    {
        private static readonly StatusBar bar = new StatusBar();

        public static StatusBar GetForCurrentView() => bar;

        public IAsyncAction HideAsync() => Task.CompletedTask.AsAsyncAction();
        public IAsyncAction ShowAsync() => Task.CompletedTask.AsAsyncAction();
    }

    public sealed partial class UISettings
    {
        public UISettings() { }
        public Color GetColorValue(UIColorType desiredColor) =>
            desiredColor == UIColorType.Background ? Colors.Black : desiredColor == UIColorType.Foreground ? Colors.White : Color.FromArgb(255, 0, 120, 215);
        public bool AnimationsEnabled => true;
        public double TextScaleFactor => 1.0;
    }

    public sealed partial class UIViewSettings
    {
        private static readonly UIViewSettings settings = new UIViewSettings();
        public static UIViewSettings GetForCurrentView() => settings;
        public UserInteractionMode UserInteractionMode => UserInteractionMode.Mouse;
    }
}
