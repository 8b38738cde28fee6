using AlertViewerApi.Models;
using AlertViewerApi.Utilities;
using GlobalLoggerNs;
using Microsoft.AspNet.Identity;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;

namespace AlertViewerApi.Controllers
{
    /// <summary>
    /// Handles user CRUD, role, organisation client and subtype assignment. Access depends on the
    /// caller's roles and on shared organisation clients.
    /// </summary>
    public class UsersController : BaseApiController
    {
        private static object user_lock = new object();
        /// <summary>
        /// Check if user has access to all areas
        /// </summary>
        private bool hasFullAccess()
        {
            // FindUser must return a user for the caller; a null result throws
            // NullReferenceException on roles.
            UserReturnModel user = FindUser(HttpContext.Current.GetOwinContext().Request.User.Identity.GetUserId());
            return user.roles.Contains("superuser");
        }

        /// <summary>
        /// Returns false after adding a ModelState error, so callers can return
        /// BadRequest(ModelState) directly. Superusers always pass once the target exists.
        /// </summary>
        private bool canMutate(string id)
        {
            User mutated_user = AppUserManager.FindById(id);

            if (mutated_user == null)
            {
                ModelState.AddModelError("", "Did not find user");
                return false;
            }

            UserReturnModel current_user = FindUser(HttpContext.Current.GetOwinContext().Request.User.Identity.GetUserId());

            // Superusers can mutate anything
            if (current_user.roles.Contains("superuser"))
            {
                return true;
            }

            IList<string> mutated_user_roles = AppUserManager.GetRoles(mutated_user.Id);

            // Superusers cannot be mutated
            if (mutated_user_roles.Contains("superuser"))
            {
                ModelState.AddModelError("", "No access to these roles");
                return false;
            }

            // Only superusers can mutate orgadmins
            if (!current_user.roles.Contains("orgadmin") && mutated_user_roles.Contains("orgadmin"))
            {
                // The condition lets orgadmins mutate other orgadmins. Only callers without
                // orgadmin, such as backoffice, are refused here.
                ModelState.AddModelError("", "No access to these roles");
                return false;
            }

            // Check that orgadmins does not mutate users they dont have access to
            OrgClientAdapter orgClientAdapter = new OrgClientAdapter();
            string[] mutated_user_org_clients = orgClientAdapter.getOrgClientsById(id);
            string[] current_user_org_clients = current_user.orgClients.ToArray();

            // Check if this user can see the user being mutated
            if (mutated_user_org_clients.Count() != 0 && mutated_user_org_clients.Intersect(current_user_org_clients).Count() == 0)
            {
                ModelState.AddModelError("", "No access to this user");
                return false;
            }

            return true;
        }

        // GET: api/v1/users
        /// <summary>
        /// Get list of users.
        /// </summary>
        /// <response code="200">OK. Returns list of users.</response>
        /// <remarks>
        /// Available to: 'superuser', 'reviser', 'backoffice', 'user', 'orgadmin', 'client_representative',
        /// 'middle_office', 'compliance', 'regional_manager', 'team_leader', 'management'
        ///
        /// Organisation clients available: superusers see all users, others see users sharing an organisation client
        ///
        /// </remarks>
        [HttpGet]
        [Route("api/v1/users")]
        [Authorize(Roles = "superuser,reviser,backoffice,user,orgadmin,client_representative,middle_office,compliance,regional_manager,team_leader,management")]
        public IHttpActionResult GetList()
        {
            bool full_access = hasFullAccess();
            UserReturnModel currentUserModel = FindUser(HttpContext.Current.GetOwinContext().Request.User.Identity.GetUserId());
            IList<string> currentUserOrgClients = currentUserModel.orgClients;
            List<UserReturnModel> usersQuery = FindAllUsers();
            List<UserReturnModel> users = new List<UserReturnModel>();

            // Filter wrong organisation clients
            foreach (UserReturnModel user in usersQuery)
            {
                // Superusers can see all
                if (full_access || user.orgClients.Intersect(currentUserOrgClients).Count() != 0)
                {
                    users.Add(user);
                }
            }

            return Ok(users.OrderBy(x => x.username).ToList<UserReturnModel>());
        }

