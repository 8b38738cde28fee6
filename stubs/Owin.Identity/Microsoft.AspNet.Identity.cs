// Stand-in for the Microsoft.AspNet.Identity.Core package: UserManager and RoleManager in the synchronous forms the
// controllers and AuthContextInitializer call (and the async ones the sign-in awaits), PBKDF2 password hashing,
// IdentityResult, the store interfaces and IIdentity.GetUserId().
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    public interface IUser<out TKey>
    {
        TKey Id { get; }
        string UserName { get; set; }
    }

    public interface IRole<out TKey>
    {
        TKey Id { get; }
        string Name { get; set; }
    }

    /// <summary>Users with their password hashes and role memberships (by role name).</summary>
    public interface IUserStore<TUser> : IDisposable where TUser : class, IUser<string>
    {
        IQueryable<TUser> Users { get; }
        void Create(TUser user);
        void Update(TUser user);
        void Delete(TUser user);
        TUser FindById(string userId);
        TUser FindByName(string userName);
        IList<string> GetRoles(TUser user);
        void AddToRole(TUser user, string roleName);
        void RemoveFromRole(TUser user, string roleName);
        string GetPasswordHash(TUser user);
        void SetPasswordHash(TUser user, string passwordHash);
    }

    public interface IRoleStore<TRole> : IDisposable where TRole : class, IRole<string>
    {
        IQueryable<TRole> Roles { get; }
        void Create(TRole role);
        TRole FindByName(string roleName);
    }

    public class IdentityResult
    {
        private static readonly IdentityResult success = new IdentityResult(true);

        public IdentityResult(params string[] errors)
        {
            Errors = (errors == null || errors.Length == 0) ? new[] { "An unknown failure has occurred." } : errors;
            Succeeded = false;
        }

        protected IdentityResult(bool success)
        {
            Succeeded = success;
            Errors = new string[0];
        }

        public bool Succeeded { get; private set; }
        public IEnumerable<string> Errors { get; private set; }
        public static IdentityResult Success { get { return success; } }

        public static IdentityResult Failed(params string[] errors)
        {
            return new IdentityResult(errors);
        }
    }

    public enum PasswordVerificationResult
    {
        Failed = 0,
        Success = 1
    }

    public interface IPasswordHasher
    {
        string HashPassword(string password);
        PasswordVerificationResult VerifyHashedPassword(string hashedPassword, string providedPassword);
    }

    /// <summary>
    /// PBKDF2 (HMAC-SHA1, 1000 iterations): base64 of a format byte 0, a 16-byte random salt and the 32-byte key.
    /// </summary>
    public class PasswordHasher : IPasswordHasher
    {
        private const int SaltSize = 16;
        private const int KeySize = 32;
        private const int Iterations = 1000;

        public virtual string HashPassword(string password)
        {
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, SaltSize, Iterations))
            {
                byte[] output = new byte[1 + SaltSize + KeySize];
                Buffer.BlockCopy(pbkdf2.Salt, 0, output, 1, SaltSize);
                Buffer.BlockCopy(pbkdf2.GetBytes(KeySize), 0, output, 1 + SaltSize, KeySize);
                return Convert.ToBase64String(output);
            }
        }

        public virtual PasswordVerificationResult VerifyHashedPassword(string hashedPassword, string providedPassword)
        {
            if (hashedPassword == null || providedPassword == null)
            {
                return PasswordVerificationResult.Failed;
            }
            byte[] stored;
            try
            {
                stored = Convert.FromBase64String(hashedPassword);
            }
            catch (FormatException)
            {
                return PasswordVerificationResult.Failed;
            }
            if (stored.Length != 1 + SaltSize + KeySize || stored[0] != 0)
            {
                return PasswordVerificationResult.Failed;
            }
            byte[] salt = new byte[SaltSize];
            Buffer.BlockCopy(stored, 1, salt, 0, SaltSize);
            byte[] key;
            using (var pbkdf2 = new Rfc2898DeriveBytes(providedPassword, salt, Iterations))
            {
                key = pbkdf2.GetBytes(KeySize);
            }
            int difference = 0;
            for (int i = 0; i < KeySize; i++)
            {
                difference |= key[i] ^ stored[1 + SaltSize + i];
            }
            return difference == 0 ? PasswordVerificationResult.Success : PasswordVerificationResult.Failed;
        }
    }

    public class UserManager<TUser> : IDisposable where TUser : class, IUser<string>
    {
        public UserManager(IUserStore<TUser> store)
        {
            if (store == null)
            {
                throw new ArgumentNullException("store");
            }
            Store = store;
            PasswordHasher = new PasswordHasher();
        }

        protected internal IUserStore<TUser> Store { get; set; }
        public IPasswordHasher PasswordHasher { get; set; }
        public virtual IQueryable<TUser> Users { get { return Store.Users; } }

        public virtual TUser FindById(string userId)
        {
            return Store.FindById(userId);
        }

        /// <summary>
        /// A null name gives null in this stub, unlike Microsoft.AspNet.Identity, whose FindByName
        /// throws ArgumentNullException.
        /// </summary>
        public virtual TUser FindByName(string userName)
        {
            return userName == null ? null : Store.FindByName(userName);
        }

        /// <summary>The user of that name if the password matches its stored hash, else null.</summary>
        public virtual Task<TUser> FindAsync(string userName, string password)
        {
            TUser user = FindByName(userName);
            if (user != null && PasswordHasher.VerifyHashedPassword(Store.GetPasswordHash(user), password) == PasswordVerificationResult.Success)
            {
                return Task.FromResult(user);
            }
            return Task.FromResult<TUser>(null);
        }

        /// <summary>
        /// Only an empty name and a taken name fail here; the library's default UserValidator also
        /// refuses names that are not alphanumeric, and this stub lets them through.
        /// </summary>
        public virtual IdentityResult Create(TUser user)
        {
            if (String.IsNullOrWhiteSpace(user.UserName))
            {
                return IdentityResult.Failed("Name cannot be null or empty.");
            }
            if (FindByName(user.UserName) != null)
            {
                return IdentityResult.Failed("Name " + user.UserName + " is already taken.");
            }
            Store.Create(user);
            return IdentityResult.Success;
        }

        /// <summary>
        /// No password rule is applied in this stub: the library's UserManager checks the password
        /// with its PasswordValidator (a minimum length of 6 by default) before it stores the hash,
        /// while here any non-null password is hashed.
        /// </summary>
        public virtual IdentityResult Create(TUser user, string password)
        {
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }
            Store.SetPasswordHash(user, PasswordHasher.HashPassword(password));
            return Create(user);
        }

        public virtual IdentityResult Update(TUser user)
        {
            if (String.IsNullOrWhiteSpace(user.UserName))
            {
                return IdentityResult.Failed("Name cannot be null or empty.");
            }
            TUser owner = FindByName(user.UserName);
            if (owner != null && owner.Id != user.Id)
            {
                return IdentityResult.Failed("Name " + user.UserName + " is already taken.");
            }
            Store.Update(user);
            return IdentityResult.Success;
        }

        public virtual IdentityResult Delete(TUser user)
        {
            Store.Delete(user);
            return IdentityResult.Success;
        }

        public virtual IList<string> GetRoles(string userId)
        {
            return Store.GetRoles(FindExisting(userId));
        }

        public virtual Task<IList<string>> GetRolesAsync(string userId)
        {
            return Task.FromResult(GetRoles(userId));
        }

        public virtual bool IsInRole(string userId, string role)
        {
            return GetRoles(userId).Contains(role);
        }

        public virtual IdentityResult AddToRole(string userId, string role)
        {
            return AddToRoles(userId, role);
        }

        public virtual IdentityResult AddToRoles(string userId, params string[] roles)
        {
            TUser user = FindExisting(userId);
            IList<string> current = Store.GetRoles(user);
            foreach (string role in roles)
            {
                if (current.Contains(role))
                {
                    return IdentityResult.Failed("User already in role.");
                }
            }
            foreach (string role in roles)
            {
                Store.AddToRole(user, role);
            }
            return IdentityResult.Success;
        }

        public virtual IdentityResult RemoveFromRoles(string userId, params string[] roles)
        {
            TUser user = FindExisting(userId);
            IList<string> current = Store.GetRoles(user);
            foreach (string role in roles)
            {
                if (!current.Contains(role))
                {
                    return IdentityResult.Failed("User is not in role.");
                }
            }
            foreach (string role in roles)
            {
                Store.RemoveFromRole(user, role);
            }
            return IdentityResult.Success;
        }

        /// <summary>
        /// The user's claims: id (NameIdentifier), name and one Role claim per role, with the name and role claim
        /// types that IPrincipal.IsInRole and IIdentity.Name read.
        /// </summary>
        public virtual Task<ClaimsIdentity> CreateIdentityAsync(TUser user, string authenticationType)
        {
            // Only the id, name and role claims are added here; the library's
            // ClaimsIdentityFactory also adds an identity-provider claim, the user's stored claims
            // and, where the store keeps one, a security-stamp claim.
            var identity = new ClaimsIdentity(authenticationType, ClaimTypes.Name, ClaimTypes.Role);
            identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, user.Id));
            identity.AddClaim(new Claim(ClaimTypes.Name, user.UserName));
            foreach (string role in Store.GetRoles(user))
            {
                identity.AddClaim(new Claim(ClaimTypes.Role, role));
            }
            return Task.FromResult(identity);
        }

        private TUser FindExisting(string userId)
        {
            TUser user = FindById(userId);
            if (user == null)
            {
                throw new InvalidOperationException("UserId not found: " + userId);
            }
            return user;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && Store != null)
            {
                Store.Dispose();
                Store = null;
            }
        }
    }

    public class RoleManager<TRole> : IDisposable where TRole : class, IRole<string>
    {
        public RoleManager(IRoleStore<TRole> store)
        {
            if (store == null)
            {
                throw new ArgumentNullException("store");
            }
            Store = store;
        }

        protected IRoleStore<TRole> Store { get; private set; }
        public virtual IQueryable<TRole> Roles { get { return Store.Roles; } }

        public virtual bool RoleExists(string roleName)
        {
            return Store.FindByName(roleName) != null;
        }

        public virtual IdentityResult Create(TRole role)
        {
            if (String.IsNullOrWhiteSpace(role.Name))
            {
                return IdentityResult.Failed("Name cannot be null or empty.");
            }
            if (RoleExists(role.Name))
            {
                return IdentityResult.Failed("Name " + role.Name + " is already taken.");
            }
            Store.Create(role);
            return IdentityResult.Success;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Store.Dispose();
            }
        }
    }

    public static class IdentityExtensions
    {
        /// <summary>The NameIdentifier claim of a claims identity (the user id the token carries), else null.</summary>
        public static string GetUserId(this IIdentity identity)
        {
            if (identity == null)
            {
                throw new ArgumentNullException("identity");
            }
            var claimsIdentity = identity as ClaimsIdentity;
            if (claimsIdentity == null)
            {
                return null;
            }
            Claim claim = claimsIdentity.FindFirst(ClaimTypes.NameIdentifier);
            return claim != null ? claim.Value : null;
        }
    }
}
