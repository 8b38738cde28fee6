/*
 * Stores alert comments, attachments and inquiries in the staging_namecheck database by formatting
 * T-SQL text and running it through the inherited executeQuery helper. The alert id is searched
 * for the markers ONLINE, BATCH, PROFILING and BHV, and each match routes to its own stored
 * procedure and its own column in comment_attach_paths. Incoming JSON tokens are changed in place
 * and returned with the database id. Each saved-file dictionary keeps its stored path under
 * "shortpath" and gets a full URL in "path". An online comment id packs two database values with
 * the multiplier, and addFiles and updateComment unpack them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using AlertViewerApi.Models;
using Fetchmaps;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace AlertViewerApi.Utilities.CommentWriters
{
    public class AlertCommentWriter : AbstractCommentWriter
    {
        /// <summary>
        /// Packs an online comment's comID and num into one id. For example, comID 42 and num 3
        /// give 42000003, and dividing by 1000000 and taking the remainder recovers 42 and 3. This
        /// round-trips only while num stays below 1000000.
        /// </summary>
        const int multiplier = 1000000;
        public AlertCommentWriter(JToken cfg) : base(cfg)
        {

        }
        /// <summary>
        /// Touches the alert's update date, records each action category, and then inserts the
        /// comment through the procedure that matches the id's markers. Saved files are linked to
        /// the new comment id. The markers are tested with independent ifs, so an id that holds
        /// several of them runs each matching branch, and the last branch sets comment["id"]. The
        /// comment must carry a numeric "date", and "list_id" is passed through listIdEscape and
        /// spliced unquoted.
        /// </summary>
        public override JToken writeComment(UserReturnModel user, string id, JToken comment, List<Dictionary<string, string>> savedFiles = null)
        {
            // Runs first and for every id, including ids that match none of the markers below.
            string query = string.Format(@"
                EXEC    [staging_namecheck].[dbo].[ChangeAlertUpdateDate]
                    @alert_id = N'{0}'
                ", escape(id));
            executeQuery(query);

            // Statistics are recorded only when action_category is a JSON array. One procedure
            // call runs per element, so a repeated category is sent once for each occurrence.
            if (comment.SelectToken("action_category") != null && comment.SelectToken("action_category") is JArray)
            {
                foreach(JToken category in (JArray)comment.SelectToken("action_category"))
                {
                    query = string.Format(@"
                    EXEC    [staging_namecheck].[dbo].[CountActionStatistics]
                    @alert_id = N'{0}',
                    @name = {1}
                    ", escape(id), nullStringEscape(category));
                    executeQuery(query);
                }
            }
            if (id.IndexOf("ONLINE") != -1)
            {
                string listIdText = listIdEscape(comment.SelectToken("list_id"));
                // The date is assigned to a declared variable because T-SQL EXEC arguments must be
                // constants or variables. This lets jsonDateToSql's output be an expression.
                query = string.Format(@"
		            declare @curdate datetime
		            set @curdate = {2}
		            EXEC	[staging_namecheck].[dbo].[InsertOnlineAlertComment]
		            @alert_id = N'{0}',
		            @username = N'{1}',
		            @date = @curdate,
		            @text = N'{3}',
                    @listid = {4}", escape(id), escape(user.username), jsonDateToSql((long)comment.SelectToken("date")), escape((string)comment.SelectToken("text")), listIdText);
                DataTable r = executeQuery(query);
                // Unboxing casts need the exact column types. comID must come back as a 64-bit
                // value and num as a 32-bit int, or an InvalidCastException is thrown.
                long comID = (long)r.Rows[0]["comID"];
                long num = (int)r.Rows[0]["num"];
                // The null test sits in the loop condition, so a null or empty list skips the
                // inserts. Each file row stores both comID and num, the two halves of the packed
                // id.
                for (int i = 0; savedFiles != null && i < savedFiles.Count; i++)
                {
                    // The file's id is spliced without quotes, so it must be numeric text. The
                    // name and path are escaped and quoted.
                    query = string.Format(@"INSERT INTO [staging_namecheck].[dbo].[comment_attach_paths]
                                   ([id]
                                   ,[online_commentid]
                                   ,[online_num]
                                   ,[name]
                                   ,[path])
                             VALUES
                                   ({0}
                                   ,{1}
                                   ,{2}
                                   ,'{3}'
                                   ,'{4}')", savedFiles[i]["id"], comID, num, escape(savedFiles[i]["name"]), escape(savedFiles[i]["path"]));
                    executeQuery(query);
                    // The path is copied to shortpath before it is replaced. The database row
                    // keeps the stored form, while the caller receives the full URL built by
                    // FetchMaps.makeFullUrl.
                    savedFiles[i]["shortpath"] = savedFiles[i]["path"];
                    savedFiles[i]["path"] = FetchMaps.makeFullUrl(savedFiles[i]["path"]);
                }
                // Callers get one packed number instead of the two database keys, and addFiles and
                // updateComment split it back with the multiplier.
                comment["id"] = comID * multiplier + num;

            }

            if (id.IndexOf("BATCH") != -1)
            {
                string listIdText = listIdEscape(comment.SelectToken("list_id"));
                query = string.Format(@"
                    declare @curdate2 datetime
		            set @curdate2 = {2}

                    EXEC	[staging_namecheck].[dbo].[InsertBatchAlertComment]
		            @alert_id = N'{0}',
		            @username = N'{1}',
		            @date = @curdate2,
		            @text = N'{3}',
                    @listid = {4}", escape(id), escape(user.username), jsonDateToSql((long)comment.SelectToken("date")), escape((string)comment.SelectToken("text")), listIdText);
                DataTable r = executeQuery(query);
                // The batch, profiling and behavioral procedures return a single ID column read as
                // long, so their comment id is used as is, without packing.
                long comID = (long)r.Rows[0]["ID"];
                if(savedFiles!=null && savedFiles.Count > 0)
                {
                    for (int i = 0; i < savedFiles.Count; i++)
                    {
                        // This is the same attachment insert as in the online branch, but keyed by
                        // batch_commentid alone, with no num column.
                        query = string.Format(@"INSERT INTO [staging_namecheck].[dbo].[comment_attach_paths]
                                   ([id]
                                   ,[batch_commentid]
                                   ,[name]
                                   ,[path])
                             VALUES
                                   ({0}
                                   ,{1}
                                   ,'{2}'
                                   ,'{3}')", savedFiles[i]["id"], comID, escape(savedFiles[i]["name"]), escape(savedFiles[i]["path"]));
                        executeQuery(query);
                        savedFiles[i]["shortpath"] = savedFiles[i]["path"];
                        savedFiles[i]["path"] = FetchMaps.makeFullUrl(savedFiles[i]["path"]);
                    }
                }
                comment["id"] = comID;

            }

            // PROFILING ids map to the transaction comment procedure and the transaction_commentid
            // attachment column.
            if (id.IndexOf("PROFILING") != -1)
            {
                string listIdText = listIdEscape(comment.SelectToken("list_id"));
                query = string.Format(@"
                    declare @curdate2 datetime
		            set @curdate2 = {2}

                    EXEC	[staging_namecheck].[dbo].[InsertTransactionAlertComment]
		            @alert_id = N'{0}',
		            @username = N'{1}',
		            @date = @curdate2,
		            @text = N'{3}',
                    @listid = {4}", escape(id), escape(user.username), jsonDateToSql((long)comment.SelectToken("date")), escape((string)comment.SelectToken("text")), listIdText);
                DataTable r = executeQuery(query);
                long comID = (long)r.Rows[0]["ID"];
                if (savedFiles != null && savedFiles.Count > 0)
                {
                    for (int i = 0; i < savedFiles.Count; i++)
                    {
                        query = string.Format(@"INSERT INTO [staging_namecheck].[dbo].[comment_attach_paths]
                                   ([id]
                                   ,[transaction_commentid]
                                   ,[name]
                                   ,[path])
                             VALUES
                                   ({0}
                                   ,{1}
                                   ,'{2}'
                                   ,'{3}')", savedFiles[i]["id"], comID, escape(savedFiles[i]["name"]), escape(savedFiles[i]["path"]));
                        executeQuery(query);
                        savedFiles[i]["shortpath"] = savedFiles[i]["path"];
                        savedFiles[i]["path"] = FetchMaps.makeFullUrl(savedFiles[i]["path"]);
                    }
                }
                comment["id"] = comID;

            }

            // BHV ids map to the behavioral comment procedure and the behavioral_commentid
            // attachment column.
            if (id.IndexOf("BHV") != -1)
            {
                string listIdText = listIdEscape(comment.SelectToken("list_id"));
                query = string.Format(@"
                    declare @curdate2 datetime
		            set @curdate2 = {2}

                    EXEC	[staging_namecheck].[dbo].[InsertBehavioralAlertComment]
		            @alert_id = N'{0}',
		            @username = N'{1}',
		            @date = @curdate2,
		            @text = N'{3}',
                    @listid = {4}", escape(id), escape(user.username), jsonDateToSql((long)comment.SelectToken("date")), escape((string)comment.SelectToken("text")), listIdText);
                DataTable r = executeQuery(query);
                long comID = (long)r.Rows[0]["ID"];
                if (savedFiles != null && savedFiles.Count > 0)
                {
                    for (int i = 0; i < savedFiles.Count; i++)
                    {
                        query = string.Format(@"INSERT INTO [staging_namecheck].[dbo].[comment_attach_paths]
                                   ([id]
                                   ,[behavioral_commentid]
                                   ,[name]
                                   ,[path])
                             VALUES
                                   ({0}
                                   ,{1}
                                   ,'{2}'
                                   ,'{3}')", savedFiles[i]["id"], comID, escape(savedFiles[i]["name"]), escape(savedFiles[i]["path"]));
                        executeQuery(query);
                        savedFiles[i]["shortpath"] = savedFiles[i]["path"];
                        savedFiles[i]["path"] = FetchMaps.makeFullUrl(savedFiles[i]["path"]);
                    }
                }
                comment["id"] = comID;
            }

            // Attachments are built from the whole list after all branches. They carry a rewritten
            // path and shortpath only when some marker matched; with no match, no rows were
            // inserted and the paths stay as given.
            if (savedFiles != null && savedFiles.Count > 0)
            {
                comment["attachments"] = JToken.FromObject(savedFiles);
            }
            
            return comment;

        }

        /// <summary>
        /// Links extra saved files to an existing comment whose id cid has the form writeComment
        /// produces, using the same marker routing. cid must parse as a long. For ONLINE it is
        /// split into comID and num, so "42000003" gives 42 and 3. comment["id"] is set to cid as a
        /// string, and the new files are merged into comment["attachments"].
        /// </summary>
        public override JToken addFiles(UserReturnModel user, string id, JToken comment, string cid, List<Dictionary<string, string>> savedFiles)
        {
            if (id.IndexOf("ONLINE") != -1)
            {
                if (savedFiles != null && savedFiles.Count > 0)
                {
                    for (int i = 0; i < savedFiles.Count; i++)
                    {
                        // Both halves come from the packed cid, so this row uses the same comID
                        // and num pair that writeComment stored for the comment.
                        string query = string.Format(@"INSERT INTO [staging_namecheck].[dbo].[comment_attach_paths]
                                   ([id]
                                   ,[online_commentid]
                                   ,[online_num]
                                   ,[name]
                                   ,[path])
                             VALUES
                                   ({0}
                                   ,{1}
                                   ,{2}
                                   ,'{3}'
                                   ,'{4}')", savedFiles[i]["id"], long.Parse(cid) / multiplier, long.Parse(cid) % multiplier, escape(savedFiles[i]["name"]), escape(savedFiles[i]["path"]));
                        executeQuery(query);
                        savedFiles[i]["shortpath"] = savedFiles[i]["path"];
                        savedFiles[i]["path"] = FetchMaps.makeFullUrl(savedFiles[i]["path"]);
                    }
                }
                comment["id"] = cid;
            }
            if (id.IndexOf("BATCH") != -1)
            {
                if (savedFiles != null && savedFiles.Count > 0)
                {
                    for (int i = 0; i < savedFiles.Count; i++)
                    {
                        string query = string.Format(@"INSERT INTO [staging_namecheck].[dbo].[comment_attach_paths]
                                   ([id]
                                   ,[batch_commentid]
                                   ,[name]
                                   ,[path])
                             VALUES
                                   ({0}
                                   ,{1}
                                   ,'{2}'
                                   ,'{3}')", savedFiles[i]["id"], long.Parse(cid), escape(savedFiles[i]["name"]), escape(savedFiles[i]["path"]));
                        executeQuery(query);
                        savedFiles[i]["shortpath"] = savedFiles[i]["path"];
                        savedFiles[i]["path"] = FetchMaps.makeFullUrl(savedFiles[i]["path"]);
                    }
                }
                comment["id"] = cid;

            }
            if (id.IndexOf("PROFILING") != -1)
            {
                if (savedFiles != null && savedFiles.Count > 0)
                {
                    for (int i = 0; i < savedFiles.Count; i++)
                    {
                        string query = string.Format(@"INSERT INTO [staging_namecheck].[dbo].[comment_attach_paths]
                                   ([id]
                                   ,[transaction_commentid]
                                   ,[name]
                                   ,[path])
                             VALUES
                                   ({0}
                                   ,{1}
                                   ,'{2}'
                                   ,'{3}')", savedFiles[i]["id"], long.Parse(cid), escape(savedFiles[i]["name"]), escape(savedFiles[i]["path"]));
                        executeQuery(query);
                        savedFiles[i]["shortpath"] = savedFiles[i]["path"];
                        savedFiles[i]["path"] = FetchMaps.makeFullUrl(savedFiles[i]["path"]);
                    }
                }
                comment["id"] = cid;
            }
            if (id.IndexOf("BHV") != -1)
            {
                if (savedFiles != null && savedFiles.Count > 0)
                {
                    for (int i = 0; i < savedFiles.Count; i++)
                    {
                        string query = string.Format(@"INSERT INTO [staging_namecheck].[dbo].[comment_attach_paths]
                                   ([id]
                                   ,[behavioral_commentid]
                                   ,[name]
                                   ,[path])
                             VALUES
                                   ({0}
                                   ,{1}
                                   ,'{2}'
                                   ,'{3}')", savedFiles[i]["id"], long.Parse(cid), escape(savedFiles[i]["name"]), escape(savedFiles[i]["path"]));
                        executeQuery(query);
                        savedFiles[i]["shortpath"] = savedFiles[i]["path"];
                        savedFiles[i]["path"] = FetchMaps.makeFullUrl(savedFiles[i]["path"]);
                    }
                }
                comment["id"] = cid;
            }
            // A comment without attachments gets an empty array, so the Union below always has a
            // sequence to start from.
            if(comment["attachments"]==null)
            {
                comment["attachments"] = new JArray();
            }
            // Union compares JToken instances by reference, so the earlier attachments and the
            // newly converted ones are in effect concatenated. The result replaces the old array.
            comment["attachments"] = new JArray(comment["attachments"].Union(JArray.FromObject(savedFiles)));
            return comment;
        }

        /// <summary>
        /// An inquiry without an id is new: addInquiry inserts it and returns it with the assigned
        /// id. An inquiry with an id is updated in the database, and the same token is returned.
        /// </summary>
        public override JToken changeInquiry(UserReturnModel user, string id, JToken inquiry)
        {
            if (inquiry.SelectToken("id") == null)
            {
                inquiry = addInquiry(user, id, inquiry);
            }
            else
            {
                updateInquiry(user, id, inquiry);
            }
            return inquiry;
        }
        /// <summary>
        /// Prefers the signed-in user. Without one, it falls back to user.username inside the JSON,
        /// and finally to an empty string.
        /// </summary>
        private string getUserName(UserReturnModel user, JToken comment)
        {
            string username;
            if (user == null)
            {
                if (comment.SelectToken("user.username") != null)
                {
                    username = comment.SelectToken("user.username").ToString();
                }
                else
                {
                    username = "";
                }
            }
            else
            {
                username = user.username;
            }
            return username;
        }
        /// <summary>
        /// Works like getUserName, but returns null instead of an empty string when neither source
        /// has an email. This lets the caller drop the ",email" suffix.
        /// </summary>
        private string getEmail(UserReturnModel user, JToken inquiry)
        {
            string email;
            if (user == null)
            {
                if (inquiry.SelectToken("user.email") != null)
                {
                    email = inquiry.SelectToken("user.email").ToString();
                }
                else
                {
                    return null;
                }
            }
            else
            {
                email = user.email;
            }
            return email;
        }
        /// <summary>
        /// Reads sender.showname from the inquiry, or returns null when it is absent.
        /// </summary>
        private string getShowName(JToken inquiry)
        {
            if (inquiry.SelectToken("sender.showname") != null)
            {
                return inquiry.SelectToken("sender.showname").ToString();
            }
            return null;
        }
        /// <summary>
        /// Inserts a new inquiry through InsertAlertInquiry, reads back its ID, and then sends one
        /// batch that inserts its recipients, questions and comments. The batch can only be built
        /// after the first insert, because every child row needs the new id. The inquiry must
        /// contain recipients, date and deadline, since these are read without a null check.
        /// </summary>
        private JToken addInquiry(UserReturnModel user, string id, JToken inquiry)
        {
            string username = getUserName(user, inquiry);
            string email = getEmail(user, inquiry);
            string showname = getShowName(inquiry);
            List<string> temp = new List<string>();
            // Recipients without a username are left out of this summary string, but they still
            // get a row in the recipient table below.
            foreach (JToken recipient in inquiry.SelectToken("recipients"))
            {
                if (recipient.SelectToken("username") != null)
                    temp.Add(recipient.SelectToken("username").ToString() + (recipient.SelectToken("email") != null?"," + recipient.SelectToken("email").ToString():""));
            }
            // Entries join as "username,email" or "username", separated by semicolons. For
            // example, user u1 with email e1 and user u2 without one give u1,e1;u2.
            string recipients = string.Join(";", temp.ToArray());
            // Single quotes are doubled and the value is wrapped in N'...' here because it is
            // spliced into the template as a complete literal.
            recipients = "N'" + recipients.Replace("'", "''") + "'";
            // Values from nullStringEscape are placed without added quotes, unlike the escape()
            // values, which this template wraps in N'...'. The sender is stored as
            // "username,email" when an email is known.
            string query = string.Format(@"
		        declare @curdate2 datetime
		        set @curdate2 = {2}
		        declare @curdate3 datetime
		        set @curdate3 = {3}

                EXEC	[staging_namecheck].[dbo].[InsertAlertInquiry]
		        @alert_id = N'{0}',
		        @sender_username = N'{1}',
		        @date = @curdate2,
		        @deadline = @curdate3,
		        @text = {4},
                @status = {5},
                @linked_process_task = {6},
                @recipients = {7},
                @sender_showname = {8}",
                escape(id), escape(username + (email!=null?("," + email):"")), jsonDateToSql((long)inquiry.SelectToken("date")), jsonDateToSql((long)inquiry.SelectToken("deadline")), nullStringEscape(inquiry.SelectToken("text")),
                nullStringEscape(inquiry.SelectToken("status")), nullStringEscape(inquiry.SelectToken("linked_process_task")), recipients, nullStringEscape(showname));
            DataTable r = executeQuery(query);
                
            // InsertAlertInquiry must return an ID column read as long, and its value keys every
            // child row inserted below.
            long inquiryId = (long)r.Rows[0]["ID"];
            inquiry["id"] = inquiryId;
            // The query string is reset and then collects every child insert, so all of them go to
            // the database in a single executeQuery call.
            query = "";

            foreach (JToken recipient in inquiry.SelectToken("recipients"))
            {
                query += string.Format(@"INSERT INTO [staging_namecheck].[dbo].[avapi_inquiry_recipients]
                           ([inquiry_id]
                           ,[username]
                           ,[email]
                           ,[showname])
                     VALUES
                           ({0}
                           ,{1}
                           ,{2}
                           ,{3})
                    ", inquiryId, nullStringEscape(recipient.SelectToken("username")), nullStringEscape(recipient.SelectToken("email")), nullStringEscape(recipient.SelectToken("showname")));
            }
            if (inquiry.SelectToken("questions") != null)
            {
                foreach (JToken q in inquiry.SelectToken("questions"))
                {
                    string text = nullStringEscape(q.SelectToken("text"));
                    // Question text may carry the {INQUIRYID} placeholder, which can only be
                    // filled once the insert has produced the id. The replacement works on the
                    // already escaped literal, so a text ending "ref {INQUIRYID}" with id 57 is
                    // stored ending "ref 57".
                    if (text.IndexOf("{INQUIRYID}") != -1)
                    {
                        text = text.Replace("{INQUIRYID}", inquiryId.ToString());
                    }
                    query += string.Format(@"INSERT INTO [staging_namecheck].[dbo].[avapi_inquiry_questions]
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
                    ", inquiryId, text, nullStringEscape(q.SelectToken("doc.id")), nullStringEscape(q.SelectToken("doc.name")), nullStringEscape(q.SelectToken("doc.shortpath")));
                }
            }
            if (inquiry.SelectToken("comments") != null)
            {
                foreach (JToken comment in inquiry.SelectToken("comments"))
                {
                    // These comment inserts leave out the date column. The conditional UPDATE sets
                    // the linked process task's status to the comment's forcestatus only when
                    // neither value renders as NULL. Placeholder {5} carries the showname.
                    query += string.Format(@"INSERT INTO [staging_namecheck].[dbo].[avapi_inquiry_comments]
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
                    ", inquiryId, nullStringEscape(comment.SelectToken("text")), nullStringEscape(comment.SelectToken("user.username")), nullStringEscape(comment.SelectToken("forcestatus")), nullStringEscape(inquiry.SelectToken("linked_process_task")), nullStringEscape(comment.SelectToken("user.showname")));
                }
            }
            executeQuery(query);
            
            return inquiry;
        }
        /// <summary>
        /// Applies changes to an existing inquiry in one batch: an optional status update, plus
        /// inserts for questions and comments that have no id yet. Items that already carry an id
        /// are skipped, so edits to existing questions or comments are not written.
        /// </summary>
        private void updateInquiry(UserReturnModel user, string id, JToken inquiry)
        {
            string query = "";

            // Parsing and reprinting the id makes long.Parse throw FormatException for a
            // non-numeric id before any SQL is built. It also normalizes forms such as "007" to
            // "7".
            string inquiryId = long.Parse(inquiry.SelectToken("id").ToString()).ToString();

            // The status is updated only when the token is present; an absent status leaves the
            // stored value unchanged.
            if (inquiry.SelectToken("status") != null)
            {
                query += string.Format(@"UPDATE [staging_namecheck].[dbo].[avapi_inquiry]
                       SET [status] = {0}
                     WHERE id = {1}
                    ", nullStringEscape(inquiry.SelectToken("status")), inquiryId);
            }
            if (inquiry.SelectToken("questions") != null)
            {
                foreach (JToken q in inquiry.SelectToken("questions"))
                {
                    if (q.SelectToken("id") == null)
                    {
                        query += string.Format(@"INSERT INTO [staging_namecheck].[dbo].[avapi_inquiry_questions]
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
                        ", inquiryId, nullStringEscape(q.SelectToken("text")), nullStringEscape(q.SelectToken("doc.id")), nullStringEscape(q.SelectToken("doc.name")), nullStringEscape(q.SelectToken("doc.shortpath")));
                    }
                }
            }
            // k numbers the date variables @commentdate0, @commentdate1 and so on, because T-SQL
            // rejects declaring the same variable twice in one batch. It counts only the comments
            // that are actually inserted.
            int k = 0;
            if (inquiry.SelectToken("comments") != null)
            {
                foreach (JToken comment in inquiry.SelectToken("comments"))
                {
                    if (comment.SelectToken("id") == null)
                    {
                        // Unlike addInquiry, this insert stores the comment date, so each new
                        // comment must carry a numeric "date".
                        query += string.Format(@"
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
                        ", inquiryId, nullStringEscape(comment.SelectToken("text")), nullStringEscape(comment.SelectToken("user.username")), jsonDateToSql((long)comment.SelectToken("date")), k, nullStringEscape(comment.SelectToken("forcestatus")), nullStringEscape(inquiry.SelectToken("linked_process_task")), nullStringEscape(comment.SelectToken("user.showname")));
                        k++;
                    }
                }
            }
            executeQuery(query);
        }
        /// <summary>
        /// Rewrites an existing comment's text and date through the update procedure for its type.
        /// ONLINE ids are unpacked into commentid and num, so 42000003 gives commentid 42 and num
        /// 3, while BATCH ids are passed whole. A signed-in user is required, since user.username
        /// is read directly.
        /// </summary>
        public override JToken updateComment(UserReturnModel user, string id, JToken comment)
        {

            if (id.IndexOf("ONLINE") != -1)
            {
                    // comment["id"] must hold the packed number as writeComment produced it, or
                    // long.Parse throws FormatException.
                    string dt = comment["id"].ToString();
                    long num = long.Parse(dt) % multiplier;
                    long commentid = long.Parse(dt) / multiplier;
                    string query = string.Format(@"
		            declare @curdate datetime
		            set @curdate = {3}
		            EXEC	[staging_namecheck].[dbo].[UpdateOnlineAlertComment]
		            @num = {0},
                    @commentid = {1},
		            @username = N'{2}',
		            @date = @curdate,
		            @text = N'{4}'", num, commentid, escape(user.username), jsonDateToSql((long)comment.SelectToken("date")), escape((string)comment.SelectToken("text")));
                    executeQuery(query);
            }

            if (id.IndexOf("BATCH") != -1)
            {
                    string dt = comment["id"].ToString();
                    string query = string.Format(@"
                        declare @curdate2 datetime
		                set @curdate2 = {2}

                        EXEC	[staging_namecheck].[dbo].[UpdateBatchAlertComment]
		                @commentid = {0},
		                @username = N'{1}',
		                @date = @curdate2,
		                @text = N'{3}'", long.Parse(dt), escape(user.username), jsonDateToSql((long)comment.SelectToken("date")), escape((string)comment.SelectToken("text")));
                    executeQuery(query);
            }

            // PROFILING and BHV ids throw NotSupportedException. The throw comes after the
            // branches above, so an id that also contains ONLINE or BATCH has already been updated
            // when the exception reaches the caller.
            if (id.IndexOf("PROFILING") != -1 || id.IndexOf("BHV") != -1)
            {
                throw new NotSupportedException();
            }

            // The token comes back unchanged, because nothing returned by the update procedures is
            // read.
            return comment;

        }
    }
}
