/*
 * Stores comments, file attachments and inquiries for process objects by formatting T-SQL text and
 * running it through the inherited executeQuery. Callers without a UserReturnModel get in only
 * when the payload's anonymous_key matches the process row; checkAnonymousAccess tests this at the
 * start of writeComment and of both inquiry paths. writeComment inserts the comment through a
 * stored procedure, takes the returned ID, links saved files to it, and writes the id and
 * attachments back into the same JToken it returns. changeInquiry sends an inquiry to addInquiry
 * when it has no id and to updateInquiry otherwise. Both collect their follow-up statements into
 * one string that is executed once at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Configuration;
using AlertViewerApi.Models;
using AlertViewerApi.Utilities.DbAccessGrantors;
using Fetchmaps;
using Newtonsoft.Json.Linq;

namespace AlertViewerApi.Utilities.CommentWriters
{
    public class ProcessCommentWriter : AbstractCommentWriter
    {
        public ProcessCommentWriter(JToken cfg) : base(cfg) { }

        /// <summary>
        /// True when at least one process row has both this id and the payload's anonymous_key; the
        /// writers use it to let in callers who have no UserReturnModel.
        /// </summary>
        private bool checkAnonymousAccess(string id, JToken comment)
        {
            string query = string.Format(@"
            select id from [staging_namecheck].[dbo].[avapi_processes]
            where id = {0} and anonymous_key = {1}
            ", nullStringEscape(id), nullStringEscape(comment.SelectToken("anonymous_key")));
            return executeQuery(query).Rows.Count > 0;
        }

        /// <summary>
        /// The author name is the logged-in user's username, else the payload's user.username, else
        /// the anonymous-username app setting. For example, an anonymous payload with no user
        /// object is stored under the configured anonymous name.
        /// </summary>
        private string getUserName(UserReturnModel user, JToken comment)
        {
            return user == null ? (comment.SelectToken("user.username") != null ? comment.SelectToken("user.username").ToString() : WebConfigurationManager.AppSettings["anonymous-username"]) : user.username;
        }

        /// <summary>
        /// The logged-in user's email, else the payload's user.email, else null; addInquiry appends
        /// it to the sender name after a comma.
        /// </summary>
        private string getEmail(UserReturnModel user, JToken inquiry)
        {
            return user == null ? (inquiry.SelectToken("user.email") != null ? inquiry.SelectToken("user.email").ToString() : null) : user.email;
        }


        /// <summary>
        /// Read only from the payload's sender.showname, whoever the user is; null when the key is
        /// absent.
        /// </summary>
        private string getShowName(JToken inquiry)
        {
            return inquiry.SelectToken("sender.showname") != null ? inquiry.SelectToken("sender.showname").ToString() : null;
        }


        public override JToken writeComment(UserReturnModel user, string id, JToken comment, List<Dictionary<string, string>> savedFiles = null)
        {
            // Anonymous writes must present the process's anonymous_key; the check runs before any
            // statement, so a refused caller changes nothing.
            if (user == null && !checkAnonymousAccess(id, comment))
            {
                throw new DbAccessGrantorException("Can't give anonymous access on write to this process object");
            }


            // Alert bookkeeping runs only when the comment is tied to an alert_id, and it runs
            // before the comment itself is inserted.
            if(comment.SelectToken("alert_id") != null)
            {
                // Only a missing key lets the update-date procedure run: the key being present is
                // enough to skip it, so even a value of false skips it.
                if (comment.SelectToken("skip_update_date_check") == null)
                {
                    var q = string.Format(@"
                    EXEC    [staging_namecheck].[dbo].[ChangeAlertUpdateDate]
                        @alert_id = {0}
                    ", nullStringEscape(comment.SelectToken("alert_id")));
                    executeQuery(q);
                }

                // Makes one CountActionStatistics call per array entry for the same alert_id, so
                // ["call","mail"] gives two calls; an action_category that is not an array is
                // ignored here.
                if (comment.SelectToken("action_category") != null && comment.SelectToken("action_category") is JArray)
                {
                    foreach (var item in (JArray)comment.SelectToken("action_category"))
                    {
                        var q = string.Format(@"
                    EXEC    [staging_namecheck].[dbo].[CountActionStatistics]
                    @alert_id = {0},
                    @name = {1}
                    ", nullStringEscape(comment.SelectToken("alert_id")), nullStringEscape(item));
                        executeQuery(q);
                    }

                }
            }

            string username = getUserName(user, comment);

            // The date goes through @curdate because EXEC arguments accept only constants or
            // variables, so any expression jsonDateToSql yields can still be used. The payload
            // must carry a numeric date, or the long cast fails.
            string query = string.Format(@"
		        declare @curdate datetime
		        set @curdate = {2}
                EXEC	[staging_namecheck].[dbo].[InsertProcessComment]
		        @process_id = {0},
		        @username = {1},
		        @date = @curdate,
		        @text = {3},
                @step = {4},
                @category = {5}",
                nullStringEscape(id),
                nullStringEscape(username),
                jsonDateToSql((long)comment.SelectToken("date")),
                nullStringEscape(comment.SelectToken("text")),
                nullStringEscape(comment.SelectToken("step")),
                nullStringEscape(comment.SelectToken("category"))
                );

            // InsertProcessComment returns the new comment's key in the ID column of its first
            // row; it becomes the process_commentid of the attachment rows below.
            long cid = (long)executeQuery(query).Rows[0]["ID"];

            // Each dictionary must supply id, name and path; each file gets one
            // comment_attach_paths row pointing at this comment.
            if (savedFiles != null && savedFiles.Count > 0)
            {
                for (int i = 0; i < savedFiles.Count; i++)
                {
                    query = string.Format(
                            @"INSERT INTO [staging_namecheck].[dbo].[comment_attach_paths]
                                ([id]
                                ,[process_commentid]
                                ,[name]
                                ,[path])
                            VALUES
                                ({0}
                                ,{1}
                                ,{2}
                                ,{3})",
                          savedFiles[i]["id"],
                          cid,
                          nullStringEscape(savedFiles[i]["name"]),
                          nullStringEscape(savedFiles[i]["path"]));

                    executeQuery(query);
                    // The stored relative path is kept as shortpath before path is replaced by a
                    // full URL for the client, and the caller's dictionaries are changed in place.
                    // addInquiry later stores a question's doc.shortpath, which is in this
                    // relative form.
                    savedFiles[i]["shortpath"] = savedFiles[i]["path"];
                    savedFiles[i]["path"] = FetchMaps.makeFullUrl(savedFiles[i]["path"]);
                }
            }

            // The token passed in is mutated and returned. It now carries the database id and,
            // when files were saved, the attachment list with full URLs.
            comment["id"] = cid;

            if (savedFiles != null && savedFiles.Count > 0)
            {
                comment["attachments"] = JToken.FromObject(savedFiles);
            }

            return comment;
        }

        /// <summary>
        /// Links more files to an existing comment cid, with no access check and no comment insert,
        /// then merges them into the comment's attachments.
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
                                ,[process_commentid]
                                ,[name]
                                ,[path])
                            VALUES
                                ({0}
                                ,{1}
                                ,{2}
                                ,{3})",
                          savedFiles[i]["id"],
                          nullStringEscape(cid),
                          nullStringEscape(savedFiles[i]["name"]),
                          nullStringEscape(savedFiles[i]["path"]));

                    executeQuery(query);
                    // Same shortpath and full-URL rewrite as in writeComment.
                    savedFiles[i]["shortpath"] = savedFiles[i]["path"];
                    savedFiles[i]["path"] = FetchMaps.makeFullUrl(savedFiles[i]["path"]);
                }
            }

            comment["id"] = cid;

            // A comment with no attachments gets an empty array, so the Union below always has a
            // JArray to start from.
            if (comment["attachments"] == null)
            {
                comment["attachments"] = new JArray();
            }

            // Existing attachments come first, followed by the newly saved files; the result
            // replaces the old array.
            comment["attachments"] = new JArray(((JArray)comment["attachments"]).Union(JArray.FromObject(savedFiles)));

            return comment;

        }

        /// <summary>
        /// An inquiry without an id is new and gets inserted; one with an id gets updated. Either
        /// way the same token is returned, and the insert path fills in its id.
        /// </summary>
        public override JToken changeInquiry(UserReturnModel user, string id, JToken inquiry)
        {
            if (inquiry.SelectToken("id") == null)
            {
                addInquiry(user, id, inquiry);
            } else
            {
                updateInquiry(user, id, inquiry);
            }
            return inquiry;
        }



        /// <summary>
        /// The inquiry row is created first because its returned key is the inquiry_id of every
        /// recipient, question and comment row that follows.
        /// </summary>
        private void addInquiry(UserReturnModel user, string id, JToken inquiry)
        {
            string username = getUserName(user, inquiry);
            string email = getEmail(user, inquiry);
            string showname = getShowName(inquiry);

            // Same anonymous_key rule as for comments; the three name lookups above write nothing.
            if (user == null && !checkAnonymousAccess(id, inquiry))
            {
                throw new DbAccessGrantorException("Can't give anonymous access on write to this process object");
            }

            // Counted against the inquiry's own alert_id, one call per action_category entry.
            if (inquiry.SelectToken("action_category") != null && inquiry.SelectToken("action_category") is JArray)
            {
                foreach (var item in (JArray)inquiry.SelectToken("action_category"))
                {
                    var q = string.Format(@"
                    EXEC    [staging_namecheck].[dbo].[CountActionStatistics]
                    @alert_id = {0},
                    @name = {1}
                    ", nullStringEscape(inquiry.SelectToken("alert_id")), nullStringEscape(item));
                    executeQuery(q);

                }
            }

            // Builds the recipients parameter from username[,email] entries joined by ';' and
            // skips recipients without a username. For example, ann with a@x and bob with no email
            // give ann,a@x;bob. The recipients array is required; iterating a missing one fails
            // here.
            List<string> recipCodes = new List<string>();
            foreach (JToken recip in inquiry.SelectToken("recipients"))
            {
                if(recip.SelectToken("username") != null)
                {
                    recipCodes.Add(recip.SelectToken("username").ToString() + (recip.SelectToken("email") != null ? ("," + recip.SelectToken("email").ToString()) : ""));
                }
            }
            string recipsStr = String.Join(";", recipCodes.ToArray());
            // Quoted by hand as a Unicode literal with apostrophes doubled, so o'neil becomes
            // N'o''neil'.
            recipsStr = "N'" + recipsStr.Replace("'", "''") + "'";

            // Both dates go through variables for the same EXEC reason as in writeComment, and
            // both date and deadline must be numeric. The sender parameter is name,email when an
            // email is known, e.g. ann,a@x, else just the name.
            string query = string.Format(@"
		        declare @curdate2 datetime
		        set @curdate2 = {2}
		        declare @curdate3 datetime
		        set @curdate3 = {3}

                EXEC	[staging_namecheck].[dbo].[InsertProcessInquiry]
		        @process_id = {0},
		        @sender_username = {1},
		        @date = @curdate2,
		        @deadline = @curdate3,
		        @text = {4},
                @status = {5},
                @linked_process_task = {6},
                @recipients = {7},
                @sender_showname = {8},
                @action_category = {9}",
                nullStringEscape(id),
                nullStringEscape(username + (email != null ? "," + email : "")),
                jsonDateToSql((long)inquiry.SelectToken("date")),
                jsonDateToSql((long)inquiry.SelectToken("deadline")),
                nullStringEscape(inquiry.SelectToken("text")),
                nullStringEscape(inquiry.SelectToken("status")),
                nullStringEscape(inquiry.SelectToken("linked_process_task")),
                recipsStr,
                nullStringEscape(showname),
                nullStringEscape(inquiry.SelectToken("action_category"))
                );

            // The new inquiry key is written back into the payload so the caller gets it in the
            // returned token.
            long iid = (long)executeQuery(query).Rows[0]["ID"];
            inquiry["id"] = iid;

            // From here on, statements are appended to one string and sent in a single
            // executeQuery call at the end.
            query = "";

            // Every recipient gets its own row, including any without a username that the
            // recipients string left out.
            foreach (JToken recip in inquiry.SelectToken("recipients"))
            {
                query += string.Format(
                    @"INSERT INTO [staging_namecheck].[dbo].[avapi_inquiry_recipients]
                           ([inquiry_id]
                           ,[username]
                           ,[email]
                           ,[showname])
                     VALUES
                           ({0}
                           ,{1}
                           ,{2}
                           ,{3})
                    ", iid,
                       nullStringEscape(recip.SelectToken("username")),
                       nullStringEscape(recip.SelectToken("email")),
                       nullStringEscape(recip.SelectToken("showname"))
                    );
            }

            // Questions are optional; each is stored with its document's id, name and relative
            // shortpath.
            if(inquiry.SelectToken("questions") != null)
            {
                foreach (JToken question in inquiry.SelectToken("questions"))
                {
                    var qtext = nullStringEscape(question.SelectToken("text"));
                    // A {INQUIRYID} placeholder in question text is replaced by the new key, so
                    // "see {INQUIRYID}" with key 42 becomes "see 42". The replace runs on the
                    // already escaped text, which works because the key is only digits.
                    if(qtext.IndexOf("{INQUIRYID}") != -1)
                    {
                        qtext = qtext.Replace("{INQUIRYID}", iid.ToString());
                    }

                    query += string.Format(
                        @"INSERT INTO [staging_namecheck].[dbo].[avapi_inquiry_questions]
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
                    ", iid, qtext, nullStringEscape(question.SelectToken("doc.id")), nullStringEscape(question.SelectToken("doc.name")),
                     nullStringEscape(question.SelectToken("doc.shortpath")));
                }
            }

            // Starting comments are inserted without a date column, unlike in updateInquiry. When
            // a comment carries forcestatus and the inquiry has a linked_process_task, the same
            // batch sets that task's status to forcestatus.
            if(inquiry.SelectToken("comments") != null)
            {
                foreach (JToken comment in inquiry.SelectToken("comments"))
                {
                    query += string.Format(
                        @"INSERT INTO [staging_namecheck].[dbo].[avapi_inquiry_comments]
                           ([inquiry_id]
                           ,[text]
                           ,[username]
                           ,[showname])
                     VALUES
                           ({0}
                           ,{1}
                           ,{2}
                           ,{5})

                       if NOT {3} IS NULL AND NOT {4} IS NULL
                       BEGIN
                         UPDATE [staging_namecheck].[dbo].[avapi_processes_tasks]
                         SET [status] = {3}
                         WHERE id = {4}
                       END
                    ", iid, nullStringEscape(comment.SelectToken("text")), nullStringEscape(comment.SelectToken("user.username")),
                     nullStringEscape(comment.SelectToken("forcestatus")), nullStringEscape(inquiry.SelectToken("linked_process_task")),
                     nullStringEscape(comment.SelectToken("user.showname"))
                    );
                }
            }

            // Sends the recipient, question and comment inserts together.
            executeQuery(query);
        }

        /// <summary>
        /// Adds only what is new. The status is overwritten if given, questions and comments
        /// without an id are inserted, and entries that already have an id are left as they are.
        /// </summary>
        private void updateInquiry(UserReturnModel user, string id, JToken inquiry)
        {
            if (user == null && !checkAnonymousAccess(id, inquiry))
            {
                throw new DbAccessGrantorException("Can't give anonymous access on write to this process object");
            }

            // Same per-entry statistics call as in addInquiry.
            if (inquiry.SelectToken("action_category") != null && inquiry.SelectToken("action_category") is JArray)
            {
                foreach (var item in (JArray)inquiry.SelectToken("action_category"))
                {
                    var q = string.Format(@"
                    EXEC    [staging_namecheck].[dbo].[CountActionStatistics]
                    @alert_id = {0},
                    @name = {1}
                    ", nullStringEscape(inquiry.SelectToken("alert_id")), nullStringEscape(item));
                    executeQuery(q);

                }
            }

            string query = "";

            // The existing inquiry id is escaped once and reused in every statement of the batch.
            string inquiryId = nullStringEscape(inquiry.SelectToken("id").ToString());


            // Status is changed only when the payload includes it.
            if (inquiry.SelectToken("status") != null)
            {
                query += string.Format(
                        @"UPDATE [staging_namecheck].[dbo].[avapi_inquiry]
                       SET [status] = {0}
                     WHERE id = {1}
                    ", nullStringEscape(inquiry.SelectToken("status")), inquiryId);
            }

            if (inquiry.SelectToken("questions") != null)
            {
                foreach (JToken question in inquiry.SelectToken("questions"))
                {
                    // Only questions without an id are inserted, and unlike addInquiry no
                    // {INQUIRYID} substitution is done here.
                    if (question.SelectToken("id") == null)
                    {
                        query += string.Format(
                           @"INSERT INTO [staging_namecheck].[dbo].[avapi_inquiry_questions]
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
                        ", inquiryId, nullStringEscape(question.SelectToken("text")), nullStringEscape(question.SelectToken("doc.id")), nullStringEscape(question.SelectToken("doc.name")),
                             nullStringEscape(question.SelectToken("doc.shortpath")));
                    }

                }
            }


            // Numbers the @commentdate variables, because T-SQL does not allow the same variable
            // to be declared twice in one batch: two new comments declare @commentdate0 and
            // @commentdate1.
            int commentCount = 0;
            if (inquiry.SelectToken("comments") != null)
            {
                foreach (JToken comment in inquiry.SelectToken("comments"))
                {
                    // New comments must carry a numeric date here. As in addInquiry, forcestatus
                    // together with linked_process_task also updates the linked task's status.
                    if (comment.SelectToken("id") == null)
                    {
                        query += string.Format(
                           @"
                             declare @commentdate{4} datetime
		                     set @commentdate{4} = {3}

                             INSERT INTO [staging_namecheck].[dbo].[avapi_inquiry_comments]
                                   ([inquiry_id]
                                   ,[text]
                                   ,[username]
                                   ,[date]
                                   ,[showname])
                             VALUES
                                   ({0}
                                   ,{1}
                                   ,{2}
                                   ,@commentdate{4}
                                   ,{7})


                           if NOT {5} IS NULL AND NOT {6} IS NULL
                           BEGIN
                             UPDATE [staging_namecheck].[dbo].[avapi_processes_tasks]
                             SET [status] = {5}
                             WHERE id = {6}
                           END
                        ", inquiryId, nullStringEscape(comment.SelectToken("text")), nullStringEscape(comment.SelectToken("user.username")), jsonDateToSql((long)comment.SelectToken("date")),
                         commentCount, nullStringEscape(comment.SelectToken("forcestatus")), nullStringEscape(inquiry.SelectToken("linked_process_task")),
                         nullStringEscape(comment.SelectToken("user.showname"))
                        );

                        commentCount++;
                    }
                }
            }

            // Runs the status update, question inserts and comment inserts as one batch.
            executeQuery(query);
        }

        public override JToken updateComment(UserReturnModel user, string id, JToken comment)
        {
            throw new NotImplementedException();
        }
    }
}
