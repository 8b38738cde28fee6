/*
 * Tests the users API as three callers: the superuser client Sup, an orgadmin holding org clients
 * A and B, and plain users, checking who may list, read, change and delete whom. Static fields
 * create the shared users once for the class, with a random Tag appended to every user name and
 * org-client name so that repeated runs do not collide. Field initializers run top to bottom, so
 * the admin account exists before Admin signs in with it. Plib queries the plib_namecheck database
 * directly to confirm that role and org-client changes are written there as well.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlertViewerApi.Tests
{
    // The users API (UsersController): an orgadmin shares org client B with a plain user and none with another.
    public class UsersTests
    {
        const string Pw = "Users-pass1";
        /// <summary>
        /// Six hex characters from a new GUID, shared by every name this class creates.
        /// </summary>
        static readonly string Tag = Guid.NewGuid().ToString("N").Substring(0, 6);
        /// <summary>
        /// The admin holds A and B, "shared" holds B and C, and "other" holds only D, so "shared"
        /// overlaps the admin's org clients and "other" does not.
        /// </summary>
        static readonly string A = "A" + Tag, B = "B" + Tag, C = "C" + Tag, D = "D" + Tag;
        static readonly HttpClient Sup = Api.Client(Api.SignIn());
        static readonly string AdminId = NewUser("admin", new[] { "orgadmin" }, new[] { A, B });
        static readonly string SharedId = NewUser("shared", new[] { "user" }, new[] { B, C });
        static readonly string OtherId = NewUser("other", new[] { "user" }, new[] { D });
        /// <summary>
        /// Must stay below AdminId, because signing in needs the account that AdminId's initializer
        /// creates.
        /// </summary>
        static readonly HttpClient Admin = Api.Client(Api.SignIn("admin" + Tag, Pw));

        static string NewUser(string name, string[] roles, string[] orgClients)
        {
            // The Tag is appended here, so callers sign in with name + Tag.
            return Api.CreateUser(name + Tag, Pw, roles, orgClients);
        }

        static JObject Read(HttpClient client, string path, HttpStatusCode status = HttpStatusCode.OK)
        {
            var response = client.GetAsync(path).Result;
            Assert.Equal(status, response.StatusCode);
            // The status is asserted first; the body is parsed only for 200, and any other
            // expected status returns null.
            return status == HttpStatusCode.OK ? JObject.Parse(response.Body()) : null;
        }

        static HttpStatusCode Put(HttpClient client, string path, object body)
        {
            return client.PutAsync(path, Api.Json(body)).Result.StatusCode;
        }

        static string[] Strings(JToken token)
        {
            // Sorting lets the tests compare sets without depending on the order the server
            // returns them in.
            return token.ToObject<string[]>().OrderBy(x => x).ToArray();
        }

        // Rows of plib_namecheck, read from the SQL stand-in (PORT_BASE+2)
        static string[] Plib(string table, string column, string userId)
        {
            // The database port is the API URL's port plus 2; for example, an API on 8080 gives
            // port 8082.
            var sql = "Data Source=127.0.0.1," + (new Uri(Api.Url).Port + 2) + ";Initial Catalog=plib_namecheck;User ID=sa;Password=stand-in;Encrypt=False";
            using (var conn = new SqlConnection(sql))
            {
                conn.Open();
                // The user id is passed as a parameter; the table and column come from the tests'
                // own literals.
                var command = new SqlCommand("SELECT " + column + " FROM " + table + " WHERE UserId = @id", conn);
                command.Parameters.AddWithValue("@id", userId);
                var ret = new List<string>();
                // Only the first column is read, as a string, for every matching row.
                using (var rdr = command.ExecuteReader()) while (rdr.Read()) ret.Add(rdr.GetString(0));
                return ret.OrderBy(x => x).ToArray();
            }
        }

        [Fact]
        public void ListShowsAllToSupAndSharedOrgClientsToOrgadmin()
        {
            var supList = JArray.Parse(Sup.GetAsync("api/v1/users").Result.Body()).Select(x => (string)x["id"]).ToArray();
            Assert.Contains(SharedId, supList);
            Assert.Contains(OtherId, supList);
            var adminList = JArray.Parse(Admin.GetAsync("api/v1/users").Result.Body()).Select(x => (string)x["id"]).ToArray();
            // The admin sees itself and the user sharing B, but not "other", whose only org client
            // is D.
            Assert.Equal(new[] { AdminId, SharedId }.OrderBy(x => x), adminList.OrderBy(x => x));
        }

        [Fact]
        public void CreateAnswersCreatedConflictAndBadRequest()
        {
            var created = Sup.PostAsync("api/v1/users", Api.Json(new { userName = "new" + Tag, email = "n@example.org", password = Pw, confirmPassword = Pw })).Result;
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            Assert.Equal("n@example.org", (string)JObject.Parse(created.Body())["email"]);
            // Repeating the same userName gives 409 even though this body has no password.
            Assert.Equal(HttpStatusCode.Conflict, Sup.PostAsync("api/v1/users", Api.Json(new { userName = "new" + Tag })).Result.StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Sup.PostAsync("api/v1/users", Api.Json(new { email = "x@example.org" })).Result.StatusCode);
            // A three-character password is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, Sup.PostAsync("api/v1/users", Api.Json(new { userName = "short" + Tag, password = "abc", confirmPassword = "abc" })).Result.StatusCode);
        }

        [Fact]
        public void PlainUserUpdatesOwnRecordAndSignsInWithNewPassword()
        {
            string id = NewUser("upd", new[] { "user" }, null);
            var me = Api.Client(Api.SignIn("upd" + Tag, Pw));
            var response = me.PutAsync("api/v1/users/" + id, Api.Json(new { userName = "upd" + Tag, firstName = "Ann", password = "Newer-pass2", confirmPassword = "Newer-pass2" })).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The response spells the key "firstname", although the request sent "firstName".
            Assert.Equal("Ann", (string)JObject.Parse(response.Body())["firstname"]);
            // Signing in with the new password proves the change was saved.
            Assert.Equal(HttpStatusCode.OK, Api.SignInResponse("upd" + Tag, "Newer-pass2").StatusCode);
            // A plain user trying to change someone else gets 404, not a refusal code.
            Assert.Equal(HttpStatusCode.NotFound, Put(me, "api/v1/users/" + OtherId, new { userName = "other" + Tag }));
        }

        [Fact]
        public void GetCurrentAndGetByIdKeepToOrgClients()
        {
            Assert.Equal("admin" + Tag, (string)Read(Admin, "api/v1/user")["username"]);
            Assert.Equal(new[] { B, C }, Strings(Read(Admin, "api/v1/users/" + SharedId)["orgClients"]));
            Assert.Equal(new[] { "user" }, Strings(Read(Sup, "api/v1/users/" + OtherId)["roles"]));
            Read(Admin, "api/v1/users/" + OtherId, HttpStatusCode.NotFound);
        }

        [Fact]
        public void DeleteRemovesUserButOrgadminCannotDeleteSup()
        {
            string id = NewUser("del", new[] { "user" }, new[] { A });
            // The admin may delete this user because they share org client A.
            Assert.Equal(HttpStatusCode.OK, Admin.DeleteAsync("api/v1/users/" + id).Result.StatusCode);
            Assert.DoesNotContain(id, JArray.Parse(Sup.GetAsync("api/v1/users").Result.Body()).Select(x => (string)x["id"]));
            // The deleted account can no longer sign in.
            Assert.Equal(HttpStatusCode.BadRequest, Api.SignInResponse("del" + Tag, Pw).StatusCode);
            // the deleted id is unknown now: GET and DELETE answer 404
            Read(Sup, "api/v1/users/" + id, HttpStatusCode.NotFound);
            Assert.Equal(HttpStatusCode.NotFound, Sup.DeleteAsync("api/v1/users/" + id).Result.StatusCode);
            string supId = (string)Read(Sup, "api/v1/user")["id"];
            // An orgadmin asking to delete the superuser gets 400.
            Assert.Equal(HttpStatusCode.BadRequest, Admin.DeleteAsync("api/v1/users/" + supId).Result.StatusCode);
        }

        [Fact]
        public void RolesAreReplacedAndWrittenToPlib()
        {
            string id = NewUser("roles", new[] { "user" }, new[] { B });
            // PUT roles replaces the user's whole set, so "user" is gone afterwards.
            Assert.Equal(HttpStatusCode.OK, Put(Sup, "api/v1/users/" + id + "/roles", new { roles = new[] { "reviser", "backoffice" } }));
            Assert.Equal(new[] { "backoffice", "reviser" }, Strings(Read(Sup, "api/v1/users/" + id)["roles"]));
            Assert.Equal(new[] { "backoffice", "reviser" }, Plib("UserRoles", "RoleName", id));
            // Unknown role names are refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, Put(Sup, "api/v1/users/" + id + "/roles", new { roles = new[] { "no-such-role" } }));
            // An orgadmin cannot grant "superuser", but may set ordinary roles, as the next line
            // shows.
            Assert.Equal(HttpStatusCode.BadRequest, Put(Admin, "api/v1/users/" + id + "/roles", new { roles = new[] { "superuser" } }));
            Assert.Equal(HttpStatusCode.OK, Put(Admin, "api/v1/users/" + id + "/roles", new { roles = new[] { "user" } }));
            Assert.Equal(new[] { "user" }, Plib("UserRoles", "RoleName", id));
        }

        [Fact]
        public void OrgClientsSetBySupAndMergedForOrgadminAndWrittenToPlib()
        {
            string id = NewUser("orgs", new[] { "user" }, new[] { B, C });
            // Org clients given at creation are already present in the plib table.
            Assert.Equal(new[] { B, C }, Plib("UserOrgClients", "ClientName", id));
            // the orgadmin (A, B) asks for A and D: A is added, D is not theirs, B is dropped, C (not theirs) stays
            var response = Admin.PutAsync("api/v1/users/" + id + "/org-clients", Api.Json(new { orgClients = new[] { A, D } })).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(new[] { A, C }, Strings(JObject.Parse(response.Body())["orgClients"]));
            Assert.Equal(new[] { A, C }, Plib("UserOrgClients", "ClientName", id));
            // The superuser's PUT replaces the whole set with no merging, so only D remains.
            Assert.Equal(HttpStatusCode.OK, Put(Sup, "api/v1/users/" + id + "/org-clients", new { orgClients = new[] { D } }));
            Assert.Equal(new[] { D }, Strings(Read(Sup, "api/v1/users/" + id)["orgClients"]));
            Assert.Equal(new[] { D }, Plib("UserOrgClients", "ClientName", id));
        }

        [Fact]
        public void SubtypesAreStoredAndReturned()
        {
            var response = Sup.PutAsync("api/v1/users/" + SharedId + "/subtypes", Api.Json(new { subtypes = new[] { "online", "offline" } })).Result;
            // The PUT answer already carries the stored subtypes, and the GET below shows they
            // were saved.
            Assert.Equal(new[] { "offline", "online" }, Strings(JObject.Parse(response.Body())["subtypes"]));
            Assert.Equal(new[] { "offline", "online" }, Strings(Read(Sup, "api/v1/users/" + SharedId)["subtypes"]));
        }

        // canMutate, probed by PUT subtypes
        [Fact]
        public void CanMutateRules()
        {
            string supId = (string)Read(Sup, "api/v1/user")["id"];
            string noOrgs = NewUser("noorgs", new[] { "user" }, null);
            // This second orgadmin shares B with the admin, and the bo user below also holds B.
            string otherAdmin = NewUser("admin2", new[] { "orgadmin" }, new[] { B });
            NewUser("bo", new[] { "backoffice" }, new[] { B });
            var backoffice = Api.Client(Api.SignIn("bo" + Tag, Pw));
            var subtypes = new { subtypes = new[] { "online" } };
            Assert.Equal(HttpStatusCode.OK, Put(Admin, "api/v1/users/" + SharedId + "/subtypes", subtypes));       // shares B
            Assert.Equal(HttpStatusCode.OK, Put(Admin, "api/v1/users/" + noOrgs + "/subtypes", subtypes));         // has no org clients
            Assert.Equal(HttpStatusCode.BadRequest, Put(Admin, "api/v1/users/" + OtherId + "/subtypes", subtypes)); // shares none
            Assert.Equal(HttpStatusCode.BadRequest, Put(Admin, "api/v1/users/" + supId + "/subtypes", subtypes));   // superuser
            Assert.Equal(HttpStatusCode.OK, Put(Admin, "api/v1/users/" + otherAdmin + "/subtypes", subtypes));      // orgadmin by orgadmin
            Assert.Equal(HttpStatusCode.BadRequest, Put(backoffice, "api/v1/users/" + otherAdmin + "/subtypes", subtypes)); // orgadmin by backoffice
        }
    }
}
