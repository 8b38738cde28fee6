// Stand-in for the Microsoft.Owin.Security package: the authentication ticket (identity + properties) and its
// protection as the System.Web host does it: serialized, protected with the machine key, base64url text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Claims;
using System.Web.Security;

namespace Microsoft.Owin.Security
{
    /// <summary>
    /// Only IssuedUtc and ExpiresUtc are offered here; the library's class also has IsPersistent,
    /// RedirectUri and AllowRefresh over the same dictionary, and this stub has none of them.
    /// </summary>
    public class AuthenticationProperties
    {
        internal const string IssuedKey = ".issued";
        internal const string ExpiresKey = ".expires";

        public AuthenticationProperties() : this(null)
        {
        }

        public AuthenticationProperties(IDictionary<string, string> dictionary)
        {
            Dictionary = dictionary ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }

        public IDictionary<string, string> Dictionary { get; private set; }

        public DateTimeOffset? IssuedUtc
        {
            get { return GetDate(IssuedKey); }
            set { SetDate(IssuedKey, value); }
        }

        public DateTimeOffset? ExpiresUtc
        {
            get { return GetDate(ExpiresKey); }
            set { SetDate(ExpiresKey, value); }
        }

        private DateTimeOffset? GetDate(string key)
        {
            string text;
            DateTimeOffset value;
            if (Dictionary.TryGetValue(key, out text) &&
                DateTimeOffset.TryParseExact(text, "r", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value))
            {
                return value;
            }
            return null;
        }

        private void SetDate(string key, DateTimeOffset? value)
        {
            if (value.HasValue)
            {
                Dictionary[key] = value.Value.ToString("r", CultureInfo.InvariantCulture);
            }
            else
            {
                Dictionary.Remove(key);
            }
        }
    }

    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity;
            Properties = properties ?? new AuthenticationProperties();
        }

        public ClaimsIdentity Identity { get; private set; }
        public AuthenticationProperties Properties { get; private set; }
    }

    /// <summary>
    /// Access tokens: the ticket written to bytes, MachineKey.Protect (encrypted and signed with the machine key of
    /// Web.config, or the host's generated one), base64url. Unprotect gives null for anything tampered or foreign.
    /// </summary>
    internal static class TicketProtector
    {
        private const int FormatVersion = 1;
        private static readonly string[] Purposes = { "Microsoft.Owin.Security.OAuth", "Access_Token", "v1" };

        /// <summary>
        /// The library's ticket serializer gzip-compresses its output, writes a different format
        /// version, and also records each claim's original issuer and properties; this layout has
        /// none of these, so a token from the real host and one from this stub can't be read by the
        /// other.
        /// </summary>
        public static string Protect(AuthenticationTicket ticket)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(FormatVersion);
                ClaimsIdentity identity = ticket.Identity;
                writer.Write(identity.AuthenticationType ?? "");
                writer.Write(identity.NameClaimType);
                writer.Write(identity.RoleClaimType);
                var claims = new List<Claim>(identity.Claims);
                writer.Write(claims.Count);
                foreach (Claim claim in claims)
                {
                    writer.Write(claim.Type);
                    writer.Write(claim.Value);
                    writer.Write(claim.ValueType);
                    writer.Write(claim.Issuer);
                }
                writer.Write(ticket.Properties.Dictionary.Count);
                foreach (KeyValuePair<string, string> pair in ticket.Properties.Dictionary)
                {
                    writer.Write(pair.Key);
                    writer.Write(pair.Value ?? "");
                }
                writer.Flush();
                byte[] protectedBytes = MachineKey.Protect(stream.ToArray(), Purposes);
                return Convert.ToBase64String(protectedBytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }

        public static AuthenticationTicket Unprotect(string text)
        {
            try
            {
                string base64 = text.Replace('-', '+').Replace('_', '/');
                base64 += new string('=', (4 - base64.Length % 4) % 4);
                byte[] data = MachineKey.Unprotect(Convert.FromBase64String(base64), Purposes);
                if (data == null)
                {
                    return null;
                }
                using (var reader = new BinaryReader(new MemoryStream(data)))
                {
                    if (reader.ReadInt32() != FormatVersion)
                    {
                        return null;
                    }
                    string authenticationType = reader.ReadString();
                    string nameClaimType = reader.ReadString();
                    string roleClaimType = reader.ReadString();
                    int claimCount = reader.ReadInt32();
                    var claims = new List<Claim>(claimCount);
                    for (int i = 0; i < claimCount; i++)
                    {
                        string type = reader.ReadString();
                        string value = reader.ReadString();
                        string valueType = reader.ReadString();
                        string issuer = reader.ReadString();
                        claims.Add(new Claim(type, value, valueType, issuer));
                    }
                    var identity = new ClaimsIdentity(claims, authenticationType, nameClaimType, roleClaimType);
                    int propertyCount = reader.ReadInt32();
                    var properties = new Dictionary<string, string>(StringComparer.Ordinal);
                    for (int i = 0; i < propertyCount; i++)
                    {
                        string key = reader.ReadString();
                        properties[key] = reader.ReadString();
                    }
                    return new AuthenticationTicket(identity, new AuthenticationProperties(properties));
                }
            }
            catch (Exception)
            {
                // Not base64url, not protected with this machine key, or not a ticket (Mono's Unprotect throws
                // ArgumentException kinds on short or cut data, not only CryptographicException).
                return null;
            }
        }
    }
}
