namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// The user's personal settings kept on the server, as key/value pairs.
    /// </summary>
    public interface IPersonalConfigManager
    {
        void LoadConfig();
        void AddOrUpdate(string key, string value);
        string GetValueOrDefault(string key, string defaultValue = "");
        bool TryGetFresh(string key, out string value);
    }
}
