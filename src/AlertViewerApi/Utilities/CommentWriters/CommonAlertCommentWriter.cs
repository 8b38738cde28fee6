using AlertViewerApi.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace AlertViewerApi.Utilities.CommentWriters
{
    public class CommonAlertCommentWriter : AbstractCommentWriter
    {
        public CommonAlertCommentWriter(JToken cfg): base(cfg)
        {

        }
        /// <summary>
        /// The query puts no quotes around text, category, name or path, so the SQL written for
        /// them comes entirely from nullStringEscape; only id and username sit inside N'' literals.
        /// </summary>
        public override JToken writeComment(UserReturnModel user, string id, JToken comment, List<Dictionary<string, string>> savedFiles = null)
        {
            var query = string.Format(@"
		        declare @curdate datetime
		        set @curdate = {2}
                EXEC	[common_storage].[dbo].[InsertAlertComment]
		        @alert_id = N'{0}',
		        @username = N'{1}',
		        @date = @curdate,
		        @text = {3},
                @category = {4}",
                escape(id), escape(user.username), jsonDateToSql((long)comment.SelectToken("date")), nullStringEscape(comment.SelectToken("text")), nullStringEscape(comment.SelectToken("category"))
                );
            // The column is read as "ID" here; a procedure result with no rows makes Rows[0] throw
            // before any attachment row is written.
            long lid = (long)executeQuery(query).Rows[0]["ID"];

            // Attachment rows are written only after the comment row exists, because each one
            // stores lid as its alert_commentid.
            if (savedFiles != null && savedFiles.Count > 0)
            {
                for (int i = 0; i < savedFiles.Count; i++)
                {
                    // Each dictionary must hold "id", "name" and "path"; a missing key throws
                    // KeyNotFoundException and stops the loop, leaving earlier rows written.
                    query = String.Format(@"INSERT INTO [common_storage].[dbo].[avapi_comment_attach_paths]
                                ([id]
                                ,[alert_commentid]
                                ,[name]
                                ,[path])
                            VALUES
                                ({0}
                                ,{1}
                                ,{2}
                                ,{3})", savedFiles[i]["id"], lid, nullStringEscape(savedFiles[i]["name"]), nullStringEscape(savedFiles[i]["path"]));
                    executeQuery(query);
                    // The stored path is written to the table first, and only then replaced in the
                    // caller's dictionary by the full URL that goes back to the client.
                    savedFiles[i]["path"] = Fetchmaps.FetchMaps.makeFullUrl(savedFiles[i]["path"]);
                }

            }
            comment["id"] = lid;
            if (savedFiles != null && savedFiles.Count > 0)
            {
                // Any attachments the incoming comment already carried are replaced by this list.
                comment["attachments"] = JToken.FromObject(savedFiles);
            }
            return comment;
        }

        public override JToken addFiles(UserReturnModel user, string id, JToken comment, string cid, List<Dictionary<string, string>> savedFiles)
        {
            if (savedFiles != null && savedFiles.Count > 0)
            {
                for (int i = 0; i < savedFiles.Count; i++)
                {
                    // cid is written as a quoted string after escape, while writeComment writes
                    // lid as a bare number.
                    var query = String.Format(@"INSERT INTO [common_storage].[dbo].[avapi_comment_attach_paths]
                                ([id]
                                ,[alert_commentid]
                                ,[name]
                                ,[path])
                            VALUES
                                ({0}
                                ,'{1}'
                                ,{2}
                                ,{3})", savedFiles[i]["id"], escape(cid), nullStringEscape(savedFiles[i]["name"]), nullStringEscape(savedFiles[i]["path"]));
                    executeQuery(query);
                    savedFiles[i]["path"] = Fetchmaps.FetchMaps.makeFullUrl(savedFiles[i]["path"]);
                }

            }
            // The comment id becomes the string cid, not the long that writeComment sets.
            comment["id"] = cid;
            // Without an "attachments" key the Union below would have nothing to read, so an empty
            // array is put in first.
            if (comment["attachments"] == null) comment["attachments"] = new JArray();
            // Earlier attachments stay first and new files follow; Union omits any item it treats
            // as equal to one already kept.
            comment["attachments"] = new JArray(comment["attachments"].Union(JArray.FromObject(savedFiles)));
            return comment;
        }

        override public JToken updateComment(UserReturnModel user, string id, JToken comment)
        {
            // Alert comments cannot be edited through this writer.
            throw new NotSupportedException();
        }

        override public JToken changeInquiry(UserReturnModel user, string id, JToken inquiry)
        {
            throw new NotSupportedException();
        }
    }
}
