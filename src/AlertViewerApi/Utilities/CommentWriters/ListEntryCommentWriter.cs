/*
 * Writes comments and attachments for whitelist and other-list entries into the staging_namecheck
 * database, choosing procedures and columns from the prefix of the entry id. The private helpers
 * split an id such as WL_42 into a type word, which is placed inside procedure and column names,
 * and the bare id, which is passed to the procedure. writeComment inserts the comment and then its
 * files, and addFiles attaches files to an existing comment.
 */
namespace AlertViewerApi.Utilities.CommentWriters {
    using Fetchmaps;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using AlertViewerApi.Models;
    using Newtonsoft.Json.Linq;

    public class ListEntryCommentWriter : AbstractCommentWriter {
        public ListEntryCommentWriter(JToken cfg) : base(cfg) {

	    }
        /// <summary>
        /// WL_ is tested first, so OTH_ is checked only when the first three characters differ. An
        /// id shorter than three characters, or exactly three characters that are not WL_, makes
        /// Substring throw ArgumentOutOfRangeException. Any other prefix yields an empty string.
        /// </summary>
        private String getSubstTypeFromId(String id) {
            if (id.Substring(0, 3) == "WL_") {
                return "whitelist";
            } else if(id.Substring(0, 4) == "OTH_") {
                return "otherlist";
            }
            return "";
        }

        /// <summary>
        /// For WL_42 this returns 42, and for OTH_7 it returns 7. An unknown prefix returns an
        /// empty string, not the id itself.
        /// </summary>
        private String getCleanIdFromId(String id) {
            if (id.Substring(0, 3) == "WL_") {
                return id.Substring(3);
            } else if (id.Substring(0, 4) == "OTH_") {
                return id.Substring(4);
            }
            return "";
        }

        private String getIdPrefix(String id) {
            if (id.Substring(0, 3) == "WL_") {
                return "WL_";
            } else if (id.Substring(0, 4) == "OTH_") {
                return "OTH_";
            }
            return "";
        }

        public override JToken writeComment(UserReturnModel user, string id, JToken comment, List<Dictionary<string, string>> savedFiles = null) {
            String substType = getSubstTypeFromId(id);
            String cleanId = getCleanIdFromId(id);
            String query = string.Format(@"
		        declare @curdate datetime
		        set @curdate = {2}
                EXEC	[staging_namecheck].[dbo].[Insert{4}Comment]
		        @{4}_id = N'{0}',
		        @username = N'{1}',
		        @date = @curdate,
		        @text = {3}",
                    escape(cleanId), escape(user.username), jsonDateToSql((long)comment.SelectToken("date")), nullStringEscape(comment.SelectToken("text")), substType);
            long cid = (long)executeQuery(query).Rows[0]["ID"];
            if (savedFiles != null && savedFiles.Count > 0) {
                for (int i = 0; i < savedFiles.Count; i++) {
                    // The same type word selects the link column, for example whitelist_commentid,
                    // so each file row points to the right kind of comment.
                    query = String.Format(@"INSERT INTO [staging_namecheck].[dbo].[comment_attach_paths]
                                ([id]
                                ,[{4}_commentid]
                                ,[name]
                                ,[path])
                            VALUES
                                ({0}
                                ,{1}
                                ,{2}
                                ,{3})",
                                long.Parse(savedFiles[i]["id"]), cid, nullStringEscape(savedFiles[i]["name"]), nullStringEscape(savedFiles[i]["path"]), substType);
                    executeQuery(query);
                    // The path is rewritten only after its row is inserted, so the table keeps the
                    // path as supplied and the returned attachments show the full URL.
                    savedFiles[i]["path"] = FetchMaps.makeFullUrl(savedFiles[i]["path"]);
                }
            }
            comment["id"] = cid;
            if (savedFiles != null && savedFiles.Count > 0) {
                comment["attachments"] = JToken.FromObject(savedFiles);
            }
            return comment;
        }

        public override JToken addFiles(UserReturnModel user, string id, JToken comment, String cid, List<Dictionary<string, string>> savedFiles) {
            // Only the type word is needed here, because the comment id comes from cid. long.Parse
            // throws on a non-numeric cid or file id.
            String substType = getSubstTypeFromId(id);
            if (savedFiles != null && savedFiles.Count > 0) {
                for (int i = 0; i < savedFiles.Count; i++) {
                    String query = String.Format(@"INSERT INTO [staging_namecheck].[dbo].[comment_attach_paths]
                                ([id]
                                ,[{4}_commentid]
                                ,[name]
                                ,[path])
                            VALUES
                                ({0}
                                ,{1}
                                ,{2}
                                ,{3})",
                                long.Parse(savedFiles[i]["id"]), long.Parse(cid), nullStringEscape(savedFiles[i]["name"]), nullStringEscape(savedFiles[i]["path"]), substType);
                    executeQuery(query);
                    savedFiles[i]["path"] = FetchMaps.makeFullUrl(savedFiles[i]["path"]);
                }
            }
            // The id is written back as the caller's string. Existing attachments stay first and
            // the new files follow.
            comment["id"] = cid;
            if (comment["attachments"] == null) {
                comment["attachments"] = new JArray();
            }
            comment["attachments"] = new JArray(comment["attachments"].Union(JArray.FromObject(savedFiles)));
            return comment;
        }

        /// <summary>
        /// Editing comments and changing inquiries both throw NotSupportedException for list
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
