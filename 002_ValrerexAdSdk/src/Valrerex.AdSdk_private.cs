namespace Valrerex.AdSdk
{
    public delegate void InterstitialEventHandler();

    /// <summary>
    /// Values rise with detail; Disabled is zero, so an unset LogLevel defaults to Disabled.
    /// </summary>
    public enum LogLevel
    {
        Disabled = 0,
        Error = 1,
        Info = 2,
        Debug = 3,
    }

    public delegate void NewsAvailableHandler(string popupId, int newItems);

    public sealed class Providers
    {
    }

    public delegate void SettingsReceivedHandler();

    public delegate void VideoEventHandler();
}
