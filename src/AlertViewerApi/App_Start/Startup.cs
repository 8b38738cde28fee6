using AlertViewerApi.Authorization;
using AlertViewerApi.Models.DataContext;
using Microsoft.Owin;
using Microsoft.Owin.Security.OAuth;
using Owin;
using System;

[assembly: OwinStartup(typeof(AlertViewerApi.Startup))]

namespace AlertViewerApi
{
    /// <summary>
    /// Run by the OWIN host module (Web.config httpModules) before Web API: per-request AuthContext and managers,
    /// the token endpoint /api/v1/auth and bearer tokens on every other request.
    /// </summary>
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            app.CreatePerOwinContext(AuthContext.Create);
            app.CreatePerOwinContext<ApplicationUserManager>(ApplicationUserManager.Create);
            app.CreatePerOwinContext<ApplicationRoleManager>(ApplicationRoleManager.Create);

            OAuthAuthorizationServerOptions OAuthServerOptions = new OAuthAuthorizationServerOptions()
            {
                // The front end and the SAML callback post to the endpoint over plain http on this host.
                AllowInsecureHttp = true,
                TokenEndpointPath = new PathString("/api/v1/auth"),
                AccessTokenExpireTimeSpan = TimeSpan.FromDays(1),
                Provider = new CustomOAuthProvider()
            };
            app.UseOAuthAuthorizationServer(OAuthServerOptions);
            app.UseOAuthBearerAuthentication(new OAuthBearerAuthenticationOptions());
        }
    }
}
