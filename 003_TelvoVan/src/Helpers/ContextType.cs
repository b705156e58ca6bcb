/*
 * Unknown is -1, so a zero default reads as Plain.
 */
namespace TelvoVan.Helpers
{
    internal enum ContextType
    {
        Unknown = -1,
        Plain = 0,
        AdMediator = 1,
        AdRotator = 2,
        GameEngine = 3,
        AdMediatorAndGameEngine = 4,
        AdRotatorAndGameEngine = 5
    }
}
