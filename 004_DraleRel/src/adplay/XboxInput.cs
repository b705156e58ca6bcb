/*
 * Polls the first connected Xbox gamepad and turns its input into key events: start runs a 50 ms
 * DispatcherTimer whose ticks raise onKeyEvent with a, b, p or n. Press flags in an XboxInputState
 * let a held button fire only once, while the left stick repeats on a cool-down counter; each tick
 * raises at most one key.
 */
using System;
using System.Linq;
using Windows.Gaming.Input;
using Windows.System;
using Windows.UI.Xaml;

namespace DraleRel.adplay
{
  partial class XboxInput : IKeyInput
  {
    public event EventHandler<KeyInputEvent> onKeyEvent;

    private DispatcherTimer xboxInputCheckTimer;

    private XboxInputState state = new XboxInputState();

    private IDiagnosticLog Log;

    public XboxInput(string ns)
    {
      Log = InstanceManager.Environment[ns].GetLogger<XboxInput>();
    }
    bool IKeyInput.start()
    {
      xboxInputCheckTimer = new DispatcherTimer();
      xboxInputCheckTimer.Interval = TimeSpan.FromMilliseconds(50);
      xboxInputCheckTimer.Tick += processXboxInput;
      xboxInputCheckTimer.Start();
      return true;
    }


    private void processXboxInput(object sender, object e)
    {
      if (hasXboxInput())
      {
        GamepadReading ctrl = Gamepad.Gamepads.First().GetCurrentReading();
        // Cool-downs drop by one per tick and never go below zero; once a stick key sets one to 4,
        // that direction can fire again on the fourth later tick, about 200 ms at 50 ms per tick.
        state.stickNextCounter = Math.Max(0, state.stickNextCounter - 1);
        state.stickPrevCounter = Math.Max(0, state.stickPrevCounter - 1);

        // A flag stays set while its button is held and is cleared on release, so each press
        // fires its key once.
        state.IsAPressed &= ctrl.Buttons.HasFlag(GamepadButtons.A);
        state.IsBPressed &= ctrl.Buttons.HasFlag(GamepadButtons.B);
        state.isDPrev &= ctrl.Buttons.HasFlag(GamepadButtons.DPadUp) || ctrl.Buttons.HasFlag(GamepadButtons.DPadLeft);
        state.isDNext &= ctrl.Buttons.HasFlag(GamepadButtons.DPadRight) || ctrl.Buttons.HasFlag(GamepadButtons.DPadDown);

        // The else-if chain gives A priority: while A is held, B, the D-pad and the stick are
        // ignored, and a B held meanwhile fires once A is released, because its flag was never
        // set.
        if (ctrl.Buttons.HasFlag(GamepadButtons.A))
        {
          if (!state.IsAPressed)
          {
            state.IsAPressed = true;
            Log.Trace("Got A key from xbox ctrl");
            onKeyEvent(this, new KeyInputEvent(KeyCode.a));
          }
        }
        else if (ctrl.Buttons.HasFlag(GamepadButtons.B))
        {
          if (!state.IsBPressed)
          {
            state.IsBPressed = true;
            Log.Trace("Got B key from xbox ctrl");
            onKeyEvent(this, new KeyInputEvent(KeyCode.b));
          }
        }
        else if (ctrl.Buttons.HasFlag(GamepadButtons.DPadUp) || ctrl.Buttons.HasFlag(GamepadButtons.DPadLeft))
        {
          // Up and left both map to the p (previous) key, sharing one press flag.
          if (!state.isDPrev)
          {
            state.isDPrev = true;
            Log.Trace("Got P key from xbox ctrl");
            onKeyEvent(this, new KeyInputEvent(KeyCode.p));
          }
        }
        else if (ctrl.Buttons.HasFlag(GamepadButtons.DPadRight) || ctrl.Buttons.HasFlag(GamepadButtons.DPadDown))
        {
          // Right and down both map to the n (next) key, sharing one press flag.
          if (!state.isDNext)
          {
            state.isDNext = true;
            Log.Trace("Got N key from xbox ctrl");
            onKeyEvent(this, new KeyInputEvent(KeyCode.n));
          }
        }
        else if (Math.Abs(ctrl.LeftThumbstickX) + Math.Abs(ctrl.LeftThumbstickY) > .70)
        {
          // Deflection counts as |X| + |Y| above 0.70, so X 0.5 with Y 0.3 (sum 0.8) qualifies; a
          // positive X + Y gives n, while zero or negative gives p, so X -0.6 with Y 0.2 gives p.
          if (ctrl.LeftThumbstickX + ctrl.LeftThumbstickY > 0)
          {
            if (state.stickNextCounter <= 0)
            {
              state.stickNextCounter = 4;
              Log.Trace("Got N key from xbox stick ctrl");
              onKeyEvent(this, new KeyInputEvent(KeyCode.n));
            }
          }
          else
          {
            if (state.stickPrevCounter <= 0)
            {
              state.stickPrevCounter = 4;
              Log.Trace("Got P key from xbox stick ctrl");
              onKeyEvent(this, new KeyInputEvent(KeyCode.p));
            }
          }
        }
      }
    }

    private bool hasXboxInput()
    {
      // Any connected gamepad counts, but processXboxInput reads only the first one in
      // Gamepad.Gamepads.
      return Gamepad.Gamepads.Count > 0;
    }
  }
  /// <summary>
  /// Mutable per-instance polling state: press flags that block repeats until release, and stick
  /// cool-down counters measured in ticks.
  /// </summary>
  class XboxInputState
  {
    public bool IsAPressed = false;
    public bool IsBPressed = false;
    public bool isDPrev = false;
    public bool isDNext = false;
    public int stickPrevCounter = 0;
    public int stickNextCounter = 0;
    public XboxInputState()
    {
    }
  }
}
