using Windows.UI.Xaml;

namespace TelvoVan.Helpers
{
    /// <summary>
    /// One element of the breadth-first walk in ContextResolver.
    /// </summary>
    internal class GraphElem
    {
        public DependencyObject obj;
        public bool visited;
    }
}
