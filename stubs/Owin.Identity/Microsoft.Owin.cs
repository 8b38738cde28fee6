// Stand-in for the Microsoft.Owin package: the request context (IOwinContext, IOwinRequest, IOwinResponse),
// PathString and OwinStartupAttribute, as far as the controllers, the Startup and the OAuth provider use them.
using System;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        IOwinRequest Request { get; }
        IOwinResponse Response { get; }
        T Get<T>(string key);
        IOwinContext Set<T>(string key, T value);
    }

    public interface IOwinRequest
    {
        IOwinContext Context { get; }
        string Method { get; }
        PathString Path { get; }
        bool IsSecure { get; }
        IHeaderDictionary Headers { get; }
        /// <summary>The request's user; set by the bearer authentication.</summary>
        IPrincipal User { get; set; }
        Task<IFormCollection> ReadFormAsync();
    }

    public interface IOwinResponse
    {
        int StatusCode { get; set; }
        string ContentType { get; set; }
        IHeaderDictionary Headers { get; }
        Task WriteAsync(string text);
    }

    /// <summary>Header values by name; several values of one header read as one comma-joined string.</summary>
    public interface IHeaderDictionary
    {
        string this[string key] { get; set; }
        string Get(string key);
    }

    /// <summary>The posted form fields of a request.</summary>
    public interface IFormCollection
    {
        string this[string key] { get; }
        string Get(string key);
    }

    public struct PathString : IEquatable<PathString>
    {
        private readonly string _value;

        public PathString(string value)
        {
            if (!String.IsNullOrEmpty(value) && value[0] != '/')
            {
                throw new ArgumentException("The path must start with '/'", "value");
            }
            _value = value;
        }

        public string Value { get { return _value; } }

        public bool Equals(PathString other)
        {
            return String.Equals(_value ?? "", other._value ?? "", StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return obj is PathString && Equals((PathString)obj);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(_value ?? "");
        }

        public static bool operator ==(PathString left, PathString right) { return left.Equals(right); }
        public static bool operator !=(PathString left, PathString right) { return !left.Equals(right); }

        public override string ToString() { return _value ?? ""; }
    }

    /// <summary>Names the class whose Configuration(IAppBuilder) the host runs at start.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public sealed class OwinStartupAttribute : Attribute
    {
        public OwinStartupAttribute(Type startupType)
        {
            StartupType = startupType;
        }

        public Type StartupType { get; private set; }
    }
}
