/*
 * Writes comments and their file attachments for virtual client business cases with no anonymous
 * path: writeComment and updateComment take the username from the UserReturnModel, so a user is
 * required. writeComment inserts through InsertVirtualClientComment, takes the returned ID, links
 * each saved file through virtual_client_commentid, and returns the mutated comment token with its
 * id and attachments. Text, file names and paths go through escape and are wrapped in quotes
 * inside the SQL text, while ids and the username go through nullStringEscape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlertViewerApi.Models;
using AlertViewerApi.Utilities;
using Fetchmaps;
using Newtonsoft.Json.Linq;

namespace AlertViewerApi.Utilities.CommentWriters
{
    public class VirtualClientCommentWriter : AbstractCommentWriter
    {
        public VirtualClientCommentWriter(JToken cfg) : base(cfg) { }

        public override JToken writeComment(UserReturnModel user, string id, JToken comment, List<Dictionary<string, string>> savedFiles = null)
        {
            // The text is placed inside N'...' after escape, so it is sent as a Unicode literal;
            // the payload must carry a numeric date, which goes through a variable as EXEC
            // requires.
            string query = string.Format(@"
                declare @curdate2 datetime
		        set @curdate2 = {2}

                EXEC	[staging_namecheck].[dbo].[InsertVirtualClientComment]
		        @businesscaseid = {0},
		        @username = {1},
		        @date = @curdate2,
		        @text = N'{3}'",
                nullStringEscape(id),
                nullStringEscape(user.username),
                jsonDateToSql((long)comment.SelectToken("date")),
                escape((string)comment.SelectToken("text"))
                );

            // The ID from the procedure's first row keys the attachment rows below.
            long cid = (long)executeQuery(query).Rows[0]["ID"];

            if (savedFiles != null && savedFiles.Count > 0)
            {
                for (int i = 0; i < savedFiles.Count; i++)
                {
                    query = string.Format(
                            @"INSERT INTO [staging_namecheck].[dbo].[comment_attach_paths]
                                ([id]
                                ,[virtual_client_commentid]
                                ,[name]
                                ,[path])
                            VALUES
                                ({0}
                                ,{1}
                                ,'{2}'
                                ,'{3}')",
                          savedFiles[i]["id"],
                          cid,
                          escape(savedFiles[i]["name"]),
                          escape(savedFiles[i]["path"]));

                    executeQuery(query);
                    // Only the full URL is returned for each file; no shortpath copy is kept,
                    // unlike in the process writer.
                    savedFiles[i]["path"] = FetchMaps.makeFullUrl(savedFiles[i]["path"]);
                }
            }

           

            comment["id"] = cid;

            if (savedFiles != null && savedFiles.Count > 0)
            {
                comment["attachments"] = JToken.FromObject(savedFiles);
            }

            return comment;
        }

        /// <summary>
        /// Links files to an existing comment whose id comes in as a string, then appends them
        /// after any attachments the token already holds.
        /// </summary>
        public override JToken addFiles(UserReturnModel user, string id, JToken comment, string cid, List<Dictionary<string, string>> savedFiles)
        {
            if (savedFiles != null && savedFiles.Count > 0)
            {
                for (int i = 0; i < savedFiles.Count; i++)
                {
                    string query = string.Format(
                            @"INSERT INTO [staging_namecheck].[dbo].[comment_attach_paths]
                                ([id]
                                ,[virtual_client_commentid]
                                ,[name]
                                ,[path])
                            VALUES
                                ({0}
                                ,{1}
                                ,'{2}'
                                ,'{3}')",
                          savedFiles[i]["id"],
                          nullStringEscape(cid),
                          escape(savedFiles[i]["name"]),
                          escape(savedFiles[i]["path"]));

                    executeQuery(query);
                    savedFiles[i]["path"] = FetchMaps.makeFullUrl(savedFiles[i]["path"]);
                }
            }

            comment["id"] = cid;

            // An empty array gives the Union below a starting point when the comment had no
            // attachments.
            if (comment["attachments"] == null)
            {
                comment["attachments"] = new JArray();
            }

            comment["attachments"] = new JArray(((JArray)comment["attachments"]).Union(JArray.FromObject(savedFiles)));

            return comment;
        }

        public override JToken changeInquiry(UserReturnModel user, string id, JToken inquiry)
        {
            throw new NotImplementedException();
        }


        /// <summary>
        /// Rewrites the comment named by the payload's id with the current user, date and text
        /// through UpdateVirtualClientComment, then returns the same token unchanged.
        /// </summary>
        public override JToken updateComment(UserReturnModel user, string id, JToken comment)
        {
            string query = string.Format(@"
                declare @curdate2 datetime
		        set @curdate2 = {2}

                EXEC	[staging_namecheck].[dbo].[UpdateVirtualClientComment]
		        @commentid = {0},
		        @username = {1},
		        @date = @curdate2,
		        @text = N'{3}'",
       nullStringEscape(comment["id"]),
        nullStringEscape(user.username),
        jsonDateToSql((long)comment.SelectToken("date")),
        escape((string)comment.SelectToken("text"))
        );

            executeQuery(query);

            return comment;
        }
    }
}
