/*
 * Narrows JSON query filters and checks object visibility according to a user's roles, with
 * separate rule sets per object type. dbMakeFilter reads the access config held by the base class
 * (anonymous_pass, default_access, username_filter_only) and the subtypes-logic app setting. It
 * then picks a role branch that intersects the filter's orgClient and subtype values with the
 * user's own lists and may pin a username key, editing the passed filter in place and returning
 * it. isObjVisible judges single objects from ownership, sharing flags and org overlap through the
 * static helpers at the bottom. Unknown types and unmatched roles in dbMakeFilter raise
 * DbAccessGrantorException.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Configuration;

namespace AlertViewerApi.Utilities.DbAccessGrantors
{
    /// <summary>
    /// Raised by dbMakeFilter for an anonymous caller on a disallowed type, an unknown object type,
    /// or a user whose roles match no branch.
    /// </summary>
    public class DbAccessGrantorException : Exception {
        public DbAccessGrantorException(string message) : base(message) { }
    }

    public abstract class AbstractDbAccessGrantor
    {
        /// <summary>
        /// Access rules as JSON; this may be null, so every lookup in dbMakeFilter checks it before
        /// calling SelectToken.
        /// </summary>
        protected JToken config;
        /// <summary>
        /// Implementations return the filter to run for a query on objects of the given type,
        /// narrowed to what the user may see.
        /// </summary>
        public abstract JToken dbMakeFilter(string type, JToken filter, Models.UserReturnModel user);

        public abstract bool isObjVisible(string type, JToken obj, Models.UserReturnModel user);

        public AbstractDbAccessGrantor(JToken access_config) {
            this.config = access_config;
        }
    }

    public class DbDefaultAccessGrantor : AbstractDbAccessGrantor
    {
        public DbDefaultAccessGrantor(JToken access_config) : base(access_config) { }

        /// <summary>
        /// Narrows the user's allowed values to those the filter asked for. When the filter holds
        /// no value, the whole left list is returned, so the result is never wider than the user's
        /// list. A JArray is read as strings and any other token as one string. Example: left [A,
        /// B] with right "B" gives [B], and with right [C] it gives an empty array. LINQ Intersect
        /// also drops duplicates.
        /// </summary>
        protected string[] intersect_string_array_and_jobject(string[] left, JToken rightobj) {
            if (rightobj == null) return left;
            string[] right;
            if (rightobj is JArray) right = ((JArray)rightobj).ToObject<string[]>();
            else right = new string[] { rightobj.ToString() };
            return left.Intersect(right).ToArray();
        }

        /// <summary>
        /// The config checks run before the anonymous check, so a type listed in anonymous_pass
        /// returns the filter untouched even for a null user. The role branches assign keys into
        /// the filter, so it must be a JObject whenever narrowing applies.
        /// </summary>
        public override JToken dbMakeFilter(string type, JToken filter, Models.UserReturnModel user)
        {
            var typeToApplyRulesFor = type;
            List<string> usernameFilterOnlyTypes = new List<string>();

            if (this.config != null && this.config.SelectToken("anonymous_pass") != null &&
                this.config.SelectToken("anonymous_pass").ToObject<string[]>().Contains(type)) {
                return filter;
            }

            // Types listed in default_access use the __default rule set, which shares the main
            // role branch. This remapping happens before the faf_mbdata prefix check.
            if (config != null && config.SelectToken("default_access") != null && 
                config.SelectToken("default_access").ToObject<string[]>().Contains(type)) {
                typeToApplyRulesFor = "__default";
            }

            // These entries are matched against the original type, not the remapped one. They let
            // regular users skip org and subtype narrowing in the main and mros_list branches.
            if (config != null && config.SelectToken("username_filter_only") != null) {
                usernameFilterOnlyTypes = config.SelectToken("username_filter_only").ToObject<List<string>>();
            }

            // Subtype narrowing is on only when the setting is exactly the string true; a missing
            // key leaves it off.
            var useSubtypes = WebConfigurationManager.AppSettings["subtypes-logic"] == "true";

            // Anonymous callers may use only ro_alert and anon_alert, whose filters pass through
            // unchanged; every other type throws.
            if (user == null)
            {
                if (type == "ro_alert" || type == "anon_alert")
                    return filter;
                else throw new DbAccessGrantorException("Anonymous is not allowed to perform this operation: " + type);
            }

            // Every type whose name starts with faf_mbdata, with or without a suffix, shares one
            // rule set.
            if (typeToApplyRulesFor != null && typeToApplyRulesFor.StartsWith("faf_mbdata")) {
                typeToApplyRulesFor = "faf_mbdata";
            }

            switch (typeToApplyRulesFor)
            {
                case "__default":
                case "config":
                case "alert":
                case "alert_dash":
                case "process":
                case "process_inquiry":
                case "process_dash":
                case "dashboard":
                case "mros_report_task":
                case "graph":
                case "query":
                case "virtual_client":
                case "list":
                case "client":
                case "audit":
                case "faf_mbdata":
                case "datamart_config_object":
                    // The role flags choose the branch below. A superuser skips narrowing, and the
                    // org-admin group wins over the regular group when a user holds roles from
                    // both. A user in neither group is rejected.
                    bool superuser = false;
                    bool orgadmin = false;
                    bool regularUser = false;
                    bool subtypeCheckNeeded = false;

                    if (user.inRole("user") || user.inRole("technician") || user.inRole("publisher") || 
                        user.inRole("backoffice") || user.inRole("client_representative")) regularUser = true;

                    if (user.inRole("reviser") || user.inRole("orgadmin") || user.inRole("middle_office") || user.inRole("compliance") 
                        || user.inRole("regional_manager") || user.inRole("team_leader") || user.inRole("management")) orgadmin = true;

                    // Subtype narrowing and the special_username key apply only to users who are
                    // neither superuser nor orgadmin. A reviser or team_leader therefore gets
                    // them, while an orgadmin gets org narrowing alone.
                    if (!user.inRole("superuser") && !user.inRole("orgadmin")) subtypeCheckNeeded = true;
                    if (user.inRole("orgadmin")) subtypeCheckNeeded = false;

                    if (user.inRole("superuser")) superuser = true;

                    if (!superuser)
                    {
                        if (orgadmin)
                        {
                            // Replacing orgClient with the intersection lets a caller ask for
                            // fewer org clients than they hold, but never others; with no overlap
                            // the filter carries an empty array.
                            filter["orgClient"] = JArray.FromObject(
                                intersect_string_array_and_jobject(user.orgClients.ToArray(), filter["orgClient"])
                            );
                            if (useSubtypes && subtypeCheckNeeded) {
                                filter["subtype"] = JArray.FromObject(
                                    intersect_string_array_and_jobject(user.subtypes.ToArray(), filter["subtype"])
                                );
                            }
                            // The username key is added only when this app setting is exactly
                            // true.
                            if (subtypeCheckNeeded && WebConfigurationManager.AppSettings["default-grantor-special-username"] == "true") {
                                filter["special_username"] = user.username;
                            }
                        }
                        else if (regularUser)
                        {
                            if (!usernameFilterOnlyTypes.Contains(type))
                            {
                                filter["orgClient"] = JArray.FromObject(
                                    intersect_string_array_and_jobject(user.orgClients.ToArray(), filter["orgClient"])
                                );
                            }
                            if (useSubtypes && !usernameFilterOnlyTypes.Contains(type)) {
                                filter["subtype"] = JArray.FromObject(
                                    intersect_string_array_and_jobject(user.subtypes.ToArray(), filter["subtype"])
                                );
                            }
                            // Alerts are keyed by group_or_username and every other type here by
                            // user.username. An alert type listed in default_access has been
                            // remapped to __default and so gets the user.username key.
                            if (typeToApplyRulesFor != "alert")
                            {
                                filter["user.username"] = user.username;
                            }
                            else
                            {
                                filter["group_or_username"] = user.username;
                            }
                        }
                        else {
                            throw new DbAccessGrantorException("There is no enough rules to perform operation: " + type);
                        }
                    }
                    break;

                case "list-entry":
                    bool superuserListEnt = false;
                    bool orgadminListEnt = false;
                    bool ownableListEnt = false;
                    bool publisherState = false;
                    bool ignoreSubtypes = false;

                    // Publisher with reviser, and reviser alone, both reach the org-admin branch;
                    // publisher alone reaches publisherState, which also pins user.username. An
                    // orgadmin skips subtype narrowing, and special_username is added only for
                    // users who are neither superuser nor orgadmin, and only when the setting is
                    // true.
                    if (user.inRole("superuser")) superuserListEnt = true;
                    if (user.inRole("orgadmin")) orgadminListEnt = true;
                    if (user.inRole("orgadmin")) ignoreSubtypes = true;
                    if (user.inRole("publisher"))
                    {
                        if (user.inRole("reviser")) orgadminListEnt = true;
                        else publisherState = true;
                    }
                    if (user.inRole("reviser") && !user.inRole("publisher")) orgadminListEnt = true;
                    if (!user.inRole("superuser") && !user.inRole("orgadmin")) ownableListEnt = true;

                    if (!superuserListEnt)
                    {
                        if (orgadminListEnt)
                        {
                            filter["orgClient"] = JArray.FromObject(
                                intersect_string_array_and_jobject(user.orgClients.ToArray(), filter["orgClient"])
                            );
                            if (useSubtypes && !ignoreSubtypes) {
                                filter["subtype"] = JArray.FromObject(
                                    intersect_string_array_and_jobject(user.subtypes.ToArray(), filter["subtype"])
                                );
                            }
                            if (ownableListEnt && WebConfigurationManager.AppSettings["default-grantor-special-username"] == "true") {
                                filter["special_username"] = user.username;
                            }
                        }
                        else if (publisherState)
                        {
                            filter["orgClient"] = JArray.FromObject(
                                intersect_string_array_and_jobject(user.orgClients.ToArray(), filter["orgClient"])
                            );
                            if (useSubtypes) {
                                filter["subtype"] = JArray.FromObject(
                                    intersect_string_array_and_jobject(user.subtypes.ToArray(), filter["subtype"])
                                );
                            }
                            filter["user.username"] = user.username;
                        }
                        else {
                            throw new DbAccessGrantorException("There is no enough rules to perform operation: " + type);
                        }
                    }
                    break;

                case "batchprocessingstat":
                    bool superuserSms = false;
                    bool orgadminSms = false;
                    bool reporterSms = false;
                    bool ownableSms = false;

                    if (user.inRole("superuser"))
                        superuserSms = true;

                    if (user.inRole("orgadmin"))
                        orgadminSms = true;

                    // The orgadmin and reporter roles both take the org-narrowing branch, and
                    // subtype narrowing applies only to reporters who are not orgadmin.
                    if (user.inRole("orgadmin") || user.inRole("reporter"))
                        reporterSms = true;

                    if (!superuserSms)
                    {
                        if (reporterSms)
                        {
                            filter["orgClient"] = JArray.FromObject(
                                intersect_string_array_and_jobject(user.orgClients.ToArray(), filter["orgClient"])
                            );
                            if (useSubtypes && !orgadminSms) {
                                filter["subtype"] = JArray.FromObject(
                                    intersect_string_array_and_jobject(user.subtypes.ToArray(), filter["subtype"])
                                );
                            }
                        }
                        else if (ownableSms)
                        {
                            filter["orgClient"] = JArray.FromObject(
                                intersect_string_array_and_jobject(user.orgClients.ToArray(), filter["orgClient"])
                            );
                            if (useSubtypes) {
                                filter["subtype"] = JArray.FromObject(
                                    intersect_string_array_and_jobject(user.subtypes.ToArray(), filter["subtype"])
                                );
                            }
                            filter["user.username"] = user.username;
                        }
                        else {
                            throw new DbAccessGrantorException("There is no enough rules to perform operation: " + type);
                        }
                    }
                    break;


                // Precedence is orgadmin, then reviser, then the user group; orgadmin narrows by
                // orgClient only.
                case "mros_list":
                    bool superuserRep = false;
                    bool orgadminRep = false;
                    bool reviserRep = false;
                    bool userRep = false;

                    if (user.inRole("user") || user.inRole("technician") || user.inRole("publisher") || user.inRole("reporter"))
                        userRep = true;

                    if (user.inRole("orgadmin"))
                        orgadminRep = true;

                    if (user.inRole("reviser"))
                        reviserRep = true;

                    if (user.inRole("superuser"))
                        superuserRep = true;

                    if (!superuserRep)
                    {
                        if (orgadminRep)
                        {
                            filter["orgClient"] = JArray.FromObject(
                                intersect_string_array_and_jobject(user.orgClients.ToArray(), filter["orgClient"])
                            );
                        }
                        else if (reviserRep)
                        {
                            // Revisers are held to their own ouAssignment. With no department in
                            // the filter, it is set to that value when the value is non-empty;
                            // otherwise the requested departments are intersected with it.
                            // Example: requested [D1, D2] with ouAssignment D1 gives [D1], and
                            // requested D2 gives an empty array.
                            if (filter["department"] == null)
                            {
                                if (user.ouAssignment != null && user.ouAssignment != "") {
                                    filter["department"] = JArray.FromObject(new string[] { user.ouAssignment });
                                }
                            }
                            else
                            {
                                filter["department"] = JArray.FromObject(
                                    intersect_string_array_and_jobject(
                                        new string[] { user.ouAssignment }, filter["department"]
                                    )
                                );
                            }
                            filter["orgClient"] = JArray.FromObject(
                                intersect_string_array_and_jobject(user.orgClients.ToArray(), filter["orgClient"])
                            );
                        }
                        else if (userRep)
                        {
                            // For a username_filter_only type, regular users keep their requested
                            // org clients and are filtered by username alone.
                            if (!usernameFilterOnlyTypes.Contains(type))
                            {
                                filter["orgClient"] = JArray.FromObject(
                                    intersect_string_array_and_jobject(user.orgClients.ToArray(), filter["orgClient"])
                                );
                            }
                            filter["user.username"] = user.username;
                        }
                        else {
                            throw new DbAccessGrantorException("There is no enough rules to perform operation: " + type);
                        }
                    }
                    break;

                // Signed-in users are rejected for any type not named in a case, after the
                // default_access and faf_mbdata remapping.
                default:
                    throw new DbAccessGrantorException("No rules to apply to this object type: " + type);
            }

            return filter;
        }

        /// <summary>
        /// All three flags are computed up front whatever the type, though only graph uses them. A
        /// pivot-report has its own rules and every other type is visible. Example for graph: a
        /// shared object owned by another user is visible only if its org clients overlap the
        /// user's.
        /// </summary>
        public override bool isObjVisible(string type, JToken obj, Models.UserReturnModel user)
        {
            bool isMine = isUserOwns(user, obj);
            bool isSameOrg = isSameOrgClient(user, obj);
            bool isShared = (obj["shared"] != null && (bool)obj["shared"]);

            switch (type) {
                case "pivot-report":
                    return isReportObjVisible(obj, user);
                case "graph":
                    return isMine || (isShared && isSameOrg);
                default:
                    return true;
            }
        }

        /// <summary>
        /// The checks run from widest grant to narrowest: superuser, owner, a true sharedOrgClient
        /// flag regardless of org, then a shared object in an org client the user belongs to.
        /// </summary>
        private bool isReportObjVisible(JToken obj, Models.UserReturnModel user)
        {
            if (user.inRole("superuser"))
            {
                return true;
            }
            if (isUserOwns(user, obj))
            {
                return true;
            }
            if (obj["sharedOrgClient"] != null && (bool)obj["sharedOrgClient"])
            {
                return true;
            }
            if (obj["shared"] != null && (bool)obj["shared"] && isSameOrgClient(user, obj))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tests the entry's nested object under the alert type. Because alert falls to the default
        /// case of isObjVisible, the result comes down to whether the object is present.
        /// </summary>
        private bool isListEntryAccessible(JToken listEntry, Models.UserReturnModel user)
        {
            return listEntry.SelectToken("object") != null && isObjVisible("alert", listEntry.SelectToken("object"), user);
        }

        /// <summary>
        /// When the object carries an orgClients array, any entry that is one of the user's org
        /// clients counts as a match; for example, [A, B] against the user's [B] is true. Without
        /// that array, the single orgClient value is compared.
        /// </summary>
        static bool isSameOrgClient(Models.UserReturnModel user, Newtonsoft.Json.Linq.JToken obj) {
            if (obj["orgClients"] is JArray) {
                foreach (string orgClient in (JArray)obj["orgClients"]) {
                    if (user.orgClients.IndexOf(orgClient) != -1) {
                        return true;
                    }
                }
                return false;
            }
            return (user.orgClients.IndexOf((string)obj["orgClient"]) != -1);
        }

        /// <summary>
        /// Ownership means the object's user.username equals the caller's username; an object with
        /// no user key is not owned.
        /// </summary>
        static bool isUserOwns(Models.UserReturnModel user, Newtonsoft.Json.Linq.JToken obj) {
            return obj["user"] != null && (string)obj["user"]["username"] == user.username;
        }
    }
}