        // POST: api/v1/users
        /// <summary>
        ///     Create a new user
        /// </summary>
        /// <param name="_createUserModel">Create user model</param>
        /// <response code="201">CREATED. Returns the created user.</response>
        /// <response code="400">BAD. Invalid ModelState</response>
        /// <response code="409">CONFLICT. Indicated that the provided username already exists</response>
        /// <response code="500">INTERNAL SERVER ERROR. The server failed to create the user</response>
        /// <remarks>
        /// Available to: 'superuser', 'orgadmin', 'backoffice'
        /// </remarks>
        [HttpPost]
        [Route("api/v1/users")]
        [Authorize(Roles = "superuser,orgadmin,backoffice")]
        public IHttpActionResult Create(CreateUserBindingModel _createUserModel)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            User user = AppUserManager.FindByName(_createUserModel.UserName);

            if (user != null)
            {
                return Conflict();
            }

            user = new User()
            {
                UserName = _createUserModel.UserName,
                Email = _createUserModel.Email,
                OUAssignment = _createUserModel.OUAssignment,
                FirstName = _createUserModel.FirstName,
                LastName = _createUserModel.LastName,
                Phone = _createUserModel.Phone,
                Position = _createUserModel.Position,
                GoAML_reporting_user_code = _createUserModel.GoAML_reporting_user_code
            };

            IdentityResult result;

            // With no password, the user is created without one and cannot sign in with a password
            // until it is set through Update.
            if (_createUserModel.Password != null)
            {
                result = AppUserManager.Create(user, _createUserModel.Password);
            }
            else
            {
                result = AppUserManager.Create(user);
            }

            // The user is read back by name, so 201 is only returned when the stored record can be
            // found again.
            user = AppUserManager.FindByName(user.UserName);
            if (result.Succeeded && user != null)
            {
                return Created("", FindUser(user.Id));
            }
            else
            {
                return InternalServerError();
            }
        }

        // PUT: api/v1/users/:id
        /// <summary>
        ///     Update existing user.
        /// </summary>
        /// <param name="id" example="c1b07631-6bb1-4ebb-9121-fa829898f7c3">User id</param>
        /// <param name="updateUserModel">Update user model</param>
        /// <response code="200">OK. Returns updated user</response>
        /// <response code="400">BAD. Invalid ModelState</response>
        /// <response code="404">NOT FOUND. Indicated that the provided user does not exists</response>
        /// <response code="500">INTERNAL SERVER ERROR. The server failed to update the user</response>
        /// <remarks>
        /// Available to: 'superuser', 'orgadmin', 'backoffice', own user
        /// </remarks>
        [HttpPut]
        [Route("api/v1/users/{id}")]
        [Authorize]
        public IHttpActionResult Update(string id, UpdateUserBindingModel updateUserModel)
        {
            User user = AppUserManager.FindById(id);
            if (user == null)
            {
                return NotFound();
            }

            UserReturnModel currentUser = FindUser(HttpContext.Current.GetOwinContext().Request.User.Identity.GetUserId());

            // Check if current user is admin
            if (currentUser.roles.Contains("superuser") || currentUser.roles.Contains("orgadmin") || currentUser.roles.Contains("backoffice"))
            {
                // Superusers skip canMutate. orgadmin and backoffice callers must pass it, and its
                // errors land in ModelState for the 400.
                if (!hasFullAccess() && !canMutate(id))
                {
                    return BadRequest(ModelState);
                }
            }
            // No access
            else if (currentUser.id != id)
            {
                return NotFound();
            }

            if (!String.IsNullOrEmpty(updateUserModel.UserName))
            {
                user.UserName = updateUserModel.UserName;
            }

            if (!String.IsNullOrEmpty(updateUserModel.Email))
            {
                user.Email = updateUserModel.Email;
            }

            // Unlike UserName and Email, these fields are always overwritten. A request that omits
            // them sets them to null.
            user.OUAssignment = updateUserModel.OUAssignment;
            user.FirstName = updateUserModel.FirstName;
            user.LastName = updateUserModel.LastName;
            user.Phone = updateUserModel.Phone;
            user.Position = updateUserModel.Position;
            user.GoAML_reporting_user_code = updateUserModel.GoAML_reporting_user_code;

            // ModelState is only checked when a password field is sent. Without one, the request
            // updates the profile even if other bindings failed validation.
            if (updateUserModel.Password != null || updateUserModel.ConfirmPassword != null)
            {
                if (ModelState.IsValid)
                {
                    user.PasswordHash = AppUserManager.PasswordHasher.HashPassword(updateUserModel.Password);
                }
                else
                {
                    return BadRequest(ModelState);
                }
            }

            IdentityResult result = AppUserManager.Update(user);

            if (result.Succeeded)
            {
                return Ok(FindUser(user.Id));
            }

            return InternalServerError();
        }

