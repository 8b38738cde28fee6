/*
 * Builds the response shapes for users and roles: ModelFactory turns a User plus caller-supplied
 * role, org-client and subtype lists into a UserReturnModel, and cuts an IdentityRole down to a
 * RoleReturnModel. The factory does no lookups, so the list contents come entirely from the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace AlertViewerApi.Models
{
    public class ModelFactory
    {
        /// <summary>
        /// The three lists are assigned as the same instances that were passed in, and a null list
        /// leaves its property null; appUser itself must not be null.
        /// </summary>
        public UserReturnModel Create(User appUser, IList<string> roles, IList<string> orgClients, IList<string> subtypes)
        {
            return new UserReturnModel
            {
                id = appUser.Id,
                username = appUser.UserName,
                email = appUser.Email,
                ouAssignment = appUser.OUAssignment,
                roles = roles,
                orgClients = orgClients,
                subtypes = subtypes,
                firstname = appUser.FirstName,
                lastname = appUser.LastName,
                phone = appUser.Phone,
                position = appUser.Position,
                goAML_reporting_user_code = appUser.GoAML_reporting_user_code
            };
        }

        /// <summary>
        /// Only the role's id and name are carried into the result.
        /// </summary>
        public RoleReturnModel Create(Microsoft.AspNet.Identity.EntityFramework.IdentityRole appRole)
        {
            return new RoleReturnModel
            {
                id = appRole.Id,
                name = appRole.Name
            };
        }
    }

    public class UserReturnModel
    {
        public string id { get; set; }
        public string username { get; set; }
        public string ouAssignment { get; set; }
        public string firstname { get; set; }
        public string lastname { get; set; }
        public string phone { get; set; }
        public string position { get; set; }
        public string email { get; set; }
        public string goAML_reporting_user_code { get; set; }
        public IList<string> roles { get; set; }
        public IList<string> orgClients { get; set; }
        public IList<string> subtypes { get; set; }

        /// <summary>
        /// Returns true when role is found in roles. A null roles list throws
        /// NullReferenceException, and matching follows the list's own IndexOf, so with a
        /// List&lt;string&gt; "Admin" does not match "admin".
        /// </summary>
        public bool inRole(string role)
        {
            return roles.IndexOf(role) != -1;
        }
    }
    
    public class RoleReturnModel
    {
        public string id { get; set; }
        public string name { get; set; }
    }
}
