/*
 * Gives Web API controllers shared helpers for user data, identity errors, uploads and URLs. The
 * user and role managers come from the request's OWIN context on demand. FindUser and FindAllUsers
 * build user return models by joining identity users and role names with org-client and subtype
 * lists from two adapters. FindUser looks up one id, while FindAllUsers loads everything once and
 * joins it in memory.
 */
using AlertViewerApi.Authorization;
using AlertViewerApi.Models;
using AlertViewerApi.Models.DataContext;
using AlertViewerApi.Utilities;
using GlobalLoggerNs;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Configuration;
using System.Web.Http;

namespace AlertViewerApi.Controllers
{
    public class BaseApiController : ApiController
    {
        private static object instanceLock = new object();
        private ModelFactory _modelFactory;
        private ApplicationUserManager _AppUserManager = null;
        private ApplicationRoleManager _AppRoleManager = null;


        protected ApplicationUserManager AppUserManager
        {
            get
            {
                // Falls back to the manager registered in the current request's OWIN context, so
                // this only works while Request is set.
                return _AppUserManager ?? Request.GetOwinContext().GetUserManager<ApplicationUserManager>();
            }
        }

        protected ApplicationRoleManager AppRoleManager
        {
            get
            {
                return _AppRoleManager ?? Request.GetOwinContext().GetUserManager<ApplicationRoleManager>();
            }
        }


        public BaseApiController()
        {
        }

        /// <summary>
        /// Created on first use and reused for the rest of this controller instance.
        /// </summary>
        protected ModelFactory TheModelFactory
        {
            get
            {
                if (_modelFactory == null)
                {
                    _modelFactory = new ModelFactory();
                }

                return _modelFactory;
            }
        }

        /// <summary>
        /// Returns null on success, so callers carry on only when the result is null; a null
        /// IdentityResult becomes a 500 instead.
        /// </summary>
        protected IHttpActionResult GetErrorResult(IdentityResult result)
        {
            if (result == null)
            {
                return InternalServerError();
            }

            if (!result.Succeeded)
            {
                if (result.Errors != null)
                {
                    foreach (string error in result.Errors)
                    {
                        // The empty key records each message as a model-level error rather than
                        // one tied to a property.
                        ModelState.AddModelError("", error);
                    }
                }

                // ModelState may already hold binding errors, which are returned along with the
                // identity errors; a plain 400 is sent only when there is nothing to report.
                if (ModelState.IsValid)
                {
                    // No ModelState errors are available to send, so just return an empty BadRequest.
                    return BadRequest();
                }

                return BadRequest(ModelState);
            }

            return null;
        }

        protected UserReturnModel FindUser(string id)
        {
            GlobalLogger.log("Finding user: " + id, GlobalLogger.LOG_INFO, this);
            var user = AppUserManager.FindById(id);
            if (user == null)
            {
                return null;
            }

            // Blocks on the async role lookup to get the list synchronously.
            var roles = AppUserManager.GetRolesAsync(user.Id).Result;

            var adapter = new OrgClientAdapter();
            string[] orgClients = adapter.getOrgClientsById(id);

            var subtypesAdapter = new SubtypesAdapter();
            string[] subtypes = subtypesAdapter.getSubtypesById(id);
            

            return TheModelFactory.Create(user, roles, orgClients, subtypes);
        }

        protected List<UserReturnModel> FindAllUsers()
        {
            GlobalLogger.log("Finding all users", GlobalLogger.LOG_INFO, this);
            // Roles are included so each user's role links come back in the same query; the
            // entities are not tracked because they are only read.
            var users = AppUserManager.Users.Include(x=>x.Roles).AsNoTracking().ToList();
            var roles = AppRoleManager.Roles
                .Select(c => new { c.Id, c.Name }).AsEnumerable().Select(x => new Tuple<string, string>(x.Id, x.Name)).ToList();
            
            // Maps role id to role name for the in-memory join below; a repeated id keeps the last
            // name seen.
            Dictionary<string, string> rolesDict = new Dictionary<string, string>();
            for (int i = 0; i < roles.Count; i++)
            {
                rolesDict[roles[i].Item1] = roles[i].Item2;
            }

            var adapter = new OrgClientAdapter();
            var orgClientLists = adapter.getOrgClients();

            var subtypesAdapter = new SubtypesAdapter();
            var subtypesLists = subtypesAdapter.getSubtypes();

            var retList = new List<UserReturnModel>();
            for (int i = 0; i < users.Count; i++)
            {
                String curUid = users[i].Id;

                // Role ids with no known name become "" and are then dropped. For example, links
                // R1 and R9 with only R1 in the dictionary give one name. Users missing from the
                // adapter maps get empty lists rather than null.
                retList.Add(TheModelFactory.Create(users[i],
                    users[i].Roles.Select(x => rolesDict.ContainsKey(x.RoleId) ? rolesDict[x.RoleId]:"").Where(x => x.Length > 0).ToList(),
                    orgClientLists.ContainsKey(curUid)?orgClientLists[curUid]:new List<string>(),
                    subtypesLists.ContainsKey(curUid)?subtypesLists[curUid]:new List<string>()));
            }

            return retList;
        }

        /// <summary>
        /// Each call creates a new AuthContext that is not disposed here, so the caller owns its
        /// lifetime.
        /// </summary>
        protected System.Data.Entity.Core.Objects.ObjectContext getCtx()
        {
            AuthContext authctx = new AuthContext();
            return ((System.Data.Entity.Infrastructure.IObjectContextAdapter)authctx).ObjectContext;
        }
        /// <summary>
        /// Returns the files uploaded in the http request
        /// </summary>
        /// <param name="httpRequest">HTTP request</param>
        /// <returns></returns>
        protected List<HttpPostedFile> getRequestFiles(HttpRequest httpRequest)
        {
            List<HttpPostedFile> uploadedFiles = new List<HttpPostedFile>();
            if (httpRequest.Files.Count > 0)
            {
                // Enumerating the collection yields form field names, and each name is used to
                // fetch its posted file.
                foreach (string file in httpRequest.Files)
                {
                    uploadedFiles.Add(httpRequest.Files[file]);
                }
            }
            return uploadedFiles;
        }
        public static string getFilesEndpointUrl(HttpRequest httpRequest)
        {
            string addr = WebConfigurationManager.AppSettings["public-addr"];
            if (string.IsNullOrEmpty(addr))
            {
                string protocol = "http";
                if (httpRequest.ServerVariables["HTTPS"].ToUpper() == "ON")
                {
                    protocol = "https";
                }
                addr = protocol + "://" + httpRequest.ServerVariables["HTTP_HOST"];
            }
            return addr + "/api/v1/files";
        }
    }
}
