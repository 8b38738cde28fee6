using System;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlertViewerApi.Tests
{
    // GET /api/v1/lexisnexis/... through the LexisNexis stand-in, which answers the account it was called with
    // (config_lexisnexis.json: "default" -> av-default, "ORG_A" -> av-org-a) and the names matching the text.
    public class LexisNexisTests
    {
        static JObject Search(HttpClient client, string text)
        {
            var response = client.GetAsync("api/v1/lexisnexis/request/" + Uri.EscapeDataString(text)).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JObject.Parse(response.Body());
        }

        static HttpClient User(string[] roles, string[] orgClients)
        {
            string name = "ln" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Api.CreateUser(name, "Passw0rd!ln", roles, orgClients);
            return Api.Client(Api.SignIn(name, "Passw0rd!ln"));
        }

        [Fact]
        public void SupSearchesWithDefaultCredentialsPlainAndBase64Url()
        {
            var sup = Api.Client(Api.SignIn());
            var plain = Search(sup, "John Smith");
            Assert.Equal("av-default", (string)plain["account"]);
            Assert.Equal(new[] { "John Smith", "John Smithers" }, plain["matches"].ToObject<string[]>());

            string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("John Smith")).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var response = sup.GetAsync("api/v1/lexisnexis/base64request/" + base64).Result;
            Assert.Equal(plain.ToString(), JObject.Parse(response.Body()).ToString());
        }

        [Fact]
        public void AccountFollowsRoleAndOrgClients()
        {
            // The first org client with its own entry wins; a superuser always uses "default".
            Assert.Equal("av-org-a", (string)Search(User(new[] { "user" }, new[] { "ORG_B", "ORG_A" }), "Smith")["account"]);
            Assert.Equal("av-default", (string)Search(User(new[] { "superuser" }, new[] { "ORG_A" }), "Smith")["account"]);
            // An org client without an entry of its own searches with the "default" entry.
            Assert.Equal("av-default", (string)Search(User(new[] { "user" }, new[] { "ORG_B" }), "Smith")["account"]);

            // No org client and no superuser role: refused.
            var refused = User(new[] { "user" }, new string[0]).GetAsync("api/v1/lexisnexis/request/Smith").Result;
            Assert.False(refused.IsSuccessStatusCode);
            Assert.DoesNotContain("matches", refused.Body());
        }
    }
}
