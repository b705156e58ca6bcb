/*
 * Holds one query string name and value, stored unencoded until the builder encodes them.
 */
namespace TelvoVan.Banners.Models
{
    internal class QueryStringArgument
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
