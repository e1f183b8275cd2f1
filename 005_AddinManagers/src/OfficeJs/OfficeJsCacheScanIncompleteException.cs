using System;

namespace AddinManagers.OfficeJs
{
    // Thrown when the cache scan stops at its directory cap, so detection is incomplete.
    public sealed class OfficeJsCacheScanIncompleteException : Exception
    {
        /// <summary>
        /// Carries only a message; callers tell it apart from other scan failures by its type.
        /// </summary>
        public OfficeJsCacheScanIncompleteException(string message) : base(message) { }
    }
}
