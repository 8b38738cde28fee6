/*
 * Stores comments and attachments for MROS list entries in the staging_namecheck database.
 * writeComment calls InsertMrosListComment, reads the new comment id from the returned row and
 * links each saved file to it. addFiles links files to an existing comment id. Here every text
 * value goes through escape and is wrapped in quotes, instead of being passed through
 * nullStringEscape as the other writers do.
 */
namespace AlertViewerApi.Utilities.CommentWriters {
    using Fetchmaps;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using AlertViewerApi.Models;
    using Newtonsoft.Json.Linq;

    public class MrosListCommentWriter : AbstractCommentWriter {
        public MrosListCommentWriter(JToken cfg) : base(cfg) {

	    }

        /// <summary>
        /// The entry id is passed as given, with no prefix stripping. The text is cast to string
        /// and quoted as N'...', and the date must be numeric.
        /// </summary>
        public override JToken writeComment(UserReturnModel user, string id, JToken comment, List<Dictionary<string, string>> savedFiles = null) {
            String query = string.Format(@"
                declare @curdate2 datetime
		        set @curdate2 = {2}

                EXEC	[staging_namecheck].[dbo].[InsertMrosListComment]
		        @mrosid_id = N'{0}',
		        @username = N'{1}',
		        @date = @curdate2,
		        @text = N'{3}'", escape(id), escape(user.username), jsonDateToSql((long)comment.SelectToken("date")), escape((string)comment.SelectToken("text")));
            // The result column is read as id here. The first row's value must unbox to long.
            long cid = (long)executeQuery(query).Rows[0]["id"];

            if (savedFiles != null && savedFiles.Count > 0) {
                for (int i = 0; i < savedFiles.Count; i++) {
                    // Name and path are quoted with plain '...' rather than N'...'. Each row is
                    // linked to its comment through the avapi_mros_commentid column.
                    query = String.Format(@"INSERT INTO [staging_namecheck].[dbo].[comment_attach_paths]
                                ([id]
                                ,[avapi_mros_commentid]
                                ,[name]
                                ,[path])
                            VALUES
                                ({0}
                                ,{1}
                                ,'{2}'
                                ,'{3}')",
                                long.Parse(savedFiles[i]["id"]), cid, escape(savedFiles[i]["name"]), escape(savedFiles[i]["path"]));
                    executeQuery(query);
                    // The path is rewritten after the insert, so the stored path stays as supplied
                    // and only the returned data carries the full URL.
                    savedFiles[i]["path"] = FetchMaps.makeFullUrl(savedFiles[i]["path"]);
                }
            }
            comment["id"] = cid;
            if (savedFiles != null && savedFiles.Count > 0) {
                comment["attachments"] = JToken.FromObject(savedFiles);
            }
            return comment;
        }

        /// <summary>
        /// cid must be numeric text. It is parsed for each insert and written back unchanged as a
        /// string.
        /// </summary>
        public override JToken addFiles(UserReturnModel user, string id, JToken comment, String cid, List<Dictionary<string, string>> savedFiles) {
            if (savedFiles != null && savedFiles.Count > 0) {
                for (int i = 0; i < savedFiles.Count; i++) {
                    String query = String.Format(@"INSERT INTO [staging_namecheck].[dbo].[comment_attach_paths]
                                ([id]
                                ,[avapi_mros_commentid]
                                ,[name]
                                ,[path])
                            VALUES
                                ({0}
                                ,{1}
                                ,'{2}'
                                ,'{3}')",
                                long.Parse(savedFiles[i]["id"]), long.Parse(cid), escape(savedFiles[i]["name"]), escape(savedFiles[i]["path"]));
                    executeQuery(query);
                    savedFiles[i]["path"] = FetchMaps.makeFullUrl(savedFiles[i]["path"]);
                }
            }
            comment["id"] = cid;
            if (comment["attachments"] == null) {
                comment["attachments"] = new JArray();
            }
            // Attachments already on the token stay first and the newly saved files follow.
            comment["attachments"] = new JArray(comment["attachments"].Union(JArray.FromObject(savedFiles)));
            return comment;
        }

        /// <summary>
        /// Editing comments and changing inquiries both throw NotSupportedException for MROS list
        /// entries.
        /// </summary>
        override public JToken updateComment(UserReturnModel user, string id, JToken comment)
        {
            throw new NotSupportedException();
        }

        override public JToken changeInquiry(UserReturnModel user, string id, JToken inquiry)
        {
            throw new NotSupportedException();
        }
    }
}
