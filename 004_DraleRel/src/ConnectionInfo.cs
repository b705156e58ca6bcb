/*
 * Pairs a connection type with its detail; DeviceInfo builds these when reporting the connection.
 */
using System;

namespace DraleRel
{
    class ConnectionInfo
    {
        public string Type;

        public string Detail;

        public ConnectionInfo(string type, string detail)
        {
            Type = type;
            Detail = detail;
        }
    }
}
