/*
 * Drives the token endpoint through Api.SignInResponse and Api.SignIn, then sends the issued
 * bearer tokens through Api.Client(token). It covers a good sign-in, wrong passwords and unknown
 * names, missing, malformed and altered tokens, and a role-restricted route. The last test builds
 * its own user through the users API and gives it only the "user" role, so its outcome does not
 * depend on other tests' users.
 */
using System;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlertViewerApi.Tests
{
    // Sign-in at the token endpoint /api/v1/auth and the bearer tokens it issues.
    public class SignInTests
    {
        [Fact]
        public void SeededSuperuserSignsInAndReadsHimself()
        {
            // Api.SupPassword is the password of the seeded superuser "sup".
            var response = Api.SignInResponse("sup", Api.SupPassword);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var answer = JObject.Parse(response.Body());
            Assert.Equal("bearer", (string)answer["token_type"]);
            Assert.True((long)answer["expires_in"] > 0);

            // The token from the answer is used as it stands, to show that it is accepted straight
            // away.
            var me = JObject.Parse(Api.Client((string)answer["access_token"]).GetAsync("api/v1/user").Result.Body());
            Assert.Equal("sup", (string)me["username"]);
            Assert.Equal(new[] { "superuser" }, me["roles"].ToObject<string[]>());
        }

        [Theory]
        [InlineData("sup", "not the password")]
        [InlineData("nobody-of-that-name", "whatever1")]
        public void WrongCredentialsAreRefused(string username, string password)
        {
            var response = Api.SignInResponse(username, password);
            // A wrong password and an unknown user get the same 400 and "invalid_grant", so the
            // answer does not say which of the two was wrong.
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("invalid_grant", (string)JObject.Parse(response.Body())["error"]);
        }

        [Fact]
        public void RoutesRefuseMissingAndForgedTokens()
        {
            Assert.Equal(HttpStatusCode.Unauthorized, Api.Client().GetAsync("api/v1/objects/graph").Result.StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Api.Client("forged").GetAsync("api/v1/objects/graph").Result.StatusCode);
            // A real token with one character changed no longer verifies.
            string token = Api.SignIn();
            int i = token.Length / 2;
            // The middle character is replaced by 'B' if it is 'A' and by 'A' otherwise, so the
            // token is sure to change in exactly one place.
            string tampered = token.Substring(0, i) + (token[i] == 'A' ? 'B' : 'A') + token.Substring(i + 1);
            Assert.Equal(HttpStatusCode.Unauthorized, Api.Client(tampered).GetAsync("api/v1/user").Result.StatusCode);
        }

        [Fact]
        public void RoleRestrictedRouteRefusesUserWithoutTheRole()
        {
            var sup = Api.Client(Api.SignIn());
            string name = "signin-plain-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The user is created with no roles; the PUT below then gives it the "user" role.
            var created = sup.PostAsync("api/v1/users", Api.Json(new { username = name, password = "Passw0rd!", confirmPassword = "Passw0rd!" })).Result;
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            string id = (string)JObject.Parse(created.Body())["id"];
            sup.PutAsync("api/v1/users/" + id + "/roles", Api.Json(new { roles = new[] { "user" } })).Result.EnsureSuccessStatusCode();

            var plain = Api.Client(Api.SignIn(name, "Passw0rd!"));
            // The plain user is refused /reset with 401, while /user answers 200, so the token
            // itself is valid and only the role is missing.
            Assert.Equal(HttpStatusCode.Unauthorized, plain.GetAsync("api/v1/reset").Result.StatusCode);
            Assert.Equal(HttpStatusCode.OK, plain.GetAsync("api/v1/user").Result.StatusCode);
        }
    }
}