        // GET: api/v1/user
        /// <summary>
        ///     Get current logged in user.
        /// </summary>
        /// <response code="200">OK. Returns logged in user.</response>
        /// <response code="404">NOT FOUND. Current user not found.</response>
        /// <remarks>
        /// Available to: authenticated users. 
        /// </remarks>
        [HttpGet]
        [Route("api/v1/user")]
        [Authorize]
        public IHttpActionResult GetCurrent()
        {
            GlobalLogger.log("GetCurrent", LogLevels.INFO, this);
            if (User != null)
            {
                GlobalLogger.log(User.Identity.Name, LogLevels.INFO, this);
                // The caller may be authenticated yet carry no user id claim, in which case there
                // is no user to return.
                if (HttpContext.Current.User.Identity.GetUserId() == null) return NotFound();
            }
            else
            {
                GlobalLogger.log("Current user is null", LogLevels.FATAL, this);
                return NotFound();
            }

            return Ok(FindUser(User.Identity.GetUserId()));
        }

        // GET: api/v1/users/:id
        /// <summary>
        ///     Get user.
        /// </summary>
        /// <param name="id" example="c1b07631-6bb1-4ebb-9121-fa829898f7c3">Id of user</param>
        /// <response code="200">OK. Returns user with specified id.</response>
        /// <response code="404">NOT FOUND. No ID given.</response>
        /// <remarks>
        /// Available to: 'superuser', 'backoffice', 'orgadmin'
        /// </remarks>
        [HttpGet]
        [Route("api/v1/users/{id}")]
        [Authorize(Roles = "superuser,backoffice,orgadmin")]
        public IHttpActionResult Get(string id)
        {
            // A null id returns 404 rather than 400.
            if (id != null)
            {
                GlobalLogger.log("Get: " + id, LogLevels.INFO, this);
                UserReturnModel user = FindUser(id);

                // Superusers can see all, others only users sharing an organisation client
                if (user != null && !hasFullAccess())
                {
                    UserReturnModel currentUser = FindUser(HttpContext.Current.GetOwinContext().Request.User.Identity.GetUserId());
                    // As in GetList, a target with no organisation clients is hidden from
                    // non-superusers, who get 404 rather than 403.
                    if (user.orgClients.Intersect(currentUser.orgClients).Count() == 0)
                    {
                        return NotFound();
                    }
                }

                if (user != null)
                {
                    return Ok(user);
                }
            }
            return NotFound();
        }

