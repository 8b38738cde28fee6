/*
 * Exercises the file endpoints of the running API over HTTP: downloading a shipped file by plain
 * or Base64Url-encoded name, refusing unknown or folder-climbing names, zipping requested files,
 * validating uploaded XML against a schema and re-encoding a UTF-8 upload. Api.Client gives an
 * anonymous client, and Api.Client(Api.SignIn()) gives one that carries a bearer token. The Files
 * helper builds the multipart uploads that both PUT tests send. One test reads the server's log
 * folder under RUN_DIR instead of calling the API.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlertViewerApi.Tests
{
    public class FilesTests
    {
        const string Shipped = "readme.txt";

        /// <summary>
        /// Produces URL-safe Base64: standard Base64 with '=' padding trimmed and '+' and '/'
        /// swapped for '-' and '_', so the result fits in one path segment. For example,
        /// "readme.txt" is 10 bytes, which is 16 Base64 characters ending in "==", so the result
        /// has 14 characters.
        /// </summary>
        static string Base64Url(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        [Fact]
        public void GetFileByPlainAndBase64UrlName()
        {
            var client = Api.Client();
            // Both spellings must resolve to the same file, so every assertion in the loop runs
            // once for each form.
            foreach (var name in new[] { Shipped, Base64Url(Shipped) })
            {
                var response = client.GetAsync("api/v1/files/" + name).Result;
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                // The file must come back as a download (Content-Disposition attachment), not as
                // inline content.
                Assert.Equal("attachment", response.Content.Headers.ContentDisposition.DispositionType);
                Assert.StartsWith("Files in this folder", response.Body());
            }
        }

        [Fact]
        public void UnknownOrClimbingNameIsNotFound()
        {
            var client = Api.Client();
            Assert.Equal(HttpStatusCode.NotFound, client.GetAsync("api/v1/files/nothing-here.txt").Result.StatusCode);
            // The climbing name is Base64Url-encoded so that its dots and slash reach the server
            // intact; the test expects it to be answered exactly like an unknown name.
            Assert.Equal(HttpStatusCode.NotFound, client.GetAsync("api/v1/files/" + Base64Url("../Web.config")).Result.StatusCode);
        }

        [Fact]
        public void FirstRequestIsLoggedAtTheSetVerbosity()
        {
            // scripts/start.sh's first request, GET api/v1/files/ping, logs "Getting file" at level 1 (Web.config's verbosity) before all else
            string logs = Path.Combine(Environment.GetEnvironmentVariable("RUN_DIR"), "www", "logs");
            // Min() picks the lexically first file name in the log folder, and only the first line
            // of that file is checked.
            Assert.Contains("Getting file: ", File.ReadLines(Directory.GetFiles(logs).Min()).First());
        }

        [Fact]
        public void ZipHoldsTheKnownFiles()
        {
            // "missing.txt" does not exist; the request still succeeds and the archive simply
            // leaves that name out.
            var response = Api.Client().PostAsync("api/v1/zip", Api.Json(new { data = new[] { Shipped, "missing.txt" } })).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            using (var zip = new ZipFile(new MemoryStream(response.Content.ReadAsByteArrayAsync().Result)))
            {
                // ZipFile enumerates untyped entries, so they are cast to ZipEntry to read their
                // names; the archive must hold exactly the one shipped file.
                Assert.Equal(new[] { Shipped }, zip.Cast<ZipEntry>().Select(e => e.Name).ToArray());
            }
        }

        /// <summary>
        /// Each text becomes its own file part, named by its index: Files("a", "b") gives part
        /// "file0" with file name "file0.xml" and part "file1" with "file1.xml".
        /// </summary>
        static MultipartFormDataContent Files(params string[] texts)
        {
            var form = new MultipartFormDataContent();
            for (int i = 0; i < texts.Length; i++)
            {
                form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(texts[i])), "file" + i, "file" + i + ".xml");
            }
            return form;
        }

        [Fact]
        public void XmlValidateAnswersPerFile()
        {
            // Validation needs a signed-in client; the last assertion shows that an anonymous
            // client gets 401.
            var client = Api.Client(Api.SignIn());
            var response = client.PutAsync("api/v1/xmlvalidate/note.xsd",
                Files("<note><to>a</to><body>b</body></note>", "<note><body>b</body></note>")).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var results = JArray.Parse(response.Body());
            // The answer is a JSON array with one entry per uploaded file, in upload order; the
            // second note lacks its to element, so its entry is a message other than "OK".
            Assert.Equal("OK", (string)results[0]);
            Assert.NotEqual("OK", (string)results[1]);
            Assert.Equal(HttpStatusCode.Unauthorized, Api.Client().PutAsync("api/v1/xmlvalidate/note.xsd", Files("<note/>")).Result.StatusCode);
        }

        [Fact]
        public void IsoEncodeConvertsUtf8()
        {
            var client = Api.Client(Api.SignIn());
            var response = client.PutAsync("api/v1/isoencode", Files("äöü")).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // ä, ö and ü take two bytes each in UTF-8 and one byte each in ISO-8859-1 (E4, F6,
            // FC), so six bytes in give three bytes out.
            Assert.Equal(new byte[] { 0xE4, 0xF6, 0xFC }, response.Content.ReadAsByteArrayAsync().Result);
            // A multipart body with only a form field and no file part is answered with a 500
            // whose body reads "No files supplied".
            var empty = client.PutAsync("api/v1/isoencode", new MultipartFormDataContent { { new StringContent("x"), "field" } }).Result;
            Assert.Equal(HttpStatusCode.InternalServerError, empty.StatusCode);
            Assert.Contains("No files supplied", empty.Body());
        }
    }
}
