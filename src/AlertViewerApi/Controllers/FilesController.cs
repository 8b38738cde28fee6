/*
 * Serves stored files as downloads, either one at a time by a Base64URL-encoded name or several
 * bundled into a zip built in memory. Both endpoints read the "file-storage-connection" setting.
 * When it is absent, files come from a "files" folder under the configured base path; otherwise
 * they come from the file_storage table over a database connection. getFileStream and getDbStream
 * return null when nothing is found, which GetFile turns into a 404 and GetZip turns into a
 * skipped entry.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.Odbc;
using System.Linq;
using System.Web.Configuration;
using AlertViewerApi.Utilities;
using AlertViewerApi.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using GlobalLoggerNs;

namespace AlertViewerApi.Controllers
{
    public class FilesController : ApiController
    {
        /// <summary>
        /// Reverses Base64URL: it maps '-' and '_' back to '+' and '/', restores the '=' padding
        /// dropped from the end, and decodes the bytes as UTF-8. For example "YWI" (length 3,
        /// remainder 3) becomes "YWI=" and decodes to "ab".
        /// </summary>
        private static string Base64UrlDecode(string input) {

            string output = input.Replace('-', '+').Replace('_', '/');
            switch (output.Length % 4) {
                case 2: output += "=="; break;
                case 3: output += "="; break;
                case 1: output += "==="; break;
            }
            var bytes = Convert.FromBase64String(output);
            return Encoding.UTF8.GetString(bytes);
        }

        // GET: api/v1/files/:path
        [HttpGet]
        [Route("api/v1/files/{path}")]
        public HttpResponseMessage GetFile(string path)
        {
            string pathDecoded;
            // The route segment may be plain text rather than encoded; if decoding throws, the raw
            // segment is used as the file name.
            try {
                pathDecoded = Base64UrlDecode(path);
            }
            catch (Exception e) {
                pathDecoded = path;
            }
            GlobalLogger.log("Getting file: " + pathDecoded, LogLevel.Level.Info);
            string connection = WebConfigurationManager.AppSettings["file-storage-connection"];

            Stream fileStream = null;
            if (connection == null)
            {
                fileStream = getFileStream(pathDecoded);
            }
            else
            {
                fileStream = getDbStream(pathDecoded, connection);
            }

            if (fileStream == null)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
            result.Content = new StreamContent(fileStream);

            string fName;
            try
            {
                // Strips a leading numeric prefix and its underscore from the download name, so
                // "42_report.pdf" or "-12_report.pdf" is offered as "report.pdf". Names without
                // that prefix are unchanged.
                fName = new Regex(@"^-?\d+_").Replace(pathDecoded, "");
            }
            catch (Exception e)
            {
                fName = pathDecoded;
            }
            result.Content.Headers.ContentDisposition =
        new System.Net.Http.Headers.ContentDispositionHeaderValue("attachment");
            result.Content.Headers.ContentDisposition.FileName = fName;
            // FileNameStar carries the encoded form of the same name, which clients use when it
            // contains non-ASCII characters.
            result.Content.Headers.ContentDisposition.FileNameStar = fName;
            result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            result.Content.Headers.ContentLength = fileStream.Length;
            return result;
        }

        /// <summary>
        /// Builds a zip of the names listed under "data" in the JSON body, for example
        /// {"data":["a.txt","b.txt"]}. Unlike GetFile, the names are used as sent, without Base64
        /// decoding. Names that resolve to no file are left out of the archive.
        /// </summary>
        [HttpPost]
        [Route("api/v1/zip")]
        public HttpResponseMessage GetZip([FromBody] JToken paths)
        {

            String connection = WebConfigurationManager.AppSettings["file-storage-connection"];

            Stream outputStream = new MemoryStream();
            var zipOut = new ZipOutputStream(outputStream);
            zipOut.SetLevel(3); //0-9, 9 being the highest level of compression
            
            JArray pathArray = (JArray) paths.SelectToken("data");

            foreach (JToken path in pathArray)
            {
                String pathStr = path.ToString();
                Stream fileStream = null;
                if (connection == null)
                {
                    fileStream = getFileStream(pathStr);
                }
                else
                {
                    fileStream = getDbStream(pathStr, connection);
                }
                if (fileStream == null)
                {
                    continue;
                }

                // Each source stream is disposed once its bytes are copied into its entry, so only
                // one source is open at a time.
                using (fileStream)
                {
                    // CleanName turns the requested path into a relative zip entry name. Every
                    // entry is stamped with the current time.
                    ZipEntry newEntry = new ZipEntry(ZipEntry.CleanName(pathStr));
                    newEntry.DateTime = DateTime.Now;

                    zipOut.PutNextEntry(newEntry);
                    byte[] buffer = new byte[4096];
                    StreamUtils.Copy(fileStream, zipOut, buffer);
                    zipOut.CloseEntry();
                }
            }
            
            // Giving up ownership lets Close write the zip's closing directory without closing the
            // MemoryStream. The stream is then rewound so the response reads it from the first
            // byte.
            zipOut.IsStreamOwner = false;
            zipOut.Close();
            outputStream.Flush();
            outputStream.Seek(0, SeekOrigin.Begin);
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
            result.Content = new StreamContent(outputStream);
            result.Content.Headers.ContentDisposition =
        new System.Net.Http.Headers.ContentDispositionHeaderValue("attachment");
            result.Content.Headers.ContentDisposition.FileName = "archive.zip";
            result.Content.Headers.ContentDisposition.FileNameStar = "archive.zip";
            result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            result.Content.Headers.ContentLength = outputStream.Length;
            return result;
        }
        private Stream getFileStream(string path)
        {
            GlobalLogger.log("Getting file from FS: "+path, LogLevel.Level.Info);
            string bp = WebConfigurationManager.AppSettings["base-path"];
            string filepath = HttpContext.Current.Server.MapPath("~/" + bp + "/files/" + path);
            string filesRoot = HttpContext.Current.Server.MapPath("~/" + bp + "/files/");
            Stream fileStream = null;
            try {
                // The root gets exactly one trailing separator, so a sibling folder such as
                // "files2" fails the prefix test. A requested path whose full form falls outside
                // the root yields null, the same as a missing file.
                string rootFull = Path.GetFullPath(filesRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!Path.GetFullPath(filepath).StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                fileStream = new FileStream(filepath, FileMode.Open, FileAccess.Read);
            }
            catch (Exception e) {
                // Open failures, such as a missing file or denied access, also return null.
                return null;
            }
            
            return fileStream;
        }
        /// <summary>
        /// Reads the data column of the first file_storage row whose filename matches the path and
        /// returns it as a stream, or null when no row matches.
        /// </summary>
        private Stream getDbStream(string path, string connection)
        {
            GlobalLogger.log("Getting file from DB: " + path, LogLevel.Level.Info);
            using (DbConnection conn = ConnectionOpener.openConnectionSync(connection))
            {
                GlobalLogger.log("Connection opened", LogLevel.Level.Debug);
                DbCommand cmd = null;
                // The command type follows the connection type. ODBC binds by position with '?',
                // while any other connection is treated as SQL Server with the named @Name
                // parameter.
                if (conn.GetType() == new OdbcConnection().GetType())
                {
                    cmd = new OdbcCommand("SELECT data from [dbo].[file_storage] where filename = ?");
                    cmd.Connection = (OdbcConnection)conn;
                    ((OdbcCommand)cmd).Parameters.Add("@filename", OdbcType.VarChar).Value = path;
                }
                else
                {
                    cmd = new SqlCommand("SELECT data from [dbo].[file_storage] where filename = @Name");
                    cmd.Connection = (SqlConnection)conn;
                    ((SqlCommand)cmd).Parameters.AddWithValue("@Name", path);
                }

                GlobalLogger.log("Execute reader...", LogLevel.Level.Debug);
                DbDataReader reader = cmd.ExecuteReader();
                GlobalLogger.log("Reader executed", LogLevel.Level.Debug);
                if (!reader.HasRows)
                {
                    return null;
                }
                reader.Read();
                GlobalLogger.log("Read() done", LogLevel.Level.Debug);
                return reader.GetStream(0);
            }
        }
    }
}
