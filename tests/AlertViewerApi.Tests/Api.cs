/*
 * Gives the tests synchronous access to the running program over HTTP. Client builds an HttpClient
 * for Url, or for another base URL, and can attach a bearer token. SignIn posts a password grant
 * to api/v1/auth and returns the access_token from the reply. CreateUser chains these: it signs in
 * as sup, creates the user, then sets its roles and org clients with more requests. Every request
 * blocks on .Result, so each helper returns only after the server has answered.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

// GET /api/v1/reset rebuilds the data service's caches: the test classes take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlertViewerApi.Tests
{
    // Speaks HTTP to the running program (scripts/test.sh starts it and sets AV_URL).
    static class Api
    {
        /// <summary>
        /// AV_URL overrides the default base. TrimEnd drops a trailing slash so that Client can
        /// append exactly one.
        /// </summary>
        public static readonly string Url = (Environment.GetEnvironmentVariable("AV_URL") ?? "http://127.0.0.1:8080").TrimEnd('/');
        public const string SupPassword = "<SEED_USER_PASSWORD>";

        /// <summary>
        /// Redirects are not followed, so a test sees the redirect status itself. The trailing
        /// slash on BaseAddress makes relative paths such as api/v1/auth append to the base instead
        /// of replacing its last segment.
        /// </summary>
        public static HttpClient Client(string token = null, string url = null)
        {
            var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri((url ?? Url) + "/") };
            client.Timeout = TimeSpan.FromMinutes(3);
            if (token != null)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            return client;
        }

        /// <summary>
        /// Returns the raw response, so a test can inspect a refused sign-in instead of getting
        /// SignIn's exception.
        /// </summary>
        public static HttpResponseMessage SignInResponse(string username, string password, string url = null)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string> {
                { "grant_type", "password" }, { "username", username }, { "password", password } });
            return Client(null, url).PostAsync("api/v1/auth", form).Result;
        }

        public static string SignIn(string username = "sup", string password = SupPassword, string url = null)
        {
            var response = SignInResponse(username, password, url);
            var body = response.Content.ReadAsStringAsync().Result;
            // A refused sign-in throws with the server's body. The test then fails at the sign-in
            // rather than later on a request with no token.
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException("sign-in of " + username + " failed: " + body);
            }
            // If the reply has no access_token, the cast yields null. Client then sends no
            // Authorization header.
            return (string)JObject.Parse(body)["access_token"];
        }

        public static StringContent Json(object value)
        {
            // A string is taken as ready JSON text and sent unchanged. Any other object is
            // serialized, so new { roles = roles } becomes {"roles": [...]}.
            var text = value is string ? (string)value : JToken.FromObject(value).ToString();
            return new StringContent(text, Encoding.UTF8, "application/json");
        }

        public static string Body(this HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        // Creates a user through POST /api/v1/users as sup and gives it the roles and org clients; returns its id.
        public static string CreateUser(string username, string password, string[] roles, string[] orgClients, string url = null)
        {
            var sup = Client(SignIn("sup", SupPassword, url), url);
            var created = sup.PostAsync("api/v1/users", Json(new { username = username, password = password, confirmPassword = password })).Result;
            var user = JObject.Parse(created.Body());
            var id = (string)user["id"];
            // Roles and org clients are set only when given, and each PUT throws on a non-success
            // status.
            if (roles != null)
            {
                sup.PutAsync("api/v1/users/" + id + "/roles", Json(new { roles = roles })).Result.EnsureSuccessStatusCode();
            }
            if (orgClients != null)
            {
                sup.PutAsync("api/v1/users/" + id + "/org-clients", Json(new { orgClients = orgClients })).Result.EnsureSuccessStatusCode();
            }
            return id;
        }
    }
}
