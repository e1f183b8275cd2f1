namespace PowerPointExtensions.Common
{
    /// <summary>
    /// What a shape's link tag points at. The members are those the callers name (ObjectMetaData,
    /// the PowerPoint add-in and its menu); they start at 1, so a link that matched nothing keeps
    /// the default value 0, which is none of them. ObjectMetaData sets the first three; the add-in
    /// reads the same kinds under its own names: a chart, a published object shown as a picture
    /// (prepared as an image), or as values; Yes marks an imported widget picture (SetIsPicture).
    /// </summary>
    public enum ObjectMetaValueType
    {
        chartId = 1,
        picture,
        publishObject,
        Chart = chartId,
        NamedRange = picture,
        Picture = picture,
        Value = publishObject,
        Values = publishObject,
        Yes = picture,
    }
}
