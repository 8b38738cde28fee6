/*
 * User manager for the application's User entities. Create builds one for each OWIN request, and
 * its UserStore works through the AuthContext that Startup put into that request.
 */
using AlertViewerApi.Models;
using AlertViewerApi.Models.DataContext;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;

namespace AlertViewerApi.Authorization
{
    public class ApplicationUserManager : UserManager<User>
    {
        public ApplicationUserManager(IUserStore<User> store)
            : base(store)
        {
        }

        /// <summary>
        /// One manager per request, over the request's AuthContext (CreatePerOwinContext in Startup).
        /// </summary>
        public static ApplicationUserManager Create(IdentityFactoryOptions<ApplicationUserManager> options, IOwinContext context)
        {
            // The AuthContext has to be registered before this factory runs. Otherwise there is no
            // context to build the store on.
            var authContext = context.Get<AuthContext>();
            return new ApplicationUserManager(new UserStore<User>(authContext));
        }
    }
}
