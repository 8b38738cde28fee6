/*
 * Identity entity types: Role extends IdentityRole, and User extends IdentityUser with extra
 * profile columns. User passes claims-identity creation to the user manager it is given.
 */
using AlertViewerApi.Authorization;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using System.Threading.Tasks;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.AspNet.Identity.Owin;
namespace AlertViewerApi.Models
{
    public class Role : IdentityRole
    {
       

        public Role() { }
        /// <summary>
        /// Lets callers create a role from just its name.
        /// </summary>
        public Role(string name) : base(name) { }
    }

    public class User : IdentityUser
    {

      


        public string OUAssignment { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Phone { get; set; }
        public string Position { get; set; }
        public string GoAML_reporting_user_code { get; set; }


        /// <summary>
        /// Delegates to the manager, which builds the identity from this user under the given
        /// authentication type.
        /// </summary>
        public async Task<System.Security.Claims.ClaimsIdentity> GenerateUserIdentityAsync(UserManager<User> manager, string authenticationType)
        {
            var userIdentity = await manager.CreateIdentityAsync(this, authenticationType);
            return userIdentity;
        }
    }
}