        // DELETE: api/v1/users/:id
        /// <summary>
        ///     Delete user.
        /// </summary>
        /// <param name="id" example="c1b07631-6bb1-4ebb-9121-fa829898f7c3">Id of user</param>
        /// <response code="200">OK.</response>
        /// <response code="400">BAD. No access to the user.</response>
        /// <response code="404">NOT FOUND. User not found or invalid ID.</response>
        /// <remarks>
        /// Available to: 'superuser', 'orgadmin'
        /// </remarks>
        [HttpDelete]
        [Route("api/v1/users/{id}")]
        [Authorize(Roles = "superuser,orgadmin")]
        public IHttpActionResult Delete(string id)
        {
            // canMutate runs before the lookup below. For an unknown id, non-superusers get 400
            // with "Did not find user", while superusers reach the lookup and get 404.
            if (!hasFullAccess() && !canMutate(id))
            {
                return BadRequest(ModelState);
            }
            var user = AppUserManager.FindById(id);
            if (user != null)
            {
                // Role links are removed before the user row is deleted.
                AppUserManager.RemoveFromRoles(id);
                AppUserManager.Delete(user);
                return Ok();
            }
            return NotFound();
        }

        // PUT: api/v1/users/:id/roles
        /// <summary>
        ///     Update roles for user.
        /// </summary>
        /// <param name="id" example="c1b07631-6bb1-4ebb-9121-fa829898f7c3">Id of user</param>
        /// <param name="roles">Roles of user.</param>
        /// <response code="200">OK. Returns the user.</response>
        /// <response code="400">BAD. Unknown roles, no access or failed to update roles</response>
        /// <response code="404">NOT FOUND. User not found.</response>
        /// <remarks>
        /// Available to: 'superuser', 'orgadmin', 'backoffice'
        /// </remarks>
        [HttpPut]
        [Route("api/v1/users/{id}/roles")]
        [Authorize(Roles = "superuser,orgadmin,backoffice")]
        public IHttpActionResult AssignRoles(string id, [FromBody]JToken roles)
        {
            User user = AppUserManager.FindById(id);
            if (user == null)
            {
                return NotFound();
            }

            // A body without a "roles" key changes nothing and returns the user as stored. No
            // access check runs on this path.
            if (roles == null || roles["roles"] == null)
            {
                return Ok(FindUser(id));
            }

            string[] newRoles = roles["roles"].ToObject<string[]>();
            // Except uses the default string comparer, so role names must match exactly, including
            // case.
            string[] nonexistantRoles = newRoles.Except(AppRoleManager.Roles.Select(x => x.Name)).ToArray();

            if (nonexistantRoles.Count() > 0)
            {
                ModelState.AddModelError("", String.Format("Roles '{0}' does not exixts in the system", string.Join(",", nonexistantRoles)));
                return BadRequest(ModelState);
            }

            UserReturnModel currentUser = FindUser(HttpContext.Current.GetOwinContext().Request.User.Identity.GetUserId());
            IList<string> userRoles = AppUserManager.GetRoles(user.Id);

            // Check if not superuser and is setting other's roles
            if (!hasFullAccess())
            {
                // Check if user can mutate
                if (!canMutate(id))
                {
                    return BadRequest(ModelState);
                }

                // If nonsuperuser wants to add roles they don't have access to.
                if (newRoles.Contains("superuser"))
                {
                    ModelState.AddModelError("", "No access to add these roles");
                    return BadRequest(ModelState);
                }

                // Only superusers can mutate orgadmins
                if (!currentUser.roles.Contains("orgadmin") && newRoles.Contains("orgadmin"))
                {
                    ModelState.AddModelError("", "No access to these roles");
                    return BadRequest(ModelState);
                }
            }
            
            // Remove old roles
            if (!AppUserManager.RemoveFromRoles(user.Id, userRoles.ToArray()).Succeeded)
            {
                ModelState.AddModelError("", "Failed to remove user roles");
                return BadRequest(ModelState);
            }

            // Add new roles
            IdentityResult result = AppUserManager.AddToRoles(user.Id, newRoles);

            // This runs before result is checked, so it always sees whatever roles the store
            // holds, including after a failed AddToRoles.
            PlibRolesAdapter plibAdapter = new PlibRolesAdapter();
            plibAdapter.updateRolesAndOrgClient(user);

            if (result.Succeeded)
            {
                return Ok(FindUser(id));
            }

            ModelState.AddModelError("", "Failed to add user roles");
            return BadRequest(ModelState);
        }

