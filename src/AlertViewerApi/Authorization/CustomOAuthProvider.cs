/*
 * Decides which user a password-grant token request signs in as and turns that user into the
 * token's identity. GrantResourceOwnerCredentials reads the posted form and the Authorization
 * header, then takes one of three paths in a fixed order: a SAML response, an FSSO token when no
 * user name was sent, or the user name and password. The SAML and FSSO paths verify their input
 * first, find or create the user through the per-request ApplicationUserManager, and pass the
 * external roles and org clients to ExternalRolesAdapter. Every path yields null on refusal, and
 * the caller turns null into one invalid_grant error.
 */
using AlertViewerApi.Models;
using AlertViewerApi.Utilities;
using GlobalLoggerNs;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin;
using Microsoft.Owin.Security.OAuth;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Configuration;
using System.Web.Hosting;
using System.Xml;

namespace AlertViewerApi.Authorization
{
    /// <summary>
    /// Token endpoint (/api/v1/auth), grant_type=password. The user is the one of a SAML response in the saml field
    /// (ExternalAuthController), else, without a user name, of an FSSO token in the Authorization header, else the one
    /// whose user name and password ApplicationUserManager accepts. The token carries the user's id, name and roles.
    /// </summary>
    public class CustomOAuthProvider : OAuthAuthorizationServerProvider
    {
        public override Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            // No client ids: every caller of the endpoint is the front end.
            context.Validated();
            // Nothing here is asynchronous, so an already completed task is returned.
            return Task.FromResult<object>(null);
        }

        public override async Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            // Startup registers this manager with CreatePerOwinContext, so the instance belongs to
            // the current request.
            var userManager = context.OwinContext.GetUserManager<ApplicationUserManager>();
            IFormCollection form = await context.Request.ReadFormAsync();
            // saml is not a field of the standard password grant, so it is read from the posted
            // form directly.
            string saml = form["saml"];
            string fssoToken = context.Request.Headers["Authorization"];

            User user;
            // SAML takes precedence over everything else. The header counts only when no user name
            // was posted, so a request with both a user name and an Authorization header goes to
            // the password check.
            if (!String.IsNullOrEmpty(saml))
            {
                user = samlUser(saml, userManager);
            }
            else if (String.IsNullOrEmpty(context.UserName) && !String.IsNullOrEmpty(fssoToken))
            {
                user = await fssoUser(fssoToken, userManager);
            }
            else
            {
                user = await userManager.FindAsync(context.UserName, context.Password);
            }

            // null covers a wrong password, an unknown user and every SAML or FSSO refusal, so all
            // of them return the same error text.
            if (user == null)
            {
                // On the FSSO path UserName is empty by the branch condition, so this line names
                // no one.
                GlobalLogger.log("Sign-in refused for: " + context.UserName, GlobalLogger.LOG_INFO, this);
                context.SetError("invalid_grant", "The user name or password is incorrect.");
                return;
            }

