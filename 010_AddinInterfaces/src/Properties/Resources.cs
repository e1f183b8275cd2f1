namespace AddinInterfaces.Properties
{
    /// <summary>
    /// Resource keys of the dynamic-range buttons; callers read the texts with Ctrl.RM.GetString(nameof(...)).
    /// </summary>
    public static class Resources
    {
        public static string ManageDynamicRangeButton => "Manage Dynamic";

        public static string AddDynamicRangeButton => "Create Dynamic";
    }
}