        // PUT: api/v1/users/:id/org-clients
        /// <summary>
        ///     Update organisation clients for user.
        /// </summary>
        /// <param name="id" example="c1b07631-6bb1-4ebb-9121-fa829898f7c3">Id of user</param>
        /// <param name="orgClients">Organisation clients.</param>
        /// <response code="200">OK. Returns the user.</response>
        /// <response code="400">Bad. No access to the user.</response>
        /// <response code="404">NOT FOUND. User not found.</response>
        /// <remarks>
        /// Available to: 'superuser', 'orgadmin', 'backoffice'
        /// 
        /// Organisation clients accessible: authenticated user's
        /// </remarks>
        [HttpPut]
        [Route("api/v1/users/{id}/org-clients")]
        [Authorize(Roles = "superuser,orgadmin,backoffice")]
        public IHttpActionResult AssignOrgClients(string id, [FromBody]JToken orgClients)
        {
            User user = AppUserManager.FindById(id);
            if (user == null)
            {
                return NotFound();
            }

            // A body without an "orgClients" key changes nothing, and the user is returned as
            // stored without an access check.
            if (orgClients != null && orgClients["orgClients"] != null)
            {
                string[] newOrgClients = orgClients["orgClients"].ToObject<string[]>();
                OrgClientAdapter orgClientAdapter = new OrgClientAdapter();

                if (!hasFullAccess())
                {
                    // Check if user can mutate
                    if (!canMutate(id))
                    {
                        return BadRequest(ModelState);
                    }

                    // FindUser(id) supplies the target's current organisation clients, which the
                    // merge below keeps unless the caller holds them.
                    string[] currentOrgClients = FindUser(id).orgClients.ToArray();
                    UserReturnModel currentUser = FindUser(HttpContext.Current.GetOwinContext().Request.User.Identity.GetUserId());
                    string[] currentUsersOrgClients = currentUser.orgClients.ToArray();

                    // Filter unavailable accessible organisation clients from the user setting the new org clients
                    // Merge the organisation clients with the filtered organisation clients
                    newOrgClients = newOrgClients.Where(x => currentUsersOrgClients.Contains(x)).Union(currentOrgClients.Where(x => !currentUsersOrgClients.Contains(x))).ToArray();
                }

                // For superusers the request's list is stored unfiltered and replaces the target's
                // organisation clients entirely.
                orgClientAdapter.setOrgClientsById(id, newOrgClients);

                PlibRolesAdapter plibAdapter = new PlibRolesAdapter();
                plibAdapter.updateRolesAndOrgClient(user);
            }
            return Ok(FindUser(id));
        }

        // PUT: api/v1/users/:id/subtypes
        /// <summary>
        ///     Update subtypes for user.
        /// </summary>
        /// <param name="id" example="c1b07631-6bb1-4ebb-9121-fa829898f7c3">Id of user</param>
        /// <param name="subtypes">Subtypes.</param>
        /// <response code="200">OK. Returns the user.</response>
        /// <response code="400">Bad. No access to the user.</response>
        /// <response code="404">NOT FOUND. User not found.</response>
        /// <remarks>
        /// Available to: 'superuser', 'orgadmin', 'backoffice'
        /// </remarks>
        [HttpPut]
        [Route("api/v1/users/{id}/subtypes")]
        [Authorize(Roles = "superuser,backoffice,orgadmin")]
        public IHttpActionResult AssignSubtypes(string id, [FromBody]JToken subtypes)
        {
            User user = AppUserManager.FindById(id);
            if (user == null)
            {
                return NotFound();
            }

            if (!hasFullAccess() && !canMutate(id))
            {
                return BadRequest(ModelState);
            }

            // A body without a "subtypes" key leaves subtypes unchanged. The access check above
            // still applies.
            if (subtypes != null && subtypes["subtypes"] != null)
            {
                string[] newSubtypes = subtypes["subtypes"].ToObject<string[]>();
                SubtypesAdapter subtypesAdapter = new SubtypesAdapter();
                subtypesAdapter.setSubtypesById(id, newSubtypes);
            }
            return Ok(FindUser(id));
        }
    }
}
