namespace PowerPointExtensions.Common
{
    /// <summary>
    /// What a shape's link tag points at. The members are those the callers name (ObjectMetaData,
    /// the PowerPoint add-in and its menu); they start at 1, so a link that matched nothing keeps
    /// the default value 0, which is none of them.
    /// </summary>
    public enum ObjectMetaValueType
    {
        chartId = 1,
        picture,
        publishObject,
        Chart,
        NamedRange,
        Picture,
        Value,
        Values,
        Yes,
    }
}
