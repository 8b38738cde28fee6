/*
 * Stores audit comments and their file attachments through SQL built with String.Format, and
 * returns the comment JSON with ids and attachment URLs filled in. writeComment runs
 * InsertAuditComment, reads the new comment id from the first result row, and records each saved
 * file against that id. It then swaps each file's stored path for a full URL before putting the
 * list on the comment. addFiles does the same attachment step for an existing comment id and
 * merges the new files with attachments already on the comment. Updating comments and changing
 * inquiries throw NotSupportedException.
 */
using AlertViewerApi.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace AlertViewerApi.Utilities.CommentWriters
{
    public class AuditCommentWriter : AbstractCommentWriter
    {
        public AuditCommentWriter(JToken cfg): base(cfg)
        {

        }
        /// <summary>
        /// comment needs a "date" that casts to long and a "text"; the converted date goes into the
        /// set statement without quotes, while id, username and text sit inside N'' literals after
        /// passing through escape.
        /// </summary>
        public override JToken writeComment(UserReturnModel user, string id, JToken comment, List<Dictionary<string, string>> savedFiles = null)
        {
            var query = String.Format(@"
                declare @curdate2 datetime
		        set @curdate2 = {2}

                EXEC	[staging_namecheck].[dbo].[InsertAuditComment]
		        @audit_id = N'{0}',
		        @username = N'{1}',
		        @date = @curdate2,
		        @text = N'{3}'",
                 escape(id), escape(user.username), jsonDateToSql((long)comment.SelectToken("date")), escape((string)comment.SelectToken("text"))
                );
            // The procedure must return at least one row whose "id" column holds a 64-bit integer;
            // with no rows Rows[0] throws, so no attachment rows are written.
            long lid = (long)executeQuery(query).Rows[0]["id"];

            if (savedFiles != null && savedFiles.Count > 0)
            {
                for (int i = 0; i < savedFiles.Count; i++)
                {
                    // Each dictionary needs "id", "name" and "path" keys or the indexer throws
                    // KeyNotFoundException; the id value is written without quotes.
                    query = String.Format(@"INSERT INTO [staging_namecheck].[dbo].[comment_attach_paths]
                                ([id]
                                ,[avapi_audit_commentid]
                                ,[name]
                                ,[path])
                            VALUES
                                ({0}
                                ,{1}
                                ,'{2}'
                                ,'{3}')", savedFiles[i]["id"], lid, escape(savedFiles[i]["name"]), escape(savedFiles[i]["path"]));
                    executeQuery(query);
                    // The path is rewritten only after its insert, so the table keeps the stored
                    // form while the caller's list, changed in place, carries the full URL back to
                    // the client.
                    savedFiles[i]["path"] = Fetchmaps.FetchMaps.makeFullUrl(savedFiles[i]["path"]);
                }

            }
            comment["id"] = lid;
            if (savedFiles != null && savedFiles.Count > 0)
            {
                // Any attachments already on the incoming comment are replaced by this list.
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
                    // The comment id here is the caller's cid string, written inside quotes after
                    // escape rather than as a bare number.
                    var query = String.Format(@"INSERT INTO [staging_namecheck].[dbo].[comment_attach_paths]
                                ([id]
                                ,[avapi_audit_commentid]
                                ,[name]
                                ,[path])
                            VALUES
                                ({0}
                                ,'{1}'
                                ,'{2}'
                                ,'{3}')", savedFiles[i]["id"], escape(cid), escape(savedFiles[i]["name"]), escape(savedFiles[i]["path"]));
                    executeQuery(query);
                    savedFiles[i]["path"] = Fetchmaps.FetchMaps.makeFullUrl(savedFiles[i]["path"]);
                }

            }
            // writeComment stores a long here, but this path stores the string cid.
            comment["id"] = cid;
            // A comment with no "attachments" key gets an empty array first, so the Union below
            // has a source to read.
            if (comment["attachments"] == null) comment["attachments"] = new JArray();
            // Existing attachments come first and the new files follow; Union leaves out any item
            // it finds equal to one already taken.
            comment["attachments"] = new JArray(comment["attachments"].Union(JArray.FromObject(savedFiles)));
            return comment;
        }

        override public JToken updateComment(UserReturnModel user, string id, JToken comment)
        {
            // Audit comments cannot be edited through this writer.
            throw new NotSupportedException();
        }

        override public JToken changeInquiry(UserReturnModel user, string id, JToken inquiry)
        {
            throw new NotSupportedException();
        }
    }
}
