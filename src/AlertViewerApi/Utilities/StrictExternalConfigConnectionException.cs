namespace AlertViewerApi.Utilities
{
    using System;
    /// <summary>
    /// Derives from AccessViolationException, so handlers for that type also catch this one.
    /// </summary>
    public class StrictExternalConfigConnectionException : AccessViolationException
    {
        // Exception thrown when external configuration is set as "strict" and that cannot be fetched
        public StrictExternalConfigConnectionException() { }

        public StrictExternalConfigConnectionException(string message)
            : base(message) { }

        public StrictExternalConfigConnectionException(string message, Exception inner)
            : base(message, inner) { }
    }
}
