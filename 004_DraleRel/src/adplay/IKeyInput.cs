/*
 * Key source: start it, then receive presses through onKeyEvent.
 */
using System;
using Windows.Foundation;

namespace DraleRel.adplay
{
  interface IKeyInput : IDisposable
  {
    event EventHandler<KeyInputEvent> onKeyEvent;
    Boolean start();
  }
}
