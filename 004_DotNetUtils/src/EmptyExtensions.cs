namespace DotNetUtils
{
    /// <summary>
    /// String.IsNullOrEmpty as an extension, beside StringUtils.IsNullOrWhiteSpace; the add-ins call
    /// it on tag and cell texts, and it stood nowhere.
    /// </summary>
    public static class EmptyExtensions
    {
        public static bool IsNullOrEmpty(this string s)
        {
            return string.IsNullOrEmpty(s);
        }
    }
}
