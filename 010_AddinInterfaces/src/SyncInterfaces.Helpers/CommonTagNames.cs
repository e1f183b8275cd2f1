namespace SyncInterfaces.Helpers
{
    /// <summary>Names of the tags every organisation's documents share.</summary>
    public static class CommonTagNames
    {
        public const string FILE_STATUS = "File Status";
    }
}
