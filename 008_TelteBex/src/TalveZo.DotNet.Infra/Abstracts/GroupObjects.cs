namespace TalveZo.DotNet.Infra.Abstracts
{
    /// <summary>
    /// A column group by sheet column positions (1-based, From before To).
    /// </summary>
    public class GroupObjects
    {
        public int FromIndex { get; set; }
        public int ToIndex { get; set; }
        public bool Hidden { get; set; }
    }

    /// <summary>
    /// A column group as the server sends it: each end names a column id, with its index as
    /// stored when the id is not found.
    /// </summary>
    public class GroupObjectsWithIds
    {
        public GroupMark From { get; set; }
        public GroupMark To { get; set; }
        public bool Hidden { get; set; }
    }

    public class GroupMark
    {
        public string Id { get; set; }
        public int Index { get; set; }
    }
}
