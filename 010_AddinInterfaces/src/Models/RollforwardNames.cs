/*
 * Holds the name prefix that rollforward names start with.
 */
namespace AddinInterfaces.Models
{
    public static class RollforwardNames
    {
        public static string RollforwardPrefix = "DR_ROLLFORWARD_";
    }
}
