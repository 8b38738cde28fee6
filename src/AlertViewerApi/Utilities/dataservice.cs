/*
 * Defines the operations each data source subclass must implement: listing, counting, fetching,
 * updating, blocking and deleting items, plus comments, inquiries, creation and CSV specs, all
 * scoped by user and type. It also gives subclasses two shared helpers. saveFiles stores uploaded
 * files either on disk below basePath or in a file_storage database table, depending on one app
 * setting. merge applies a JSON change set onto an item in place.
 */
namespace AlertViewerApi.Utilities
{
    using AlertViewerApi.Authorization;
    using AlertViewerApi.Controllers;
    using AlertViewerApi.Helpers;
    using AlertViewerApi.Models;
    using AlertViewerApi.Models.DataContext;
    using CsvHelper;
    using GlobalLoggerNs;
    using Microsoft.AspNet.Identity;
    using Microsoft.AspNet.Identity.EntityFramework;
    using Microsoft.AspNet.Identity.Owin;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Owin;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Data.Entity;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Net.Http;
    using System.Net.Mail;
    using System.Web;
    using System.Web.Configuration;
    using ICSharpCode.SharpZipLib.Zip;
    using ICSharpCode.SharpZipLib.Core;
    using System.Dynamic;
    using System.Data.Odbc;
    using System.Data.SqlClient;

    public abstract class DataService
    {
        /// <summary>
        /// Folder below the web application root, used for disk storage as ~/basePath/files/;
        /// subclasses must set it before saveFiles writes to disk.
        /// </summary>
        protected string basePath;
        // structure specific methods
        public abstract void Reset();
        public abstract object[] getList(UserReturnModel user, string type, string sort, string filter, int from, int to, bool csv = false);
        public abstract int getListLength(UserReturnModel user, string type, string filter);
        // element-specific methods
        public abstract JToken getItem(UserReturnModel user, string type, string id, string filter = null);
        public abstract JToken updateItem(UserReturnModel user, string type, string id, JToken changes);
        public abstract JToken updateItems(UserReturnModel user, string type, string filter, JToken changes);
        public abstract void deleteItems(UserReturnModel user, string type, string[] ids);
        public abstract void addBlock(UserReturnModel user, string type, string[] ids, bool fakeBlock);
        public abstract void deleteBlock(UserReturnModel user, string type, string[] ids);

        public abstract JToken addComment(UserReturnModel user, string type, string id, JToken comment, List<System.Web.HttpPostedFile> files, string downloadEndpointUrl);

        public abstract JToken updateComment(UserReturnModel user, string type, string id, JToken comment);

        public abstract JToken addInquiry(UserReturnModel user, string type, string id, JToken inquiry);

        public abstract JToken addCommentFiles(UserReturnModel user, string type, string id, string cid, List<System.Web.HttpPostedFile> files, string downloadEndpointUrl, string key = null);

        public abstract void create(UserReturnModel user, string type, JToken newObject);

        public abstract JToken getCsvSpec(string type);

        // helper methods
        protected List<Dictionary<string, string>> saveFiles(List<HttpPostedFile> files, string downloadEndpointUrl)
        {
            // The setting is read once, so all files in one call go to the same store: disk when
            // the setting is absent, otherwise the database connection it names. Results keep the
            // input order, and an empty list gives an empty result.
            string db_conn = WebConfigurationManager.AppSettings["file-storage-connection"];
            List<Dictionary<string, string>> outputs = new List<Dictionary<string, string>>();
            for (int i = 0; i < files.Count; i++)
            {
                HttpPostedFile file = files[i];
                if (db_conn == null)
                {
                    outputs.Add(saveOneFile_file(file, downloadEndpointUrl));
                }
                else
                {
                    outputs.Add(saveOneFile_db(file, downloadEndpointUrl, db_conn));
                }
            }
            return outputs;
        }

        private Dictionary<string, string> saveOneFile_file(HttpPostedFile file, string downloadEndpointUrl)
        {
            // The id is the posted file object's hash code and prefixes the stored name, so a.txt
            // is saved as, for example, 12345_a.txt; Path.GetFileName drops any folder part of the
            // client's name.
            string file_id = file.GetHashCode().ToString();
            string path = file_id + "_" + Path.GetFileName(file.FileName);
            string baseDir = Path.GetFullPath(HttpContext.Current.Server.MapPath("~/" + basePath + "/files/"));
            // A trailing separator is added so the StartsWith test below cannot match a sibling
            // folder whose name merely begins with files.
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }
            string savePath = Path.GetFullPath(Path.Combine(baseDir, path));
            // Names that resolve outside baseDir are rejected with ArgumentException before
            // anything is written.
            if (!savePath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Invalid file name: " + file.FileName);
            }
            file.SaveAs(savePath);
            Dictionary<string, string> result = new Dictionary<string, string>();
            result.Add("id", file_id);
            result.Add("name", file.FileName);
            // path is the bare stored name, or downloadEndpointUrl + "/" + that name when an
            // endpoint is given.
            if (downloadEndpointUrl == null)
            {
                result.Add("path", path);
            }
            else
            {
                result.Add("path", downloadEndpointUrl + "/" + path);
            }
            return result;
        }
        
