/*
 * Reads claims from a JWT supplied either raw or as a "Bearer" value, and maps a bank id to org
 * client names through a database lookup. Most getters parse the token, decode its payload segment
 * into a JObject and pick a value using a selector taken from an app setting or a built-in
 * default. On any failure they log at CRITICAL level and return null, or an empty string in the
 * case of the payload. GetOrgClientFromBankId is the only member that touches the database, and it
 * rethrows its errors.
 */
namespace AlertViewerApi.Utilities
{
    using AlertViewerApi.Models;
    using AlertViewerApi.Models.DataContext;
    using GlobalLoggerNs;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Data.Odbc;
    using System.Data.SqlClient;
    using System.IdentityModel.Tokens.Jwt;
    using System.IO.Compression;
    using System.Linq;
    using System.Net.Http;
    using System.Text;
    using System.Web;
    using System.Web.Configuration;

    public class FSSOTokenUtility
    {
        internal static JwtSecurityToken StringToToken(string token)
        {
            // The prefix test is case-sensitive and needs the single space; the 7 removed
            // characters are exactly "Bearer ".
            if (token.Trim().StartsWith("Bearer "))
            {
                token = token.Trim().Substring(7).Trim();
            }
            else
            {
                token = token.Trim();
            }
            JwtSecurityTokenHandler handler = new JwtSecurityTokenHandler();
            // ReadJwtToken only parses the compact form, checking neither signature nor expiry,
            // and it throws on malformed text, which the getters below catch.
            return handler.ReadJwtToken(token);
        }

        private static string FromBase64Url(string base64Url)
        {
            // Restores the padding that base64url leaves off: length 10 gives 10 % 4 = 2, so "=="
            // is appended to reach 12; length 11 gets one "=". Then - and _ map back to + and /.
            string padded = base64Url.Length % 4 == 0
                ? base64Url : base64Url + "====".Substring(base64Url.Length % 4);
            string base64 = padded.Replace("_", "/")
                                    .Replace("-", "+");
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }
        private static JObject TokenToJSON(JwtSecurityToken tokenInfo)
        {
            // The raw payload segment is decoded and parsed directly, so nested claims stay
            // reachable through dotted SelectToken paths such as fcs.userbank.
            return JObject.Parse(FromBase64Url(tokenInfo.EncodedPayload));
        }

        public static string GetBankIdFromToken(string token)
        {
            string result = null;
            string field_selector = (WebConfigurationManager.AppSettings["jwt-bankid"] != null) ? WebConfigurationManager.AppSettings["jwt-bankid"] : "fcs.userbank";
            try
            {
                JObject jwtToken = TokenToJSON(StringToToken(token));
                result = (jwtToken.SelectToken(field_selector) != null) ? jwtToken.SelectToken(field_selector).ToString() : null;
                // remove possible leading 0s
                if (result != null)
                {
                    // Strips leading zeros but keeps at least one character: 000123 becomes 123,
                    // and 000 becomes 0.
                    for (; (result[0] == '0') && (result.Length > 1); result = result.Substring(1))
                        ;
                }
            }
            catch (Exception e)
            {
                GlobalLogger.log("Failed to retrieve BankIds from JWT token", GlobalLogger.CRITICAL);
                GlobalLogger.log(e.Message, GlobalLogger.CRITICAL);
            }
            return result;
        }

        public static string[] GetOrgClientFromBankId(string bankId)
        {
            // escape normal orgclient id 
            bool escape_output = false;
            // Any character outside 0-9 makes the value count as an org client id already, e.g.
            // 12a is returned as {12a} without a query; an all-digit value such as 0123 goes to
            // the database.
            for (int i = 0; i < bankId.Length; i++)
            {
                if (bankId[i] < '0' || bankId[i] > '9')
                {
                    escape_output = true;
                }
            }
            if (escape_output == true)
            {
                return new string[] { bankId };
            }

            DbConnection conn = null;
            try
            {
                // Only all-digit values, or an empty string that the loop had nothing to reject,
                // reach this point, where the value is placed inside the quoted literal; the query
                // runs on the DbFetch connection.
                string m_Select = @"
                        use plib_namecheck

                        select ClientName from OrgClients where F_BANK_ID = '" + bankId + "'";
                conn = ConnectionOpener.openConnectionSync("DbFetch");
                bool is_odbc = conn.GetType() == new OdbcConnection().GetType();
                DbCommand command;
                DbDataReader rdr = null;
                // Non-ODBC connections are cast to SqlConnection, so DbFetch must use the Odbc or
                // SqlClient provider.
                if (is_odbc) { command = new OdbcCommand(m_Select, (OdbcConnection)conn); }
                else { command = new SqlCommand(m_Select, (SqlConnection)conn); }
                rdr = command.ExecuteReader();
                DataTable dt = new DataTable();
                dt.Load(rdr);
                if (dt.Rows.Count > 0)
                {
                    List<string> listResult = new List<string>();
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // Takes the first column of each row in the order returned; no rows gives
                        // an empty array rather than null.
                        listResult.Add(dt.Rows[i][0].ToString());
                    }
                    return listResult.ToArray();
                }
                else
                {
                    return new string[0];
                }
            }
            catch (Exception e)
            {
                GlobalLogger.log("Failed to translate BankIds to orgClients: " + bankId, GlobalLogger.CRITICAL);
                GlobalLogger.log(e.Message, GlobalLogger.CRITICAL);
                throw e;
            }
            finally
            {
                // Closes the connection whether the lookup returned or threw.
                if (conn != null) { conn.Close(); }
            }
        }

