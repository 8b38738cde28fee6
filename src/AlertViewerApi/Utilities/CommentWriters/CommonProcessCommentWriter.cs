/*
 * Stores comments, file attachments and inquiries for a process in the common_storage database by
 * building T-SQL text and running it through the inherited executeQuery. writeComment calls a
 * stored procedure that returns the new comment's ID, then records each saved file against that
 * ID. addFiles records files against an existing comment ID. changeInquiry sends an inquiry to an
 * insert or an update depending on whether it already has an id. Each comment method also rewrites
 * the path in the caller's savedFiles dictionaries and returns the token it was given, with the
 * results written into it.
 */
namespace AlertViewerApi.Utilities.CommentWriters {
    using Fetchmaps;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using AlertViewerApi.Models;
    using Newtonsoft.Json.Linq;

    public class CommonProcessCommentWriter : AbstractCommentWriter {
        public CommonProcessCommentWriter(JToken cfg) : base(cfg) {

	    }

        public override JToken writeComment(UserReturnModel user, string id, JToken comment, List<Dictionary<string, string>> savedFiles = null) {
            String query = string.Format(@"
		        declare @curdate datetime
		        set @curdate = {2}
                EXEC	[common_storage].[dbo].[InsertProcessComment]
		        @process_id = N'{0}',
		        @username = N'{1}',
		        @date = @curdate,
		        @text = {3},
                @step = {4},
                @category = {5}",
                    escape(id), escape(user.username), jsonDateToSql((long)comment.SelectToken("date")), nullStringEscape(comment.SelectToken("text")),
                    nullStringEscape(comment.SelectToken("step")), nullStringEscape(comment.SelectToken("category")));

            // The procedure must return a first row with an ID column holding a 64-bit integer. An
            // empty result throws on Rows[0], and any other numeric type fails the unboxing cast
            // to long.
            long cid = (long)executeQuery(query).Rows[0]["ID"];

            // Each file dictionary needs id, name and path keys, and its id must parse as a long.
            // Attachment ids come from the caller, not from the database.
            if (savedFiles != null && savedFiles.Count > 0) {
                for (int i = 0; i < savedFiles.Count; i++) {
                    query = String.Format(@"INSERT INTO [common_storage].[dbo].[avapi_comment_attach_paths]
                                ([id]
                                ,[process_commentid]
                                ,[name]
                                ,[path])
                            VALUES
                                ({0}
                                ,{1}
                                ,{2}
                                ,{3})",
                                long.Parse(savedFiles[i]["id"]), cid, nullStringEscape(savedFiles[i]["name"]), nullStringEscape(savedFiles[i]["path"]));
                    executeQuery(query);
                    // This runs after the insert, so the table keeps the path as supplied while
                    // the caller's dictionary, and so the returned attachments, hold the full URL.
                    savedFiles[i]["path"] = FetchMaps.makeFullUrl(savedFiles[i]["path"]);
                }
            }
            // The new id is set as a number. With no files, any existing attachments on the token
            // stay; otherwise they are replaced by the saved file list.
            comment["id"] = cid;
            if (savedFiles != null && savedFiles.Count > 0) {
                comment["attachments"] = JToken.FromObject(savedFiles);
            }
            return comment;
        }

        /// <summary>
        /// Attaches files to a comment that is already stored, whose id arrives as the string cid.
        /// long.Parse throws FormatException on non-numeric text before that row is inserted.
        /// </summary>
        public override JToken addFiles(UserReturnModel user, string id, JToken comment, String cid, List<Dictionary<string, string>> savedFiles) {
            if (savedFiles != null && savedFiles.Count > 0) {
                for (int i = 0; i < savedFiles.Count; i++) {
                    String query = String.Format(@"INSERT INTO [common_storage].[dbo].[avapi_comment_attach_paths]
                                ([id]
                                ,[process_commentid]
                                ,[name]
                                ,[path])
                            VALUES
                                ({0}
                                ,{1}
                                ,{2}
                                ,{3})",
                                long.Parse(savedFiles[i]["id"]), long.Parse(cid), nullStringEscape(savedFiles[i]["name"]), nullStringEscape(savedFiles[i]["path"]));
                    executeQuery(query);
                    savedFiles[i]["path"] = FetchMaps.makeFullUrl(savedFiles[i]["path"]);
                }
            }
            // Unlike writeComment, this writes the id back as the caller's string, not a number.
            comment["id"] = cid;
            if (comment["attachments"] == null) {
                comment["attachments"] = new JArray();
            }
            // Union keeps the existing attachments first and adds the newly saved files after
            // them.
            comment["attachments"] = new JArray(comment["attachments"].Union(JArray.FromObject(savedFiles)));
            return comment;
        }

        /// <summary>
        /// An inquiry with no id token is inserted, and the generated id is written into it. One
        /// that has an id is updated. The same token is returned either way, so it carries a new id
        /// only after an insert.
        /// </summary>
        public override JToken changeInquiry(UserReturnModel user, string id, JToken inquiry) {
            if (inquiry.SelectToken("id") == null) {
                addInquiry(user, id, inquiry);
            }else{
                updateInquiry(user, id, inquiry);
            }
            return inquiry;
        }

