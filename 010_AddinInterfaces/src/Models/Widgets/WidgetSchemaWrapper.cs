namespace AddinInterfaces.Models.Widgets
{
    /// <summary>
    /// The schema a widget data provider keeps for one widget id.
    /// </summary>
    public class WidgetSchemaWrapper
    {
        public int Id { get; set; }
        public WidgetSchema Schema { get; set; }
    }
}
