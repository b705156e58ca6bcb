/*
 * Event arguments holding one flag, fixed at construction and exposed read-only through IsEnd.
 */
namespace DraleRel.adplay
{
    class StartEndEvent : System.EventArgs
    {
        private bool isEnd;
        public StartEndEvent(bool end) {
            isEnd = end;
        }

        public bool IsEnd
        {
            get
            {
                return isEnd;
            }
        }
    }
}