        /// <summary>
        /// Date and deadline must both be numeric, and each is assigned to its own variable before
        /// the EXEC.
        /// </summary>
        private void addInquiry(UserReturnModel user, string id, JToken inquiry) {
            String query = string.Format(@"
		        declare @curdate2 datetime
		        set @curdate2 = {2}
		        declare @curdate3 datetime
		        set @curdate3 = {3}

                EXEC	[common_storage].[dbo].[InsertProcessInquiry]
		        @process_id = N'{0}',
		        @sender_username = N'{1}',
		        @date = @curdate2,
		        @deadline = @curdate3,
		        @text = {4},
                @status = {5}",
                    escape(id), escape(user.username), jsonDateToSql((long)inquiry.SelectToken("date")), jsonDateToSql((long)inquiry.SelectToken("deadline")), nullStringEscape(inquiry.SelectToken("text")),
                    nullStringEscape(inquiry.SelectToken("status")));
            // The new id is stored on the token before the child rows are built, and every later
            // insert uses it as inquiry_id.
            long iid = (long)executeQuery(query).Rows[0]["ID"];
            inquiry["id"] = iid;
            // Child inserts are joined into one batch and sent in a single executeQuery call after
            // the loops.
            query = "";
            // recipients is required: a missing token casts to null and the foreach throws.
            // questions and comments below are optional.
            foreach (JToken recipient in (JArray)inquiry.SelectToken("recipients")) {
                query += string.Format(@"INSERT INTO [common_storage].[dbo].[avapi_inquiry_recipients]
                           ([inquiry_id]
                           ,[username])
                     VALUES
                           ({0}
                           ,{1})
                    ", iid, nullStringEscape(recipient.SelectToken("username")));
            }
            if (inquiry.SelectToken("questions") != null) {
                foreach (JToken question in (JArray)inquiry.SelectToken("questions")) {
                    // Document fields are read through the nested doc object. If doc or one of its
                    // fields is absent, SelectToken yields null, and that null is what
                    // nullStringEscape receives.
                    query += string.Format(@"INSERT INTO [common_storage].[dbo].[avapi_inquiry_questions]
                           ([inquiry_id]
                           ,[text]
                           ,[doc_id]
                           ,[doc_name]
                           ,[doc_path])
                     VALUES
                           ({0}
                           ,{1}
                           ,{2}
                           ,{3}
                           ,{4})
                    ", iid, nullStringEscape(question.SelectToken("text")), nullStringEscape(question.SelectToken("doc.id")),
                        nullStringEscape(question.SelectToken("doc.name")), nullStringEscape(question.SelectToken("doc.path")));
                }
            }
            if (inquiry.SelectToken("comments") != null) {
                foreach (JToken comment in (JArray)inquiry.SelectToken("comments")) {
                    // The author comes from each comment's nested user.username, not from the user
                    // argument.
                    query += string.Format(@"INSERT INTO [common_storage].[dbo].[avapi_inquiry_comments]
                           ([inquiry_id]
                           ,[text]
                           ,[username])
                     VALUES
                           ({0}
                           ,{1}
                           ,{2})
                    ", iid, nullStringEscape(comment.SelectToken("text")), nullStringEscape(comment.SelectToken("user.username")));
                }
            }
            executeQuery(query);
        }

        /// <summary>
        /// This only adds to an existing inquiry. It may change status and inserts questions and
        /// comments that have no id yet. Recipients, dates and text are not touched, and nothing is
        /// deleted.
        /// </summary>
        private void updateInquiry(UserReturnModel user, string id, JToken inquiry) {
            String query = "";
            // Parsing to long and back makes a non-numeric id throw FormatException before any SQL
            // is built, and leaves only digits in the statements.
            String iid = long.Parse(inquiry.SelectToken("id").ToString()).ToString();
            if (inquiry.SelectToken("status") != null) {
                query += string.Format(@"UPDATE [common_storage].[dbo].[avapi_inquiry]
                       SET [status] = {0}
                     WHERE id = {1}
                    ", nullStringEscape(inquiry.SelectToken("status")), iid);
            }
            if (inquiry.SelectToken("questions") != null) {
                foreach (JToken question in (JArray)inquiry.SelectToken("questions")) {
                    // A question without an id counts as new. An array of three questions where
                    // only one lacks an id yields one insert.
                    if (question.SelectToken("id") == null) {
                        query += string.Format(@"INSERT INTO [common_storage].[dbo].[avapi_inquiry_questions]
                                       ([inquiry_id]
                                       ,[text]
                                       ,[doc_id]
                                       ,[doc_name]
                                       ,[doc_path])
                                 VALUES
                                       ({0}
                                       ,{1}
                                       ,{2}
                                       ,{3}
                                       ,{4})
                        ", iid, nullStringEscape(question.SelectToken("text")), nullStringEscape(question.SelectToken("doc.id")),
                            nullStringEscape(question.SelectToken("doc.name")), nullStringEscape(question.SelectToken("doc.path")));
                    }
                }
            }
            if (inquiry.SelectToken("comments") != null) {
                foreach (JToken comment in (JArray)inquiry.SelectToken("comments")) {
                    if (comment.SelectToken("id") == null) {
                        query += string.Format(@"INSERT INTO [common_storage].[dbo].[avapi_inquiry_comments]
                                   ([inquiry_id]
                                   ,[text]
                                   ,[username])
                             VALUES
                                   ({0}
                                   ,{1}
                                   ,{2})
                        ", iid, nullStringEscape(comment.SelectToken("text")), nullStringEscape(comment.SelectToken("user.username")));
                    }
                }
            }
            executeQuery(query);
        }

        override public JToken updateComment(UserReturnModel user, string id, JToken comment)
        {
            throw new NotSupportedException();
        }
    }
}
