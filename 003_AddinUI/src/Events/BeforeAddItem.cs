namespace AddinUI.Events
{
    /// <summary>
    /// Filter for AddinBaseForm.Fill: return false to leave the item out of the list.
    /// </summary>
    public delegate bool BeforeAddItem(object item);
}
