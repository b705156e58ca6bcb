using System.Collections.Generic;
using System.Net;
using System.Text;
using TelvoVan.Banners.Models;

namespace TelvoVan.Common.Core
{
    //Helper class for building a querystring - basically two objects, string Name and string Value for each parameter we want to provide
    internal class QueryStringBuilder
    {
        private readonly List<QueryStringArgument> _arguments = new List<QueryStringArgument>();

        /// <summary>
        /// Names and values are URL-encoded and joined with "&amp;" without a leading "?"; an empty
        /// builder gives "".
        /// </summary>
        public override string ToString()
        {
            string separator = "";
            StringBuilder querystring = new StringBuilder();

            foreach (QueryStringArgument argument in _arguments)
            {
                querystring.Append(separator);
                querystring.Append($"{WebUtility.UrlEncode(argument.Name)}={WebUtility.UrlEncode(argument.Value)}");
                separator = "&";
            }

            return querystring.ToString();
        }

        /// <summary>
        /// Order is kept and duplicate names are all written.
        /// </summary>
        internal void AddArgument(string name, string value)
        {
            _arguments.Add(new QueryStringArgument {Name = name, Value = value});
        }
    }
}
