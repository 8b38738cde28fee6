// Stand-in for Microsoft.AspNet.WebApi.Owin's HttpRequestMessage.GetOwinContext(): the request's OWIN context
// of the web host (the HttpContext that System.Web hands to Web API).
using System.Web;
using Microsoft.Owin;

namespace System.Net.Http
{
    public static class OwinHttpRequestMessageExtensions
    {
        public static IOwinContext GetOwinContext(this HttpRequestMessage request)
        {
            object value;
            var httpContext = request.Properties.TryGetValue("MS_HttpContext", out value) ? value as HttpContextBase : null;
            if (httpContext != null)
            {
                return httpContext.GetOwinContext();
            }
            return HttpContext.Current.GetOwinContext();
        }
    }
}
