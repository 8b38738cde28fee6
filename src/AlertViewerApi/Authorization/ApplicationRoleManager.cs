/*
 * Role manager for the application's Role entities. Create builds one for each OWIN request over
 * that request's AuthContext. Its RoleStore reads and writes roles through that context.
 */
using AlertViewerApi.Models;
using AlertViewerApi.Models.DataContext;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;

namespace AlertViewerApi.Authorization
{
    public class ApplicationRoleManager : RoleManager<Role>
    {
        public ApplicationRoleManager(IRoleStore<Role> roleStore)
            : base(roleStore)
        {
        }

        /// <summary>
        /// One manager per request, over the request's AuthContext (CreatePerOwinContext in Startup).
        /// </summary>
        public static ApplicationRoleManager Create(IdentityFactoryOptions<ApplicationRoleManager> options, IOwinContext context)
        {
            // Startup registers AuthContext.Create before the managers. That order is what makes
            // this AuthContext exist when Create runs, so roles and users share one context.
            var authContext = context.Get<AuthContext>();
            return new ApplicationRoleManager(new RoleStore<Role>(authContext));
        }
    }
}
