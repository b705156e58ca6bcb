/*
 * Carries one integer key code as an input event; the constants 1 to 4 name the recognised keys.
 */
namespace DraleRel.adplay
{
    class KeyInputEvent
    {
        public const int ENTER = 1;
        public const int BACK = 2;
        public const int NEXT = 3;
        public const int PREVIOUS = 4;

        public int Key;

        /// <summary>
        /// Accepts any int without checking, so codes outside the named constants are kept as
        /// given.
        /// </summary>
        public KeyInputEvent(int key)
        {
            this.Key = key;
        }
    }
}
