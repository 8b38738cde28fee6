/*
 * Defines the Entity Framework Identity context for users and roles on the connection string named
 * "DbConnection", plus the initializer that seeds it. Every constructed context registers
 * AuthContextInitializer, which, being a CreateDatabaseIfNotExists, runs Seed only when it creates
 * a missing database. Seed first creates each listed role, then for each seed user ensures its
 * role, its account and its role membership. Each step checks for existing data first, so repeated
 * runs add no duplicates.
 */
using AlertViewerApi.Authorization;
using Microsoft.AspNet.Identity.EntityFramework;
using System;
using System.Collections.Generic;
using System.Web;
using System.Data.Entity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.AspNet.Identity;

namespace AlertViewerApi.Models.DataContext
{
    public class AuthContext : IdentityDbContext<User>
    {
        public AuthContext()
            : base("DbConnection")
        {   // این دستور برای وارد کردن دیتای اولیه می باشد
            // Registering here means the initializer is set before the database is first touched
            // through this context, however the context is obtained.
            Database.SetInitializer<AuthContext>(new AuthContextInitializer());
        }

        /// <summary>
        /// Returns a new, independent context; the caller owns it and its disposal.
        /// </summary>
        public static AuthContext Create()
        {
            return new AuthContext();
        }

    }

    class AuthContextInitializer : CreateDatabaseIfNotExists<AuthContext>
    {
        protected override void Seed(AuthContext context)
        {
            var userManager = new AlertViewerApi.Authorization.ApplicationUserManager(new Microsoft.AspNet.Identity.EntityFramework.UserStore<User>(context));

            var roleManager = new AlertViewerApi.Authorization.ApplicationRoleManager
                                          (new RoleStore<Role>(context));


            // اینجا می توان کاربران اولیه را به برنامه اضافه کرد
            List<Dictionary<string, string>> users = new List<Dictionary<string, string>> {
                new Dictionary <string,string> { { "name", "sup" }, { "password", "<SEED_USER_PASSWORD>" }, { "role", "superuser" } }
           

            };
            List<string> roles = new List<string> { "superuser", "backoffice", "publisher", "reviser", "technician", "user", "reporter", "orgadmin", "mediasearcher", "plibadmin_write", "plibadmin_read", "client_representative", "middle_office", "compliance", "regional_manager", "team_leader", "management", "csv_downloader" };


            // Roles are created before users so that AddToRole below finds them.
            foreach (var rolename in roles)
            {
                if (!roleManager.RoleExists(rolename))
                {
                    roleManager.Create(new Role(rolename));
                }
            }

            foreach (var us in users)
            {
                String rolename = us["role"];

                // Covers a seed user whose role is not in the roles list above.
                if (!roleManager.RoleExists(rolename))
                {
                    roleManager.Create(new Role(rolename));
                }
                string username = us["name"];

                var user = userManager.FindByName(username);
                if (user == null)

                {
                    // The IdentityResult from Create is not inspected; the user is read back by
                    // name to get its generated Id.
                    userManager.Create(new User { UserName = username }, us["password"]);
                    user = userManager.FindByName(username);
                }

                // Skips the membership insert when the user already has the role.
                if (!userManager.IsInRole(user.Id, rolename))
                {
                    userManager.AddToRole(user.Id, rolename);

                }


            }
            base.Seed(context);

        }
    }


}