        private static string GetArbitraryFieldFromToken(string token, string setting, string default_selector, string fieldname)
        {
            string result = null;
            // Shared by the four single-value getters: setting names the app setting that may
            // override default_selector, and fieldname only appears in the log text. A missing
            // claim or any parse error gives null.
            string field_selector = (WebConfigurationManager.AppSettings[setting] != null) ? WebConfigurationManager.AppSettings[setting] : default_selector;
            try
            {
                JObject jwtToken = TokenToJSON(StringToToken(token));
                result = (jwtToken.SelectToken(field_selector) != null) ? jwtToken.SelectToken(field_selector).ToString() : null;
            }
            catch (Exception e)
            {
                GlobalLogger.log("Failed to retrieve " + fieldname + " from JWT token", GlobalLogger.CRITICAL);
                GlobalLogger.log(e.Message, GlobalLogger.CRITICAL);
            }
            return result;
        }
        public static string GetUserNameFromToken(string token)
        {
            return GetArbitraryFieldFromToken(token, "jwt-username", "fcs.user", "UserName");
        }

        public static string GetEmailFromToken(string token)
        {
            return GetArbitraryFieldFromToken(token, "jwt-email", "fcs.email", "Email");
        }

        public static string GetFirstnameFromToken(string token)
        {
            return GetArbitraryFieldFromToken(token, "jwt-firstname", "fcs.firstname", "FirstName");
        }

        public static string GetLastnameFromToken(string token)
        {
            return GetArbitraryFieldFromToken(token, "jwt-lastname", "fcs.lastname", "LastName");
        }

        public static string[] GetRolesFromToken(string token)
        {
            string[] result = null;
            string field_selector = (WebConfigurationManager.AppSettings["jwt-roles"] != null) ? WebConfigurationManager.AppSettings["jwt-roles"] : "fcs.roles";
            try
            {
                JObject jwtToken = TokenToJSON(StringToToken(token));
                if (jwtToken.SelectToken(field_selector) != null)
                {
                    // The claim must be a JSON array; a single string makes the JArray cast throw,
                    // which is logged and leaves the result null. Each element is converted with
                    // the string cast.
                    result = ((JArray)jwtToken.SelectToken(field_selector)).Select(x => (string)x).ToArray();
                }
            }
            catch (Exception e)
            {
                GlobalLogger.log("Failed to retrieve Roles from JWT token", GlobalLogger.CRITICAL);
                GlobalLogger.log(e.Message, GlobalLogger.CRITICAL);
            }
            return result;
        }

        public static string[] GetSubtypesFromToken(string token)
        {
            string[] result = null;
            string field_selector = (WebConfigurationManager.AppSettings["jwt-subtypes"] != null) ? WebConfigurationManager.AppSettings["jwt-subtypes"] : "fcs.subtypes";
            try
            {
                JObject jwtToken = TokenToJSON(StringToToken(token));
                if (jwtToken.SelectToken(field_selector) != null)
                {
                    // Same array rule as GetRolesFromToken, using the jwt-subtypes setting or
                    // fcs.subtypes.
                    result = ((JArray)jwtToken.SelectToken(field_selector)).Select(x => (string)x).ToArray();
                }
            }
            catch (Exception e)
            {
                GlobalLogger.log("Failed to retrieve Roles from JWT token", GlobalLogger.CRITICAL);
                GlobalLogger.log(e.Message, GlobalLogger.CRITICAL);
            }
            return result;
        }

        public static string GetIssuerFromToken(string token)
        {
            string result = null;
            try
            {
                // Reads the parsed claims rather than the decoded payload, and takes the first
                // claim whose type equals iss in any letter case.
                var claim = StringToToken(token).Claims.FirstOrDefault(c => c.Type.Equals("iss", StringComparison.OrdinalIgnoreCase));

                if (claim != null)
                {
                    result = claim.Value;
                }
            }
            catch (Exception e)
            {
                GlobalLogger.log("Failed to retrieve Issuer from JWT token", GlobalLogger.CRITICAL);
                GlobalLogger.log(e.Message, GlobalLogger.CRITICAL);
            }
            return result;
        }

        public static string GetPayloadFromToken(string token)
        {
            try
            {
                JObject payload = TokenToJSON(StringToToken(token));
                // JObject.ToString returns indented JSON; on failure the method returns an empty
                // string, never null.
                return payload.ToString();
            }
            catch (Exception e)
            {
                GlobalLogger.log("Failed to get payload from JWT token", GlobalLogger.CRITICAL);
                GlobalLogger.log(e.Message, GlobalLogger.CRITICAL);
            }
            return "";
        }
    }
}
