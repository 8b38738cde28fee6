/*
 * Drives the API end to end the way an identity provider would. It builds SAML responses whose
 * Assertion carries an enveloped RSA-SHA256 XML signature, and RS256 JWTs that carry an fcs claim
 * object. It posts them to the two sign-in endpoints and reads the resulting account back through
 * api/v1/user. SAML success is read from the redirect's fragment token, and FSSO success from the
 * access_token in a JSON body. Refusal cases use a freshly generated RSA key, change NameID after
 * signing, move the expiry into the past, or change the issuer path.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlertViewerApi.Tests
{
    // SAML sign-in through /api/v1/extauth and FSSO sign-in at /api/v1/auth, with ExternalRolesAdapter's role rules.
    public class ExternalAuthTests
    {
        // Test identity provider / FSSO issuer: certificate of Web.config's saml-certificate with the key pair of
        // stubs/Services/fsso-public.pem (published by the fsso-keys stand-in).
        private const string SigningPfx =
            "MIIJgQIBAzCCCUcGCSqGSIb3DQEHAaCCCTgEggk0MIIJMDCCA+cGCSqGSIb3DQEHBqCCA9gwggPUAgEAMIIDzQYJKoZIhvcNAQcB" +
            "MBwGCiqGSIb3DQEMAQMwDgQI6RewBGJEsJoCAggAgIIDoONQpLbMt2IOARxHx1lH410icw6CvGwEApBTywcfhjvpBo//zSpYixKU" +
            "kozVJM1YWQkJYDk0KVzPfdejJi84LmbngZHJ/a1t5FQFSy6oDOFe8PwkYJnxr9sRSav28HNsWFp+vH6pD5U7e8SDQSQ/ZYwonyWm" +
            "O9kS/BmjZR7J86+5F7hsc2IXORst7GpSQw+HUZKy3eVbLIWAg2Kqve2uPFZdcEdD/w+E4SAyo18Mo173hpq10LETgXcPFt3lmg+7" +
            "X7glc+Cl99RekGXLRnYVzvfVmE0QvxXMb+xu+MchW3hp/rPJPmhkt3nYSF8Dx8AmCiDDxeOnydz85t0oHbOVSr/RO94llt/TykCE" +
            "ETrTfQZf7Pt76YOtFKWoy9Uwtbdkm3V+2sHa3d6pHolY+Gv/xxWIgzFiewXM9EQQvwKUthDdBAiIrayYSR9j6TISWKRjzRYzR335" +
            "Zt/J6TQLYmTd6xtah6K7YJWo2jkDkyYVLs84vFqB5He/gk3OIIsXxT2aM1MxVCh5rAFWg6Ri8yIBwnK+z3avo6FMx+fFLiXl2kNu" +
            "yAPcklazCAviyAfddnt4OO3dtOI5361Bo/xaHwfKUj0oBe1lwDvGhfGl2MF9sHgFJs7n6Er7YD2GdCFLG0bsydJWAqxdP/VtaEnu" +
            "SKbJETkjQ6Y87OF7Dk2LcBDvkeEBvr+n/sJKk7j79F0NhwM/UPlULpZrcxrA2iBQjBe/2NFVFF1cAZfvtcQwgV5Q876+jLDgsPfC" +
            "KxSqWKOJDsd+28g6yVPxy8OXSy2bWR3UXG9f1dVzER0JXeU1V28rZbJWl0/lJ2cCm+7uoDzIymJoHMSON1Aw8DfoqJDY6ZBe1FQM" +
            "P8dJsEL0YxHOy1X/gK9GIqQsyFLmGpmoHI9j4o2sJBdNxxygfkPp8EN7/2AviEfdQpWQqWTXD5yNcDwo1nOgxFF+OCZBD2F+VgNg" +
            "RTwh79KLsyAXc/XIf0JqFoYUXn09+UJqNR8epcigA7DEYyC1hzQZNPRqeGqCNce3eRLlJp6K6ZWltcQVF6lRJnvrAqa5kS727BX7" +
            "ynqi4HcP5av9WKWJCUQcph3aqiBHfjQ6Cqgd7uZi0ltcBWosMTTusD1aJJfL8lz9TsTBhk1tCLbCBQKiXdJphBlkFZM3jq7DxUQW" +
            "2IxGVNZ6K7Pn/Yj+ZUnFW7dNVMaUqQ0e203xdKqb8LMbJQe4/AT1h1TWPongrjcDhY4m2eotE8ac9yRD6y4wggVBBgkqhkiG9w0B" +
            "BwGgggUyBIIFLjCCBSowggUmBgsqhkiG9w0BDAoBAqCCBO4wggTqMBwGCiqGSIb3DQEMAQMwDgQIFdsd0BmZexMCAggABIIEyEnu" +
            "kxgbEo04bS2rVYpipT2oRL1Y6oHBOB+hrlGWqq17Y/Sy72M6kE+fATOAzqEpRRztoM6CQbaX8KTdbGUj+GvnclbYcWeTKNvQF2dy" +
            "DxWG+ZxUZsMTIa0C1IT9f+F8iMsRc3uTvQ0qMIS/hl2MkuYCv8vWF21ZNypMgH0ZV9LTmb0oOQMqRn6iTOZJ2SzXcrv02MKEijzE" +
            "s7XVgb0zahoMcg4+6QaFzouxFzjgJ1iOwkRgtngmopIVMEPulKdpSE0X9a5tbiVvrp/plKscsL68997S1tD+9cYjBE/DT0VURAe9" +
            "kBgSwaX3t6Wf/V05pTSWI5kVY/YcGD3aDDnUml04q6aIY8VJc6sWIz3DQQMWOa9YWDNW+7OdF90mfPZc3lqB26Bsf8iE8EaTvWA5" +
            "aOb/nA16lnuht9hZSJNWA2G1IV1WMc1IVGIBuPsNmoQ2trW56Z57MqblUBkDJhqKm8QpmxUuF5BfAW/sujO1pGjM+U8CmMAxvZ4l" +
            "xOfry1jh5jiA3jlfngkXsEKwomJ3FiBsVkzIYW9EfygoEffEfqFNhnfY5xPRl8OGoThywQJ4YuOuC0/PGg8cz1KbO9PN9rZ+1YAG" +
            "r7qpzQk/iSysxdH6UXU17jxYF39ma/LXKeHa15dSnZowIwr0H1BQIR+/xpIwLIiMpV6v/f0EtttXq6qnb9VKe0mGG5Ki6ydnIUB3" +
            "vs372+c1hmepeB3Hc8KCbBiGWNbGv6RizzWN880tWNlpKyTM30wYU8/SNa8dFZDSH59g3pHGMGYcwL+B1Ta+wrNbzyNHRUE9z2yU" +
            "tGzU9jG13dgGV6ci9K7kE1UnsZU7K587gDQ5jbLNTDJJ07WW0+Oq8ybonu7CNCLs+KkykVP6XbHZQ0GR6RPR3LKm2AqsKZfKMXFZ" +
            "pMbVkePw1S7HWVBTQQRQFrBsrvo9zhF87tTfW/Bp3GBXGBLWRLrN9BBmLS6Bqnm6l1FKRtt9KSZbwtThoPHpPcKxdt1MIirIs6o0" +
            "8bTes8q8wxGXSELfUmQlQgD+rBnpYiJtkS/io3sKt6UxqEooq4evuQjS8jwjQGyLKcMz7KhNFUsM/FAG+77esxiFIHBfWeuw8UBk" +
            "IvZk8MHPbCY3M9mTDdbpNuDMKUdT66NDoyaEY8/IfOI8t8/Tga30V8JAyOpTBzuiUFNZrfOg/nBASRM+opalhKPkNMB2Ic/r2JfV" +
            "qcL9PYUJVcGjgdfv7qNM7m6OnsoLvnGoZyz0b2WrdNbJijBddFVh49dHKxMUidn9VofRQRM+aLIxUotvuAQesPCAQsVi5jXocQQf" +
            "jop8XhGkk5CRAJGbkxH3ePwvQKM2ouR5tCt6UbE6NyUdqgKK6TNK8ZjEU4MBoZLcCQSq9nLzoUwX/qybNejj+HvV/W7cVnbEeITz" +
            "fBHQ6nOUc/m7+emc6KmLeVLsyCw7n4yoTjtix5rCPm0G8wNZBUmWJ80W6vQYgevxp4x+9KR4o5rJrYp1gV7c2oONcmsh5c/fPzOL" +
            "nIpjDajAVn/EtwpbFmIhjdILhqzZIA8hP+xBvBurshbpA1maLEQ/fT/RSmzdoR0IQSqQDaat39BOIlmxxSuvO5HB9o6WBVFbFiNH" +
            "ZnSOs6Up7qdtQCImhuOPsi2p50OtWjElMCMGCSqGSIb3DQEJFTEWBBQNzqARAP0QSwYzOtThvsnbacGL2TAxMCEwCQYFKw4DAhoF" +
            "AAQUjb6Ajezl11BCEWvMwG/9aEjPk2kECILg1JmW2nrGAgIIAA==";
        /// <summary>
        /// The PKCS#12 is loaded with an empty password and only its private key is kept. Every
        /// success case signs with this one key, so those cases pass only while the service accepts
        /// its public half.
        /// </summary>
        private static readonly RSA Key = (RSA)new X509Certificate2(Convert.FromBase64String(SigningPfx), "", X509KeyStorageFlags.Exportable).PrivateKey;
        private static readonly int PortBase = new Uri(Api.Url).Port;
        private static readonly string FssoIssuer = "http://127.0.0.1:" + (PortBase + 5) + "/alertviewer";

        private static string Unique(string prefix)
        {
            // Appends the first 8 hex digits of a new GUID in "N" form, so "saml-" becomes "saml-"
            // plus 8 hex characters and runs don't reuse accounts.
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// Only the Assertion is signed, referenced by its ID; the outer Response is left unsigned.
        /// When tamperedNameId is given, NameID is rewritten after ComputeSignature, so the
        /// signature element is intact but the digest no longer matches the content.
        /// </summary>
        private static string SignedSamlResponse(string nameId, string[] roles, string[] orgClients, RSA key, string tamperedNameId = null)
        {
            // Times are UTC with second precision and a literal Z. The assertion is valid from now
            // for five minutes, so it has to be posted right away.
            string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"), later = DateTime.UtcNow.AddMinutes(5).ToString("yyyy-MM-ddTHH:mm:ssZ");
            // Attribute values are concatenated without XML escaping, so callers must pass plain
            // text with no markup characters.
            Func<string, string[], string> attribute = (name, values) => "<saml:Attribute Name=\"" + name + "\">" +
                string.Concat(values.Select(v => "<saml:AttributeValue>" + v + "</saml:AttributeValue>")) + "</saml:Attribute>";
            // PreserveWhitespace keeps the document exactly as it was signed, because changed
            // whitespace would change the canonical form and with it the digest.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml("<samlp:Response xmlns:samlp=\"urn:oasis:names:tc:SAML:2.0:protocol\" xmlns:saml=\"urn:oasis:names:tc:SAML:2.0:assertion\" " +
                "ID=\"" + Unique("_r") + "\" Version=\"2.0\" IssueInstant=\"" + now + "\"><saml:Issuer>test-idp</saml:Issuer>" +
                "<samlp:Status><samlp:StatusCode Value=\"urn:oasis:names:tc:SAML:2.0:status:Success\"/></samlp:Status>" +
                "<saml:Assertion ID=\"" + Unique("_a") + "\" Version=\"2.0\" IssueInstant=\"" + now + "\"><saml:Issuer>test-idp</saml:Issuer>" +
                "<saml:Subject><saml:NameID>" + nameId + "</saml:NameID></saml:Subject>" +
                "<saml:Conditions NotBefore=\"" + now + "\" NotOnOrAfter=\"" + later + "\"/>" +
                "<saml:AttributeStatement>" + attribute("roles", roles) + attribute("orgclients", orgClients) + "</saml:AttributeStatement>" +
                "</saml:Assertion></samlp:Response>");
            // Takes the first element with local name Assertion in the SAML assertion namespace,
            // and the signature reference below points at its ID.
            var assertion = (XmlElement)doc.GetElementsByTagName("Assertion", "urn:oasis:names:tc:SAML:2.0:assertion")[0];
            Saml.RSAPKCS1SHA256SignatureDescription.Init();
            var signedXml = new SignedXml(doc) { SigningKey = key };
            signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            // The enveloped transform leaves the Signature element out of its own digest.
            // Exclusive C14N makes the digest independent of namespace declarations inherited from
            // the Response.
            var reference = new Reference("#" + assertion.GetAttribute("ID")) { DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256" };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(reference);
            signedXml.ComputeSignature();
            // Inserted right after the assertion's first child, its Issuer, which is where the
            // SAML 2.0 schema places the Signature.
            assertion.InsertAfter(doc.ImportNode(signedXml.GetXml(), true), assertion.FirstChild);
            if (tamperedNameId != null)
            {
                doc.GetElementsByTagName("NameID", "urn:oasis:names:tc:SAML:2.0:assertion")[0].InnerText = tamperedNameId;
            }
            // Base64 of the UTF-8 XML, the form the HTTP-POST binding carries in SAMLResponse.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(doc.OuterXml));
        }

        private static HttpResponseMessage PostExtauth(string samlResponse, string relayState)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "SAMLResponse", samlResponse }, { "RelayState", relayState } });
            // Blocks on .Result, so each test runs its requests strictly one after another.
            return Api.Client().PostAsync("api/v1/extauth", form).Result;
        }

        private static string TokenOfRedirect(HttpResponseMessage response, string relayState)
        {
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            string location = response.Headers.Location.OriginalString;
            Assert.StartsWith(relayState + "#/?token=", location);
            return Uri.UnescapeDataString(location.Substring(relayState.Length + "#/?token=".Length));
        }

        private static string B64Url(byte[] data)
        {
            // Base64url without padding. Bytes FB FF encode as "+/8=", which becomes "-_8".
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static string FssoToken(JObject fcs, RSA key, string issuer = null, int expiresInMinutes = 10)
        {
            // iat and exp are Unix seconds, with exp = iat + minutes × 60. Passing -60 therefore
            // gives a token that expired an hour before it was issued.
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            var payload = new JObject { { "iss", issuer ?? FssoIssuer }, { "iat", now }, { "exp", now + expiresInMinutes * 60 }, { "fcs", fcs } };
            string data = B64Url(Encoding.UTF8.GetBytes("{\"alg\":\"RS256\",\"typ\":\"JWT\"}")) + "." + B64Url(Encoding.UTF8.GetBytes(payload.ToString()));
            // The RS256 signature is PKCS#1 v1.5 over SHA-256 of the ASCII bytes of
            // "header.payload".
            return data + "." + B64Url(key.SignData(Encoding.ASCII.GetBytes(data), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        private static HttpResponseMessage FssoSignIn(string fssoToken)
        {
            // The password-grant form has empty username and password, so the only thing
            // identifying the user is the token handed to Api.Client.
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "grant_type", "password" }, { "username", "" }, { "password", "" } });
            return Api.Client(fssoToken).PostAsync("api/v1/auth", form).Result;
        }

        private static JObject FssoUser(string userName, string[] roles, string bankId = null, string[] subtypes = null)
        {
            // Email is derived from the user name, and userbank and subtypes are added only when
            // given, so callers can test both their presence and their absence.
            var fcs = new JObject { { "user", userName }, { "email", userName + "@example.org" }, { "firstname", "First" }, { "lastname", "Last" }, { "roles", new JArray(roles) } };
            if (bankId != null) fcs["userbank"] = bankId;
            if (subtypes != null) fcs["subtypes"] = new JArray(subtypes);
            var response = FssoSignIn(FssoToken(fcs, Key));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Any status other than 200 fails the calling test here. On success it returns the
            // profile fetched with the access_token.
            return Me((string)JObject.Parse(response.Body())["access_token"]);
        }

        private static JObject Me(string token)
        {
            return JObject.Parse(Api.Client(token).GetAsync("api/v1/user").Result.Body());
        }

        private static string[] Sorted(JToken list)
        {
            // Sorting ordinally makes the comparisons independent of the order in which the API
            // lists roles or org clients.
            return list.ToObject<string[]>().OrderBy(x => x).ToArray();
        }

        [Fact]
        public void SignedSamlResponseSignsTheUserIn()
        {
            string name = Unique("saml-");
            string relayState = Api.Url + "/app/";
            // A RelayState under the API's own URL is honoured as the redirect target, and the
            // account is created from NameID and the roles and orgclients attributes.
            var me = Me(TokenOfRedirect(PostExtauth(SignedSamlResponse(name, new[] { "user", "reviser" }, new[] { "ORG-SAML" }, Key), relayState), relayState));
            Assert.Equal(name, (string)me["username"]);
            Assert.Equal(new[] { "reviser", "user" }, Sorted(me["roles"]));
            Assert.Equal(new[] { "ORG-SAML" }, Sorted(me["orgClients"]));

            // A RelayState on a foreign host goes to saml-default-relay-state instead.
            TokenOfRedirect(PostExtauth(SignedSamlResponse(name, new[] { "user" }, new string[0], Key), "http://elsewhere.example/"), Api.Url + "/");
        }

        [Fact]
        public void TamperedForeignSignedOrUnsignedSamlResponseIsRefused()
        {
            string name = Unique("saml-bad-");
            // The signature covers "someone-else" but NameID now reads name. The final check that
            // name never became a user shows the altered value was rejected, not just ignored.
            var tampered = PostExtauth(SignedSamlResponse("someone-else", new[] { "user" }, new string[0], Key, tamperedNameId: name), Api.Url + "/");
            Assert.Equal(HttpStatusCode.ServiceUnavailable, tampered.StatusCode);
            // A fresh 2048-bit key that the service has never seen.
            var foreign = PostExtauth(SignedSamlResponse(name, new[] { "user" }, new string[0], new RSACryptoServiceProvider(2048)), Api.Url + "/");
            Assert.Equal(HttpStatusCode.ServiceUnavailable, foreign.StatusCode);
            // A bare Response with neither Assertion nor Signature.
            var unsigned = Convert.ToBase64String(Encoding.UTF8.GetBytes("<samlp:Response xmlns:samlp=\"urn:oasis:names:tc:SAML:2.0:protocol\" ID=\"_x\"/>"));
            Assert.Equal(HttpStatusCode.ServiceUnavailable, PostExtauth(unsigned, Api.Url + "/").StatusCode);

            // Lists users as sup, which also confirms that none of the three refusals created an
            // account.
            var users = JArray.Parse(Api.Client(Api.SignIn()).GetAsync("api/v1/users").Result.Body());
            Assert.DoesNotContain(users, u => (string)u["username"] == name);
        }

        [Fact]
        public void FssoTokenSignsInWithItsRolesOrgClientsAndSubtypes()
        {
            // A random six-digit bank id, inserted straight into plib_namecheck.OrgClients so the
            // bank lookup has a row to find.
            string bankId = new Random().Next(100000, 999999).ToString();
            using (var connection = new SqlConnection("Data Source=127.0.0.1," + (PortBase + 2) + ";Initial Catalog=plib_namecheck;User ID=sa;Password=stand-in;Encrypt=False"))
            {
                connection.Open();
                var insert = new SqlCommand("INSERT INTO OrgClients (ClientName, F_BANK_ID) VALUES (@name, @bank)", connection);
                insert.Parameters.AddWithValue("@name", "Bank " + bankId);
                insert.Parameters.AddWithValue("@bank", bankId);
                insert.ExecuteNonQuery();
            }
            string name = Unique("fsso-");

            // The bank id's leading zeros are dropped before the look-up in plib_namecheck.OrgClients.
            var me = FssoUser(name, new[] { "user", "reviser" }, "00" + bankId, new[] { "st1" });
            Assert.Equal(name, (string)me["username"]);
            Assert.Equal(name + "@example.org", (string)me["email"]);
            Assert.Equal(new[] { "reviser", "user" }, Sorted(me["roles"]));
            Assert.Equal(new[] { "Bank " + bankId }, Sorted(me["orgClients"]));
            Assert.Equal(new[] { "st1" }, Sorted(me["subtypes"]));

            // A second sign-in whose claims drop a role takes it away; a bank id that is no number is the org client itself.
            me = FssoUser(name, new[] { "user" }, "ORG-X");
            Assert.Equal(new[] { "user" }, Sorted(me["roles"]));
            Assert.Equal(new[] { "ORG-X" }, Sorted(me["orgClients"]));
        }

        [Theory]
        [InlineData("other key")]
        [InlineData("expired")]
        [InlineData("unknown issuer")]
        public void FssoTokenIsRefused(string fault)
        {
            // This fcs lacks email and names; each case is refused for its token fault, not for
            // these missing claims.
            var fcs = new JObject { { "user", Unique("fsso-bad-") }, { "roles", new JArray("user") } };
            // Only one property differs per case. The unknown issuer keeps the same host and port
            // and changes only the path from /alertviewer to /elsewhere.
            string token = fault == "other key" ? FssoToken(fcs, new RSACryptoServiceProvider(2048))
                : fault == "expired" ? FssoToken(fcs, Key, expiresInMinutes: -60)
                : FssoToken(fcs, Key, issuer: "http://127.0.0.1:" + (PortBase + 5) + "/elsewhere");
            var response = FssoSignIn(token);
            // All three faults are answered the OAuth way: 400 with error invalid_grant.
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("invalid_grant", (string)JObject.Parse(response.Body())["error"]);
        }

        [Fact]
        public void SamlLeavesRolesItDoesNotManageAndEmptyRolesClearTheManagedOnes()
        {
            string name = Unique("ext-");
            // FSSO first gives the user "user" and "reporter".
            Assert.Equal(new[] { "reporter", "user" }, Sorted(FssoUser(name, new[] { "user", "reporter" })["roles"]));

            // SAML manages neither reporter nor plibadmin_*: reporter stays, and is not given by SAML either.
            string relayState = Api.Url + "/";
            // SAML asks for reviser and plibadmin_read. The result reporter+reviser shows that
            // "user" is removed as a SAML-managed role missing from the list, reporter is kept,
            // and plibadmin_read is not granted.
            var me = Me(TokenOfRedirect(PostExtauth(SignedSamlResponse(name, new[] { "reviser", "plibadmin_read" }, new string[0], Key), relayState), relayState));
            Assert.Equal(new[] { "reporter", "reviser" }, Sorted(me["roles"]));

            // An empty role list clears every managed role; roles outside the list (compliance) stay.
            var sup = Api.Client(Api.SignIn());
            // sup sets the roles directly, so the following FSSO sign-in with an empty list can
            // show that reporter and reviser are removed while compliance is kept.
            sup.PutAsync("api/v1/users/" + (string)me["id"] + "/roles", Api.Json(new { roles = new[] { "reporter", "reviser", "compliance" } })).Result.EnsureSuccessStatusCode();
            Assert.Equal(new[] { "compliance" }, Sorted(FssoUser(name, new string[0])["roles"]));
        }
    }
}
