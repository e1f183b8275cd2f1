/*
 * Static string prefixes shared for publish names, start cells and end cells.
 */
namespace AddinInterfaces.Draw
{
    public static class PublishNames
    {
        public static string PublishPrefix = "DR_PUBv2_";
        public static string PublishStartCellPrefix = "DR_START_PUBv2_";
        public static string PublishEndCellPrefix = "DR_END_PUBv2_";


    }
}
