/*
 * Brings a user's roles, org clients and, optionally, subtypes in line with supplied arrays. Each
 * of the three parts runs only when its array is non-null, so null means leave that part
 * unchanged. Roles go through the identity user manager and touch only a fixed set of managed
 * roles. Org clients and subtypes are written through OrgClientAdapter and SubtypesAdapter.
 */
namespace AlertViewerApi.Utilities
{
    using AlertViewerApi.Authorization;
    using AlertViewerApi.Controllers;
    using AlertViewerApi.Helpers;
    using AlertViewerApi.Models;
    using AlertViewerApi.Models.DataContext;
    using CsvHelper;
    using GlobalLoggerNs;
    using Microsoft.AspNet.Identity;
    using Microsoft.AspNet.Identity.EntityFramework;
    using Microsoft.AspNet.Identity.Owin;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Owin;
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Data.Entity;
    using System.IO.Compression;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Net.Http;
    using System.Net.Mail;
    using System.Web;
    using System.Web.Configuration;
    using ICSharpCode.SharpZipLib.Zip;
    using ICSharpCode.SharpZipLib.Core;
    using System.Dynamic;
    using System.Data.Odbc;
    using System.Data.SqlClient;

    public class ExternalRolesAdapter
    {
        public ExternalRolesAdapter()
        {
        }

        public void setRolesAndOrgClient(User user, string[] newroles, string[] neworgclients, string[] newsubtypes = null, bool saml = false)
        {
            OrgClientAdapter orgClientAdapter = new OrgClientAdapter();
            ApplicationUserManager userManager = new ApplicationUserManager(new UserStore<User>(new AuthContext()));

            if (newroles != null)
            {
                // acquire current roles of user
                IList<string> roles = userManager.GetRoles(user.Id);
                // Only these roles are added or removed; any other role the user holds stays
                // untouched, and names in newroles outside this list are ignored. With saml set,
                // reporter and the two plibadmin roles drop out of the list, so such calls can
                // neither grant nor revoke them.
                List<string> incoming_roles = new List<string>(new string[] { "superuser", "publisher", "reviser", "technician", "user", "orgadmin", "backoffice", "mediasearcher" });
                if (!saml)
                {
                    incoming_roles.Add("reporter");
                    incoming_roles.Add("plibadmin_read");
                    incoming_roles.Add("plibadmin_write");
                }
                List<string> addRoles = new List<string>();
                List<string> remRoles = new List<string>();

                // selective logic for instructed roles
                if (newroles.Length > 0)
                {
                    // Example: the user holds user and reporter, newroles is {publisher} and saml
                    // is false, so user and reporter are removed and publisher is added; with saml
                    // true, reporter is kept.
                    for (int i = 0; i < incoming_roles.Count(); i++)
                    {
                        string role = incoming_roles[i];
                        // role active and not instructed
                        if (roles.Contains(role) && !newroles.Contains(role))
                        {
                            remRoles.Add(role);
                        }
                        // role not active and instructed
                        if (!roles.Contains(role) && newroles.Contains(role))
                        {
                            addRoles.Add(role);
                        }
                    }
                }
                // total clearage
                else
                {
                    // An empty newroles array removes every managed role the user holds.
                    foreach (string role in incoming_roles)
                    {
                        if (roles.Contains(role))
                        {
                            remRoles.Add(role);
                        }
                    }
                }
                // debug
                foreach (string s in addRoles)
                {
                    GlobalLogger.log("Add role: " + s, GlobalLogger.VERBOSE, this);
                }
                foreach (string s in remRoles)
                {
                    GlobalLogger.log("Remove role: " + s, GlobalLogger.VERBOSE, this);
                }
                // execution
                userManager.AddToRoles(user.Id, addRoles.ToArray());
                // Additions are applied before removals, each as a single call covering all listed
                // roles.
                userManager.RemoveFromRoles(user.Id, remRoles.ToArray());
            }

            // assign OrgClients to user
            if (neworgclients != null)
            {
                List<string> newOrgClients = new List<string>(neworgclients);
                List<string> dbOrgClients = new List<string>(orgClientAdapter.getOrgClientsById(user.Id));
                // Both lists are sorted so order does not matter: stored {B, A} and incoming {A,
                // B} compare equal and nothing is written. Duplicates do count, since
                // SequenceEqual compares element by element.
                newOrgClients.Sort();
                dbOrgClients.Sort();
                // only write if data has changed
                if (!dbOrgClients.SequenceEqual(newOrgClients))
                {
                    orgClientAdapter.setOrgClientsById(user.Id, newOrgClients.ToArray());
                }
            }

            // Subtypes are written on every call when the subtypes-logic setting is exactly "true"
            // and an array is given, without comparing against stored values.
            if (WebConfigurationManager.AppSettings["subtypes-logic"] == "true" && newsubtypes != null)
            {
                SubtypesAdapter subtypesAdapter = new SubtypesAdapter();
                subtypesAdapter.setSubtypesById(user.Id, newsubtypes);
            }
        }
    }
}
