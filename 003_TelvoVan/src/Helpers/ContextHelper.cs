namespace TelvoVan.Helpers
{
    internal static class ContextHelper
    {
        /// <summary>
        /// The "ctx" value of a request: the context's name, as "viewmode" carries the orientation's.
        /// </summary>
        public static string ContextToString(ContextType contextType)
        {
            return contextType.ToString();
        }
    }
}
