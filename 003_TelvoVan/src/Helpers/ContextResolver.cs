/*
 * Classifies the surroundings of an ad control into a ContextType. Two upward walks from the
 * control's parent look for an ancestor Grid whose runtime class is named AdRotatorControl, or one
 * whose Name is AdMediatorLayoutRoot. A breadth-first walk down from the outermost ancestor Panel
 * looks for a SwapChainPanel among Panel children. ResolveContext runs all three checks and
 * combines the results, falling back to Plain if any check throws.
 */
using System.Collections.Generic;
using System.Linq;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace TelvoVan.Helpers
{
    class ContextResolver
    {
        /// <summary>
        /// Matches on the class name alone, so any Grid subclass with that name counts, whatever
        /// its namespace; the target itself is never tested, only its ancestors.
        /// </summary>
        private static bool ContainsAdRotator(DependencyObject targetElement)
        {
            DependencyObject current = VisualTreeHelper.GetParent(targetElement);
            while (current != null)
            {
                if ((current as Grid) != null)
                {
                    if (current.GetType().Name == "AdRotatorControl")
                    {
                        return true;
                    }
                }
                current = VisualTreeHelper.GetParent(current);
            }
            return false;
        }

        /// <summary>
        /// Matches by the Name property, so a Grid qualifies by its given name, not by its type.
        /// </summary>
        private static bool ContainsAdMediator(DependencyObject targetElement)
        {

            DependencyObject current = VisualTreeHelper.GetParent(targetElement);
            while (current != null)
            {
                if ((current as Grid) != null)
                {
                    if ((current as Grid).Name == "AdMediatorLayoutRoot")
                    {
                        return true;
                    }
                }
                current = VisualTreeHelper.GetParent(current);
            }
            return false;
        }

        /// <summary>
        /// The list acts as a queue: i advances while children are appended behind it. Only
        /// Panel.Children are followed, so content under a Border or ContentControl is not
        /// searched, and the first SwapChainPanel found ends the walk.
        /// </summary>
        private static bool ContainsGameEngine(DependencyObject targetElement)
        {
            // breadth-first search
            DependencyObject root = GetRootElement(targetElement);
            List<GraphElem> fifo = new List<GraphElem>();
            fifo.Add(new GraphElem { obj = root, visited = false });
            for (int i = 0; i < fifo.Count(); i++)
            {
                GraphElem elem = fifo[i];
                if (!elem.visited)
                {
                    if (elem.obj is Panel)
                    {
                        foreach (var child in (elem.obj as Panel).Children)
                        {
                            if (child is SwapChainPanel)
                            {
                                return true;
                            }
                            else
                            {
                                fifo.Add(new GraphElem { obj = child, visited = false });
                            }
                        }
                    }
                    elem.visited = true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the outermost Panel ancestor. If no ancestor is a Panel, the target is returned
        /// when it is a Panel and null otherwise; a null root makes ContainsGameEngine return
        /// false.
        /// </summary>
        private static Panel GetRootElement(DependencyObject target)
        {
            DependencyObject root = target;
            DependencyObject parent = VisualTreeHelper.GetParent(target);
            while (parent != null)
            {
                if ((parent as Panel) != null)
                {
                    root = parent;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }
            return root as Panel;
        }

        /// <summary>
        /// With a game engine, AdMediator outranks AdRotator; without one, AdRotator outranks
        /// AdMediator. E.g. engine, mediator and rotator together give AdMediatorAndGameEngine,
        /// while mediator plus rotator alone give AdRotator.
        /// </summary>
        public static ContextType ResolveContext(UIElement targetElement)
        {
            bool isGameEngine, isAdMediator, isAdRotator;
            try
            {
                isGameEngine = ContainsGameEngine(targetElement);
                isAdMediator = ContainsAdMediator(targetElement);
                isAdRotator = ContainsAdRotator(targetElement);
            }
            catch
            {
                // One exception discards all three results, including checks that already
                // succeeded.
                return ContextType.Plain;
            }
            if (isGameEngine)
            {
                if (isAdMediator)
                {
                    return ContextType.AdMediatorAndGameEngine;
                }
                else
                {
                    if (isAdRotator)
                    {
                        return ContextType.AdRotatorAndGameEngine;
                    }
                    else
                    {
                        return ContextType.GameEngine;
                    }
                }
            }
            else
            {
                if (isAdRotator)
                {
                    return ContextType.AdRotator;
                }
                else
                {
                    if (isAdMediator)
                    {
                        return ContextType.AdMediator;
                    }
                    else
                    {
                        return ContextType.Plain;
                    }
                }
            }
        }
    }
}