            // The identity is issued under OAuthDefaults.AuthenticationType, which the bearer
            // middleware registered in Startup accepts on later requests.
            ClaimsIdentity oAuthIdentity = await user.GenerateUserIdentityAsync(userManager, OAuthDefaults.AuthenticationType);
            context.Validated(oAuthIdentity);
        }

        /// <summary>
        /// The user named by a SAML response signed with the certificate of saml-certificate (base64), found or
        /// created; roles and org clients from the attributes named by saml-roles-attribute and
        /// saml-orgclients-attribute.
        /// </summary>
        private User samlUser(string samlResponse, ApplicationUserManager userManager)
        {
            // A missing setting makes FromBase64String throw here, outside the try, so that case
            // is not treated as a refusal.
            Saml.Response response = new Saml.Response(Convert.FromBase64String(WebConfigurationManager.AppSettings["saml-certificate"]));
            try
            {
                response.LoadXmlFromBase64(samlResponse);
                if (!response.IsValid())
                {
                    GlobalLogger.log("SAML response refused: signature or validity", GlobalLogger.LOG_INFO, this);
                    return null;
                }
            }
            catch (Exception e) when (e is FormatException || e is XmlException || e is CryptographicException)
            {
                GlobalLogger.log("SAML response refused: " + e.Message, GlobalLogger.LOG_INFO, this);
                return null;
            }

            // The NameID becomes the local user name, and an empty one refuses the sign-in.
            string userName = response.GetNameID();
            if (String.IsNullOrEmpty(userName))
            {
                return null;
            }
            User user = userManager.FindByName(userName);
            if (user == null)
            {
                // A first-time user is created with only a user name and then read back, so the
                // stored record is used below.
                if (!userManager.Create(new User { UserName = userName }).Succeeded)
                {
                    return null;
                }
                user = userManager.FindByName(userName);
            }

            // The attribute names fall back to "roles" and "orgclients" when the settings are
            // absent.
            string rolesAttribute = WebConfigurationManager.AppSettings["saml-roles-attribute"] ?? "roles";
            string orgClientsAttribute = WebConfigurationManager.AppSettings["saml-orgclients-attribute"] ?? "orgclients";
            // Roles and org clients are applied on every SAML sign-in, not only the first, and no
            // subtypes are passed.
            new ExternalRolesAdapter().setRolesAndOrgClient(user, response.GetAttributeValues(rolesAttribute),
                response.GetAttributeValues(orgClientsAttribute), null, true);
            return user;
        }

        /// <summary>
        /// The user of an FSSO token whose issuer is a tenant of fsso_tenants.json (base-path) and whose signature
        /// one of the keys at the tenant's fetchKeyUrl verifies; found or created with the token's name, e-mail and
        /// names, and given its roles, the org clients of its bank id and its subtypes.
        /// </summary>
        private async Task<User> fssoUser(string token, ApplicationUserManager userManager)
        {
            // The token is verified before any of its claims are read.
            if (!await fssoTokenIsValid(token))
            {
                return null;
            }
            string userName = FSSOTokenUtility.GetUserNameFromToken(token);
            if (String.IsNullOrEmpty(userName))
            {
                return null;
            }

            User user = userManager.FindByName(userName);
            bool isNew = user == null;
            if (isNew)
            {
                user = new User { UserName = userName };
            }
            // These fields are copied from the token on every sign-in, so changes made at the
            // issuer overwrite the local values.
            user.Email = FSSOTokenUtility.GetEmailFromToken(token);
            user.FirstName = FSSOTokenUtility.GetFirstnameFromToken(token);
            user.LastName = FSSOTokenUtility.GetLastnameFromToken(token);
            // A failed create or update refuses the sign-in.
            IdentityResult result = isNew ? userManager.Create(user) : userManager.Update(user);
            if (!result.Succeeded)
            {
                return null;
            }
            // The user is read again after the write so that the role step works on the stored
            // user.
            user = userManager.FindByName(userName);

            string bankId = FSSOTokenUtility.GetBankIdFromToken(token);
            // Without a bank id, no org clients are passed on.
            string[] orgClients = bankId != null ? FSSOTokenUtility.GetOrgClientFromBankId(bankId) : null;
            new ExternalRolesAdapter().setRolesAndOrgClient(user, FSSOTokenUtility.GetRolesFromToken(token), orgClients,
                FSSOTokenUtility.GetSubtypesFromToken(token));
            return user;
        }

        private async Task<bool> fssoTokenIsValid(string token)
        {
            // The issuer is read from the still unverified token only to choose a tenant;
            // ValidIssuer below then requires it to match.
            string issuer = FSSOTokenUtility.GetIssuerFromToken(token);
            // The tenant list is read from disk on every FSSO sign-in. For example, base-path
            // "cfg" gives "~/cfg/fsso_tenants.json".
            string tenantsFile = HostingEnvironment.MapPath("~/" + WebConfigurationManager.AppSettings["base-path"] + "/fsso_tenants.json");
            List<FSSOTenants> tenants = JsonConvert.DeserializeObject<List<FSSOTenants>>(File.ReadAllText(tenantsFile));
            // Issuer URLs must match exactly, because string == compares ordinally and
            // case-sensitively.
            FSSOTenants tenant = tenants.FirstOrDefault(t => t.TokenIssuerUrl == issuer);
            if (tenant == null)
            {
                GlobalLogger.log("FSSO token of unknown issuer: " + issuer, GlobalLogger.LOG_INFO, this);
                return false;
            }

            string keys;
            using (HttpClient client = new HttpClient())
            {
                // The key set is fetched on every validation. A failed fetch throws out of this
                // method instead of returning false.
                keys = await client.GetStringAsync(tenant.FetchKeyUrl);
            }
            // The issuer must be the tenant's, any audience is accepted, and one of the fetched
            // keys must verify the signature. Lifetime is checked by the handler's default
            // setting.
            TokenValidationParameters parameters = new TokenValidationParameters
            {
                ValidIssuer = tenant.TokenIssuerUrl,
                ValidateAudience = false,
                IssuerSigningKeys = new JsonWebKeySet(keys).GetSigningKeys()
            };
            try
            {
                SecurityToken validated;
                new JwtSecurityTokenHandler().ValidateToken(FSSOTokenUtility.StringToToken(token).RawData, parameters, out validated);
                return true;
            }
            catch (Exception e) when (e is SecurityTokenException || e is ArgumentException)
            {
                // Signature, issuer, lifetime and malformed-token failures all end here as a
                // refusal.
                GlobalLogger.log("FSSO token refused: " + e.Message, GlobalLogger.LOG_INFO, this);
                return false;
            }
        }
    }
}
