// Stand-in for the Microsoft.Owin.Security.OAuth package: the OAuth token endpoint (grant_type=password, answered by
// the provider) and bearer authentication of every other request, with the access tokens of TicketProtector.
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using Newtonsoft.Json;

namespace Microsoft.Owin.Security.OAuth
{
    public static class OAuthDefaults
    {
        public const string AuthenticationType = "Bearer";
    }

    public class OAuthAuthorizationServerOptions
    {
        public OAuthAuthorizationServerOptions()
        {
            AccessTokenExpireTimeSpan = TimeSpan.FromMinutes(20);
        }

        public PathString TokenEndpointPath { get; set; }
        public TimeSpan AccessTokenExpireTimeSpan { get; set; }
        /// <summary>Whether the token endpoint answers plain http requests too.</summary>
        public bool AllowInsecureHttp { get; set; }
        public OAuthAuthorizationServerProvider Provider { get; set; }
    }

    public class OAuthBearerAuthenticationOptions
    {
        public OAuthBearerAuthenticationOptions()
        {
            AuthenticationType = OAuthDefaults.AuthenticationType;
        }

        /// <summary>Only identities issued with this authentication type are accepted.</summary>
        public string AuthenticationType { get; set; }
    }

    /// <summary>Token endpoint callbacks; by default no client and no grant is validated.</summary>
    public class OAuthAuthorizationServerProvider
    {
        public virtual Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            return Task.FromResult(0);
        }

        public virtual Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            return Task.FromResult(0);
        }
    }

    public abstract class BaseValidatingContext
    {
        protected BaseValidatingContext(IOwinContext context)
        {
            OwinContext = context;
        }

        public IOwinContext OwinContext { get; private set; }
        public IOwinRequest Request { get { return OwinContext.Request; } }
        public bool IsValidated { get; private set; }
        public string Error { get; private set; }
        public string ErrorDescription { get; private set; }

        public virtual bool Validated()
        {
            IsValidated = true;
            return true;
        }

        public void SetError(string error, string errorDescription)
        {
            Error = error;
            ErrorDescription = errorDescription;
            IsValidated = false;
        }
    }

    public class OAuthValidateClientAuthenticationContext : BaseValidatingContext
    {
        public OAuthValidateClientAuthenticationContext(IOwinContext context) : base(context)
        {
        }
    }

    public class OAuthGrantResourceOwnerCredentialsContext : BaseValidatingContext
    {
        public OAuthGrantResourceOwnerCredentialsContext(IOwinContext context, string userName, string password)
            : base(context)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; private set; }
        public string Password { get; private set; }
        public AuthenticationTicket Ticket { get; private set; }

        public bool Validated(ClaimsIdentity identity)
        {
            return Validated(new AuthenticationTicket(identity, new AuthenticationProperties()));
        }

        public bool Validated(AuthenticationTicket ticket)
        {
            Ticket = ticket;
            return ticket != null && Validated();
        }
    }

    internal static class TokenEndpoint
    {
        public static async Task Invoke(OAuthAuthorizationServerOptions options, IOwinContext context, Func<Task> next)
        {
            IOwinRequest request = context.Request;
            if (request.Path != options.TokenEndpointPath || !String.Equals(request.Method, "POST", StringComparison.OrdinalIgnoreCase) ||
                (!options.AllowInsecureHttp && !request.IsSecure))
            {
                await next();
                return;
            }
            IFormCollection form = await request.ReadFormAsync();
            OAuthAuthorizationServerProvider provider = options.Provider ?? new OAuthAuthorizationServerProvider();

            var clientContext = new OAuthValidateClientAuthenticationContext(context);
            await provider.ValidateClientAuthentication(clientContext);
            if (!clientContext.IsValidated)
            {
                await WriteError(context, clientContext.Error ?? "invalid_client", clientContext.ErrorDescription);
                return;
            }

            string grantType = form.Get("grant_type");
            // Only the password grant is handled in this stub; the library's token endpoint also
            // serves authorization_code, refresh_token, client_credentials and custom grants,
            // which all get unsupported_grant_type here.
            if (grantType != "password")
            {
                await WriteError(context, "unsupported_grant_type", null);
                return;
            }
            var grantContext = new OAuthGrantResourceOwnerCredentialsContext(context, form.Get("username"), form.Get("password"));
            await provider.GrantResourceOwnerCredentials(grantContext);
            if (!grantContext.IsValidated)
            {
                await WriteError(context, grantContext.Error ?? "invalid_grant", grantContext.ErrorDescription);
                return;
            }

            AuthenticationTicket ticket = grantContext.Ticket;
            DateTimeOffset now = DateTimeOffset.UtcNow;
            ticket.Properties.IssuedUtc = now;
            ticket.Properties.ExpiresUtc = now.Add(options.AccessTokenExpireTimeSpan);
            var answer = new Dictionary<string, object>
            {
                { "access_token", TicketProtector.Protect(ticket) },
                { "token_type", "bearer" },
                { "expires_in", (long)options.AccessTokenExpireTimeSpan.TotalSeconds }
            };
            await WriteJson(context, 200, answer);
        }

        private static Task WriteError(IOwinContext context, string error, string description)
        {
            var answer = new Dictionary<string, object> { { "error", error } };
            if (description != null)
            {
                answer["error_description"] = description;
            }
            return WriteJson(context, 400, answer);
        }

        private static Task WriteJson(IOwinContext context, int status, Dictionary<string, object> answer)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json;charset=UTF-8";
            context.Response.Headers["Cache-Control"] = "no-cache";
            context.Response.Headers["Pragma"] = "no-cache";
            return context.Response.WriteAsync(JsonConvert.SerializeObject(answer));
        }
    }

    internal static class BearerAuthentication
    {
        public static Task Invoke(OAuthBearerAuthenticationOptions options, IOwinContext context, Func<Task> next)
        {
            string authorization = context.Request.Headers.Get("Authorization");
            if (authorization != null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                AuthenticationTicket ticket = TicketProtector.Unprotect(authorization.Substring("Bearer ".Length).Trim());
                // A ticket without an expiry is refused here, while the library's bearer
                // middleware only rejects tickets whose ExpiresUtc has passed.
                if (ticket != null && ticket.Identity.AuthenticationType == options.AuthenticationType &&
                    ticket.Properties.ExpiresUtc.HasValue && ticket.Properties.ExpiresUtc.Value > DateTimeOffset.UtcNow)
                {
                    // The principal is replaced in this stub; the library adds the identity to the
                    // request's existing user.
                    context.Request.User = new ClaimsPrincipal(ticket.Identity);
                }
            }
            return next();
        }
    }
}

namespace Owin
{
    public static class OAuthAuthorizationServerExtensions
    {
        public static IAppBuilder UseOAuthAuthorizationServer(this IAppBuilder app, OAuthAuthorizationServerOptions options)
        {
            Func<IOwinContext, Func<Task>, Task> middleware = (context, next) => TokenEndpoint.Invoke(options, context, next);
            return app.Use(middleware);
        }
    }

    public static class OAuthBearerAuthenticationExtensions
    {
        public static IAppBuilder UseOAuthBearerAuthentication(this IAppBuilder app, OAuthBearerAuthenticationOptions options)
        {
            Func<IOwinContext, Func<Task>, Task> middleware = (context, next) => BearerAuthentication.Invoke(options, context, next);
            return app.Use(middleware);
        }
    }
}
