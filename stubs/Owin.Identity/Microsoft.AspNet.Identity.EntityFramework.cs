// Stand-in for the Microsoft.AspNet.Identity.EntityFramework package: IdentityUser, IdentityRole, IdentityUserRole,
// IdentityDbContext<TUser> (an EF6 DbContext with the tables AspNetUsers, AspNetRoles, AspNetUserRoles) and the
// UserStore/RoleStore over it.
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Microsoft.AspNet.Identity;

namespace Microsoft.AspNet.Identity.EntityFramework
{
    /// <summary>
    /// Holds only Id, UserName, Email, PasswordHash and Roles. The real IdentityUser also has
    /// members such as SecurityStamp, EmailConfirmed, PhoneNumber, Claims and Logins.
    /// </summary>
    public class IdentityUser : IUser<string>
    {
        public IdentityUser()
        {
            Id = Guid.NewGuid().ToString();
            Roles = new List<IdentityUserRole>();
        }

        public virtual string Id { get; set; }
        public virtual string UserName { get; set; }
        public virtual string Email { get; set; }
        public virtual string PasswordHash { get; set; }
        public virtual ICollection<IdentityUserRole> Roles { get; private set; }
    }

    public class IdentityRole : IRole<string>
    {
        public IdentityRole()
        {
            Id = Guid.NewGuid().ToString();
            Users = new List<IdentityUserRole>();
        }

        public IdentityRole(string roleName) : this()
        {
            Name = roleName;
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public virtual ICollection<IdentityUserRole> Users { get; private set; }
    }

    public class IdentityUserRole
    {
        public virtual string UserId { get; set; }
        public virtual string RoleId { get; set; }
    }

    public class IdentityDbContext<TUser> : DbContext where TUser : IdentityUser
    {
        public IdentityDbContext(string nameOrConnectionString) : base(nameOrConnectionString)
        {
        }

        public virtual IDbSet<TUser> Users { get; set; }
        public virtual IDbSet<IdentityRole> Roles { get; set; }

        /// <summary>
        /// Maps only the users, roles and user-roles tables. The real context also maps
        /// AspNetUserClaims and AspNetUserLogins.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            var users = modelBuilder.Entity<TUser>().ToTable("AspNetUsers");
            users.HasMany(u => u.Roles).WithRequired().HasForeignKey(ur => ur.UserId);
            users.Property(u => u.UserName).IsRequired().HasMaxLength(256);
            users.Property(u => u.Email).HasMaxLength(256);

            modelBuilder.Entity<IdentityUserRole>().HasKey(r => new { r.UserId, r.RoleId }).ToTable("AspNetUserRoles");

            var roles = modelBuilder.Entity<IdentityRole>().ToTable("AspNetRoles");
            roles.Property(r => r.Name).IsRequired().HasMaxLength(256);
            roles.HasMany(r => r.Users).WithRequired().HasForeignKey(ur => ur.RoleId);

            // Role classes of the application (e.g. Role : IdentityRole) share AspNetRoles, told apart by the
            // Discriminator column.
            foreach (Type type in typeof(TUser).Assembly.GetTypes())
            {
                if (type.IsClass && !type.IsAbstract && type.IsSubclassOf(typeof(IdentityRole)))
                {
                    modelBuilder.RegisterEntityType(type);
                }
            }
        }
    }

    public class UserStore<TUser> : IUserStore<TUser> where TUser : IdentityUser
    {
        private bool disposed;

        public UserStore(DbContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            Context = context;
        }

        public DbContext Context { get; private set; }
        /// <summary>Whether Dispose disposes the context too (false: the context belongs to the caller).</summary>
        public bool DisposeContext { get; set; }

        public IQueryable<TUser> Users { get { return Context.Set<TUser>(); } }

        /// <summary>
        /// The store methods here are synchronous, whereas the real UserStore offers them only as
        /// Task-returning Async methods.
        /// </summary>
        public void Create(TUser user)
        {
            Context.Set<TUser>().Add(user);
            Context.SaveChanges();
        }

        public void Update(TUser user)
        {
            if (Context.Entry(user).State == EntityState.Detached)
            {
                Context.Set<TUser>().Attach(user);
                Context.Entry(user).State = EntityState.Modified;
            }
            Context.SaveChanges();
        }

        public void Delete(TUser user)
        {
            Context.Set<TUser>().Remove(user);
            Context.SaveChanges();
        }

        public TUser FindById(string userId)
        {
            return Context.Set<TUser>().Find(userId);
        }

        public TUser FindByName(string userName)
        {
            string upper = userName.ToUpper();
            return Context.Set<TUser>().FirstOrDefault(u => u.UserName.ToUpper() == upper);
        }

        public IList<string> GetRoles(TUser user)
        {
            string userId = user.Id;
            return (from userRole in Context.Set<IdentityUserRole>()
                    where userRole.UserId == userId
                    join role in Context.Set<IdentityRole>() on userRole.RoleId equals role.Id
                    select role.Name).ToList();
        }

        public void AddToRole(TUser user, string roleName)
        {
            IdentityRole role = Context.Set<IdentityRole>().FirstOrDefault(r => r.Name == roleName);
            if (role == null)
            {
                throw new InvalidOperationException("Role " + roleName + " does not exist.");
            }
            Context.Set<IdentityUserRole>().Add(new IdentityUserRole { UserId = user.Id, RoleId = role.Id });
            Context.SaveChanges();
        }

        public void RemoveFromRole(TUser user, string roleName)
        {
            string userId = user.Id;
            IdentityUserRole membership = (from userRole in Context.Set<IdentityUserRole>()
                                           where userRole.UserId == userId
                                           join role in Context.Set<IdentityRole>() on userRole.RoleId equals role.Id
                                           where role.Name == roleName
                                           select userRole).FirstOrDefault();
            if (membership != null)
            {
                Context.Set<IdentityUserRole>().Remove(membership);
                Context.SaveChanges();
            }
        }

        public string GetPasswordHash(TUser user)
        {
            return user.PasswordHash;
        }

        public void SetPasswordHash(TUser user, string passwordHash)
        {
            user.PasswordHash = passwordHash;
        }

        public void Dispose()
        {
            if (!disposed && DisposeContext)
            {
                Context.Dispose();
            }
            disposed = true;
        }
    }

    /// <summary>
    /// Offers only Create and FindByName. The real RoleStore can also find roles by id, update them
    /// and delete them.
    /// </summary>
    public class RoleStore<TRole> : IRoleStore<TRole> where TRole : IdentityRole
    {
        private bool disposed;

        public RoleStore(DbContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            Context = context;
        }

        public DbContext Context { get; private set; }
        public bool DisposeContext { get; set; }

        public IQueryable<TRole> Roles { get { return Context.Set<TRole>(); } }

        public void Create(TRole role)
        {
            Context.Set<TRole>().Add(role);
            Context.SaveChanges();
        }

        public TRole FindByName(string roleName)
        {
            return Context.Set<TRole>().FirstOrDefault(r => r.Name == roleName);
        }

        public void Dispose()
        {
            if (!disposed && DisposeContext)
            {
                Context.Dispose();
            }
            disposed = true;
        }
    }
}
