using System.Collections.Generic;

namespace AddinInterfaces.Models.Filebox
{
    /// <summary>The service kinds a new filebox is created with (the server's "kinds" field).</summary>
    public static class FileboxKinds
    {
        /// <summary>A list holding just the one kind.</summary>
        public static IReadOnlyList<string> Only(string kind) => new List<string> { kind };
    }
}
