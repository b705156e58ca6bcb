/*
 * Event arguments for a request's outcome: a result kind, a numeric status, data or a file flag,
 * plus Id, Group, Cid and Cid2.
 */
using System;

namespace DraleRel
{
    class NetworkResult : EventArgs
    {
        public String Id { get; set; }
        public NetworkResultStatus Result { get; set; }
        public int Status { get; set; }
        public String Data { get; set; }
        public String Group { get; set; }
        public String Cid { get; set; }
        public String Cid2 { get; set; }
        public bool IsFile { get; set; }
    }
}
