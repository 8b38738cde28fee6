/*
 * Handles a SAML form POST by exchanging its SAMLResponse for an access token and redirecting the
 * browser to a relay target with that token in the URL fragment. The exchange posts a
 * password-grant form carrying the assertion to this application's own /api/v1/auth endpoint,
 * whose address getAuthEndpointUrl resolves from settings or the incoming request. A relay target
 * is kept only if isKnownRelayTarget accepts it, otherwise the configured default relay state is
 * used.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Configuration;
using System.Web.Http;
using GlobalLoggerNs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oracle.ManagedDataAccess.Client;


namespace AlertViewerApi.Controllers
{
    public class ExternalAuthController : ApiController
    {

        private static String getAuthEndpointUrl(HttpRequest httpRequest)
        { 
            if (WebConfigurationManager.AppSettings["saml-local-addr-override"] != null)
            {
                return WebConfigurationManager.AppSettings["saml-local-addr-override"] + "/api/v1/auth";
            }
            else
            {
                string HostName = WebConfigurationManager.AppSettings["public-addr"];
                if (!String.IsNullOrEmpty(HostName))
                {
                    return HostName + "/api/v1/auth";
                }
                HostName = httpRequest.ServerVariables["HTTP_HOST"];
                string protocol = "http";
                // ToUpper lets "on" match in any letter case; any other value keeps plain http.
                if (httpRequest.ServerVariables["HTTPS"].ToUpper() == "ON")
                {
                    protocol = "https";
                }
                return protocol + "://" + HostName + "/api/v1/auth";
            }
        }

        private static bool isKnownRelayTarget(string relayState, HttpRequest httpRequest)
        {
            Uri target;
            if (!Uri.TryCreate(relayState, UriKind.Absolute, out target) ||
                (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps))
            {
                return false;
            }
            Uri known;
            string defaultRelayState = WebConfigurationManager.AppSettings["saml-default-relay-state"];
            if (defaultRelayState != null && Uri.TryCreate(defaultRelayState, UriKind.Absolute, out known) &&
                String.Equals(known.Authority, target.Authority, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            string hostName = WebConfigurationManager.AppSettings["public-addr"];
            if (String.IsNullOrEmpty(hostName))
            {
                hostName = httpRequest.ServerVariables["HTTP_HOST"];
            }
            else
            {
                // public-addr is parsed so only its authority is compared; a value that is not an
                // absolute URI makes this constructor throw.
                hostName = new Uri(hostName).Authority;
            }
            return !String.IsNullOrEmpty(hostName) &&
                String.Equals(hostName, target.Authority, StringComparison.OrdinalIgnoreCase);
        }

        [HttpPost]
        [Route("api/v1/extauth")]
        [AllowAnonymous]
        public async Task<IHttpActionResult> PostExtauth()
        {
            try
            {
       
                String requestBody = await Request.Content.ReadAsStringAsync();

                var formValues = HttpUtility.ParseQueryString(requestBody);

                string saml = formValues["SAMLResponse"];
                string RelayState = formValues["RelayState"];
                // A null relay state or one without "http" skips validation and falls straight
                // back to the default.
                if (RelayState == null || RelayState.IndexOf("http") == -1 ||
                    !isKnownRelayTarget(RelayState, HttpContext.Current.Request))
                { 
                    RelayState = WebConfigurationManager.AppSettings["saml-default-relay-state"];
                }

                HttpClient httpClient = new HttpClient();
                // The assertion travels in a "saml" field beside a password grant whose username
                // and password are empty.
                FormUrlEncodedContent bodyParams = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("password", ""),
                    new KeyValuePair<string, string>("username", ""),
                    new KeyValuePair<string, string>("grant_type", "password"),
                    new KeyValuePair<string, string>("saml", saml)
                });
                GlobalLogger.log("Login to " + getAuthEndpointUrl(HttpContext.Current.Request), GlobalLogger.CRITICAL, this);
                HttpResponseMessage response = await httpClient.PostAsync(new Uri(getAuthEndpointUrl(HttpContext.Current.Request)), bodyParams);
                // Any status other than 200 from the auth endpoint becomes a 503 to the caller
                // without a redirect.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    GlobalLogger.log("Failed login response " + response.Content, GlobalLogger.CRITICAL, this);
                    GlobalLogger.log("Status code " + response.StatusCode, GlobalLogger.CRITICAL, this);
                    return Content(HttpStatusCode.ServiceUnavailable,"Sorry but ExternalAuth failed");
                }
                String content = await response.Content.ReadAsStringAsync();
                JToken contents = JToken.Parse(content);
                // If the response has no access_token, ToString on null throws, and that exception
                // is not caught by the HttpRequestException handler.
                string jwt = contents.SelectToken("access_token").ToString();
                GlobalLogger.log("SAML making redirect to: " + RelayState, GlobalLogger.CRITICAL, this);
                // The token goes after "#/?token=" in the fragment, so the browser does not send
                // it to the server on the redirect; EscapeUriString percent-encodes characters not
                // allowed in a URI.
                return Redirect(RelayState + "#/?token=" + Uri.EscapeUriString(jwt));
            }
            catch (HttpRequestException e)
            {
                // Only HttpRequestException from the auth call is logged here before being
                // rethrown unchanged.
                GlobalLogger.log("SAML Fail " + e.InnerException.Message, GlobalLogger.CRITICAL, this);
                throw;
            }
        }

    }
}
