namespace AddinInterfaces.Models.Errors
{
    /// <summary>A function schema the server answered as deleted (404 with its error code).</summary>
    public class DeletedSchemaInfo
    {
        public int SchemaId { get; set; }
        public string SchemaName { get; set; }
        public string ErrorCode { get; set; }
    }
}
