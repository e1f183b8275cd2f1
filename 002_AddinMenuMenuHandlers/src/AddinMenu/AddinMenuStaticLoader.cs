/*
 * Exposes a static Load method whose body is empty, so calling it has no effect.
 */
namespace AddinMenu
{
    public static class AddinMenuStaticLoader
    {
        public static void Load()
        {
        }
    }
}