        private Dictionary<string, string> saveOneFile_db(HttpPostedFile file, string downloadEndpointUrl, string connection)
        {
            GlobalLogger.log("Writing file to DB: " + file.FileName, GlobalLogger.CRITICAL, this);
            DbConnection conn = ConnectionOpener.openConnectionSync(connection);
            GlobalLogger.log("Connection opened", GlobalLogger.VERBOSE, this);
            DbCommand command = null;
            // The whole upload is read into memory, and the length is cast to int, so the stream
            // must fit in an int-sized array.
            byte[] data = new BinaryReader(file.InputStream).ReadBytes((int)file.InputStream.Length);
            if (conn.GetType() == new OdbcConnection().GetType())
            {
                // Inside one transaction, the batch inserts the row and returns its new id and
                // filename by way of OUTPUT into a table variable.
                command = new OdbcCommand(@"
                    BEGIN TRANSACTION
                    DECLARE @OutputTbl TABLE (id bigint, filename varchar(1000))

                    INSERT INTO [dbo].[file_storage] (name, data)
                    OUTPUT INSERTED.id, INSERTED.filename INTO @OutputTbl(id, filename)
                    VALUES (?, ?)

                    SELECT id, filename from @OutputTbl
                    COMMIT TRANSACTION");
                // ODBC binds ? markers by position, so the two Add calls must stay in VALUES
                // order, name then data; the @Name and @Data labels play no part in matching.
                command.Connection = (OdbcConnection)conn;
                ((OdbcCommand)command).Parameters.Add("@Name", OdbcType.VarChar).Value = file.FileName;
                ((OdbcCommand)command).Parameters.Add("@Data", OdbcType.VarBinary).Value = data;
            }
            else
            {
                command = new SqlCommand(@"
                    BEGIN TRANSACTION
                    DECLARE @OutputTbl TABLE (id bigint, filename varchar(1000))

                    INSERT INTO [dbo].[file_storage] (name, data) 
                    OUTPUT INSERTED.id, INSERTED.filename INTO @OutputTbl(id, filename)
                    VALUES (@Name, @Data)

                    SELECT id, filename from @OutputTbl
                    COMMIT TRANSACTION");
                // SqlClient binds @Name and @Data by name.
                command.Connection = (SqlConnection)conn;
                ((SqlCommand)command).Parameters.AddWithValue("@Name", file.FileName);
                ((SqlCommand)command).Parameters.AddWithValue("@Data", data);
            }
            string path;
            long fileId;
            try
            {
                DbDataReader rdr = command.ExecuteReader();
                DataTable dt = new DataTable();
                dt.Load(rdr);
                // The first returned row supplies the result; id must come back as bigint for the
                // long cast, and path is the database's filename value rather than a URL.
                path = (string)dt.Rows[0]["filename"];
                fileId = (long)dt.Rows[0]["id"];
            }
            finally
            {
                // Closes the connection even when the insert or the read throws; the exception
                // still propagates.
                conn.Close();
            }
            GlobalLogger.log("Writing file: done", GlobalLogger.VERBOSE, this);
            return new Dictionary<string, string>() { { "id", fileId.ToString() }, { "name", file.FileName }, { "path", path } };
        }

        /// <summary>
        /// Merges changes into item in place and returns the same instance. By default, arrays in
        /// changes replace those in item, e.g. {a:1,t:[x]} merged with {t:[y],b:2} becomes
        /// {a:1,t:[y],b:2}. If item is not a JObject or the merge throws, the exception is dropped
        /// and item is returned as it stands.
        /// </summary>
        public static JToken merge(JToken item, JToken changes, MergeArrayHandling arrayHandling = MergeArrayHandling.Replace)
        {
            try
            {
                ((JObject)item).Merge(changes as JObject, new JsonMergeSettings { MergeArrayHandling = arrayHandling });
            }
            catch (Exception)
            {
            }
            return item;
        }
    }
}
