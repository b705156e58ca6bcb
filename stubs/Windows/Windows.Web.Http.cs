// Stand-in for Windows.Web.Http of the Windows Runtime: the parts name the namespace but call their HTTP through
// System.Net.Http, so it holds only this enum.
namespace Windows.Web.Http
{
    public enum HttpResponseMessageSource { None = 0, Cache = 1, Network = 2 }
}
