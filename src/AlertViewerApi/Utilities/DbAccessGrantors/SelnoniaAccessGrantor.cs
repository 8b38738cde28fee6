/*
 * Narrows a JSON query filter to what the calling user may see, or refuses the request.
 * dbMakeFilter first reads the inherited config for types that pass untouched, types that share
 * the default rule and types limited by username only, and reads the subtypes-logic app setting.
 * It then picks a rule from the resource type and sets role flags from user.inRole. The strongest
 * flag decides whether the filter is left open, narrowed by orgClient, subtype, department and
 * username keys, or refused with DbAccessGrantorException. The filter is changed in place and the
 * same object is returned.
 */
using AlertViewerApi.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Configuration;

namespace AlertViewerApi.Utilities.DbAccessGrantors
{
    public class SelnoniaAccessGrantor : DbDefaultAccessGrantor
    {

        public SelnoniaAccessGrantor(JToken access_config) : base(access_config) { }

        public override JToken dbMakeFilter(string type, JToken filter, UserReturnModel user)
        {
            var rule = type; // Rule to apply
            var usernameFilterOnlyTypes = new List<string>();
            // This check runs before the null-user check, so any type listed in anonymous_pass is
            // returned unfiltered even for anonymous callers; with config null, all three config
            // lookups are skipped.
            if (config != null && config.SelectToken("anonymous_pass") != null && config.SelectToken("anonymous_pass").ToObject<string[]>().Contains(type))
            {
                return filter;
            }
            // Listed types are handled by the same branch as the named types below, so they never
            // reach the default case that throws.
            if (config != null && config.SelectToken("default_access") != null && config.SelectToken("default_access").ToObject<string[]>().Contains(type))
            {
                rule = "__default";
            }
            if (config != null && config.SelectToken("username_filter_only") != null)
            {
                usernameFilterOnlyTypes = config.SelectToken("username_filter_only").ToObject<List<string>>();
            }
            // Only the exact string "true" turns on subtype narrowing; a missing setting reads as
            // null and leaves it off.
            var subTypeFeature = WebConfigurationManager.AppSettings["subtypes-logic"] == "true";
            // Anonymous access to ro_alert and anon_alert resources
            if (user == null && (type == "ro_alert" || type == "anon_alert"))
            {
                return filter;
            }
            // Anonymous not allowed
            if (user == null)
            {
                // Every type other than ro_alert and anon_alert that was not passed above needs a
                // signed-in user.
                throw new DbAccessGrantorException("Anonymous is not allowed to perform this operation: " + type);
            }
            // First step is common rules based on type of resource to access
            if (rule != null && rule.StartsWith("faf_mbdata")) { rule = "faf_mbdata"; }
            // Types beginning with faf_mbdata have just been folded into one rule, so any such
            // suffix reaches the faf_mbdata case.
            switch (rule)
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
                    var superuser = false;
                    var orgClientDefiner = false;
                    var noneOriginClientDefiner = false;
                    var orgadmin = false;
                    var globalViewer = false;
                    // A user can hold flags from both groups; orgClientDefiner is tested first
                    // below, so a user with both "user" and "reviser" gets no username filter.
                    if (user.inRole("user") ||
                        user.inRole("technician") ||
                        user.inRole("publisher") ||
                        user.inRole("backoffice"))
                    {
                        noneOriginClientDefiner = true;
                    }
                    if (user.inRole("reviser") ||
                        user.inRole("orgadmin") ||
                        user.inRole("client_representative") ||
                        user.inRole("middle_office") ||
                        user.inRole("compliance") ||
                        user.inRole("regional_manager") ||
                        user.inRole("team_leader") ||
                        user.inRole("management"))
                    {
                        orgClientDefiner = true;
                    }
                    if (user.inRole("orgadmin"))
                    {
                        orgadmin = true;
                    }
                    if (user.inRole("superuser"))
                    {
                        superuser = true;
                    }
                    //Chech if need to split by employee/department
                    if (orgadmin || superuser || user.inRole("team_leader") || user.inRole("compliance")
                        || user.inRole("regional_manager") || user.inRole("management"))
                    {
                        globalViewer = true;
                    }
                    // Users without one of the roles above are limited to rows where
                    // employee_alert_access is "0".
                    if (!globalViewer)
                    {
                        filter["employee_alert_access"] = "0";
                    }
                    // Superusers skip all narrowing and keep the filter as given.
                    if (!superuser)
                    {
                        if (orgClientDefiner)
                        {
                            // The result of intersect_string_array_and_jobject over the user's
                            // orgClients and the current filter value replaces
                            // filter["orgClient"]; orgadmins are then exempt from subtype
                            // narrowing.
                            filter["orgClient"] = JArray.FromObject(intersect_string_array_and_jobject(user.orgClients.ToArray(), filter["orgClient"]));
                            if (subTypeFeature && !orgadmin)
                            {
                                filter["subtype"] = JArray.FromObject(intersect_string_array_and_jobject(user.subtypes.ToArray(), filter["subtype"]));
                            }
                        }
                        else if (noneOriginClientDefiner)
                        {
                            // Types named in username_filter_only skip orgClient and subtype
                            // narrowing and rely on the username key alone. Example: a plain
                            // "user" asking for "alert" with subtypes on and the type not listed
                            // ends with employee_alert_access "0", narrowed orgClient and subtype,
                            // and user.username set.
                            if (!usernameFilterOnlyTypes.Contains(type))
                            {
                                filter["orgClient"] = JArray.FromObject(intersect_string_array_and_jobject(user.orgClients.ToArray(), filter["orgClient"]));
                            }
                            if (subTypeFeature && !usernameFilterOnlyTypes.Contains(type))
                            {
                                filter["subtype"] = JArray.FromObject(intersect_string_array_and_jobject(user.subtypes.ToArray(), filter["subtype"]));
                            }
                            filter["user.username"] = user.username;
                        }
                        else
                        {
                            // A signed-in user holding none of the listed roles is refused.
                            throw new DbAccessGrantorException("There is no enough rules to perform operation: " + type);
                        }
                    }
                    break;
                case "list-entry":
                    var listDataViewer = false;
                    var listDataModifyerRevisor = false;
                    var listDataModifyerPublisher = false;
                    var subtypeManager = false;
                    // Precedence is superuser, then reviser-like (orgadmin, reviser, or publisher
                    // who is also reviser), then publisher alone; no employee_alert_access key is
                    // set for list entries.
                    if (user.inRole("superuser"))
                    {
                        listDataViewer = true;
                    }
                    if (user.inRole("orgadmin"))
                    {
                        listDataModifyerRevisor = true;
                    }
                    if (user.inRole("orgadmin"))
                    {
                        subtypeManager = true;
                    }
                    if (user.inRole("publisher"))
                    {
                        if (user.inRole("reviser"))
                        {
                            listDataModifyerRevisor = true;
                        }
                        else
                        {
                            listDataModifyerPublisher = true;
                        }
                    }
                    if (user.inRole("reviser") && !user.inRole("publisher"))
                    {
                        listDataModifyerRevisor = true;
                    }
                    if (!listDataViewer)
                    {
                        if (listDataModifyerRevisor)
                        {
                            filter["orgClient"] = JArray.FromObject(intersect_string_array_and_jobject(user.orgClients.ToArray(), filter["orgClient"]));
                            // Orgadmins keep their requested subtypes; revisers are also narrowed
                            // by subtype when the feature is on.
                            if (subTypeFeature && !subtypeManager)
                            {
                                filter["subtype"] = JArray.FromObject(intersect_string_array_and_jobject(user.subtypes.ToArray(), filter["subtype"]));
                            }
                        }
                        else if (listDataModifyerPublisher)
                        {
                            filter["orgClient"] = JArray.FromObject(intersect_string_array_and_jobject(user.orgClients.ToArray(), filter["orgClient"]));
                            if (subTypeFeature)
                            {
                                filter["subtype"] = JArray.FromObject(intersect_string_array_and_jobject(user.subtypes.ToArray(), filter["subtype"]));
                            }
                            // Publishers without the reviser role also see only entries tied to
                            // their own username.
                            filter["user.username"] = user.username;

                        }
                        else
                        {
                            throw new DbAccessGrantorException("There is no enough rules to perform operation: " + type);
                        }
                    }
                    break;
                case "batchprocessingstat":
                    var batchviewer = false;
                    var batchreporter = false;
                    var batchviewer_default = false;
                    var subtypeManagerBatch = false;
                    // Superusers see all batch statistics; orgadmin or reporter narrows by
                    // orgClient, with subtypes narrowed for reporters only.
                    if (user.inRole("superuser"))
                    {
                        batchviewer = true;
                    }
                    if (user.inRole("orgadmin"))
                    {
                        subtypeManagerBatch = true;
                    }
                    if (user.inRole("orgadmin") || user.inRole("reporter"))
                    {
                        batchreporter = true;
                    }
                    if (!batchviewer)
                    {
                        if (batchreporter)
                        {
                            filter["orgClient"] = JArray.FromObject(intersect_string_array_and_jobject(user.orgClients.ToArray(), filter["orgClient"]));
                            if (subTypeFeature && !subtypeManagerBatch)
                            {
                                filter["subtype"] = JArray.FromObject(intersect_string_array_and_jobject(user.subtypes.ToArray(), filter["subtype"]));
                            }
                        }
                        else if (batchviewer_default)
                        {
                            filter["orgClient"] = JArray.FromObject(intersect_string_array_and_jobject(user.orgClients.ToArray(), filter["orgClient"]));
                            if (subTypeFeature)
                            {
                                filter["subtype"] = JArray.FromObject(intersect_string_array_and_jobject(user.subtypes.ToArray(), filter["subtype"]));
                            }
                            filter["user.username"] = user.username;
                        }
                        else
                        {
                            // Reached when no role granted batch access.
                            throw new DbAccessGrantorException("There is no enough rules to perform operation: " + type);
                        }
                    }
                    break;
                case "mros_list":
                    var superrmros = false;
                    var reviserorgmros = false;
                    var reportermros = false;

                    var reporterdepmros = false;
                    // Precedence below is superuser, then orgadmin, then reviser or
                    // advanced_mros_reporter, then the basic roles; the first matching flag
                    // decides the filter.
                    if (user.inRole("user") ||
                        user.inRole("technician") ||
                        user.inRole("publisher") ||
                        user.inRole("reporter"))
                    {
                        reportermros = true;
                    }
                    if (user.inRole("orgadmin"))
                    {
                        reviserorgmros = true;
                    }
                    if (user.inRole("reviser"))
                    {
                        reporterdepmros = true;
                    }
                    if (user.inRole("superuser"))
                    {
                        superrmros = true;
                    }
                    if (user.inRole("advanced_mros_reporter"))
                    {
                        reporterdepmros = true;
                    }
                    if (!superrmros)
                    {
                        if (reviserorgmros)
                        {
                            filter["orgClient"] = JArray.FromObject(intersect_string_array_and_jobject(user.orgClients.ToArray(), filter["orgClient"]));
                        }
                        else if (reporterdepmros)
                        {
                            // When the request gives no department and the user has a non-empty
                            // ouAssignment, the filter is pinned to that one department; with no
                            // ouAssignment the department key stays absent.
                            if (filter["department"] == null)
                            {
                                if (user.ouAssignment != null && user.ouAssignment != "")
                                {
                                    filter["department"] = JArray.FromObject(new[] { user.ouAssignment });
                                }
                            }
                            else
                            {
                                // A requested department list is combined with the user's single
                                // ouAssignment through intersect_string_array_and_jobject.
                                filter["department"] = JArray.FromObject(intersect_string_array_and_jobject(new[] { user.ouAssignment }, filter["department"]));
                            }
                            filter["orgClient"] = JArray.FromObject(intersect_string_array_and_jobject(user.orgClients.ToArray(), filter["orgClient"]));
                        }
                        else if (reportermros)
                        {
                            // Basic roles get orgClient narrowing unless the type is in
                            // username_filter_only, and are always limited to their own username.
                            if (!usernameFilterOnlyTypes.Contains(type))
                            {
                                filter["orgClient"] = JArray.FromObject(intersect_string_array_and_jobject(user.orgClients.ToArray(), filter["orgClient"]));
                            }
                            filter["user.username"] = user.username;
                        }
                        else
                        {
                            throw new DbAccessGrantorException("There is no enough rules to perform operation: " + type);
                        }
                    }
                    break;
                default:
                    // Unknown types are refused, including those not moved into the default rule
                    // by config.
                    throw new DbAccessGrantorException("No rules to apply to this object type: " + type);
            }
            // The same filter object received is returned, now carrying the added or narrowed
            // keys.
            return filter;
        }
    }
}
