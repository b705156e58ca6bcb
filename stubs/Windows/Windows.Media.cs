// Stand-in for Windows.Media of the Windows Runtime: the parts name Windows.Media.Playback but play through the
// XAML MediaElement, so it holds only this enum.
namespace Windows.Media.Playback
{
    public enum MediaPlaybackState { None = 0, Opening = 1, Buffering = 2, Playing = 3, Paused = 4 }
}
