namespace SyncInterfaces.Models
{
    /// <summary>
    /// Gives the tags to submit, from the tags the file holds now.
    /// </summary>
    public delegate TagsValues TagValuesResolver(TagsValues current);
}
