/*
 * Stops the timer and unhooks processXboxInput from it; nulling the field makes repeat calls
 * return early.
 */
namespace DraleRel.adplay
{
    partial class XboxInput
    {
        public void Dispose()
        {
            if (xboxInputCheckTimer == null) return;
            xboxInputCheckTimer.Stop();
            xboxInputCheckTimer.Tick -= processXboxInput;
            xboxInputCheckTimer = null;
        }
    }
}
