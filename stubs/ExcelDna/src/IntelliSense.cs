// Stand-in for the Excel-DNA IntelliSense server (ExcelDna.IntelliSense): no function tips are shown here; it keeps whether it runs.
namespace ExcelDna.IntelliSense
{
    public static class IntelliSenseServer
    {
        public static bool IsInstalled { get; private set; }
        public static void Install() => IsInstalled = true;
        public static void Uninstall() => IsInstalled = false;
    }
}
