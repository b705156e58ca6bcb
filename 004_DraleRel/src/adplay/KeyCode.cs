namespace DraleRel.adplay
{
    /// <summary>The codes XboxInput hands on in KeyInputEvent.</summary>
    static class KeyCode
    {
        public const int a = KeyInputEvent.ENTER;
        public const int b = KeyInputEvent.BACK;
        public const int n = KeyInputEvent.NEXT;
        public const int p = KeyInputEvent.PREVIOUS;
    }
}
