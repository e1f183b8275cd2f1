
namespace AddinInterfaces.Models.Filters
{
    /// <summary>The outcome of a global filter create: the filter, or the HTTP status of a failed request.</summary>
    public class GlobalFilterCreateResult
    {
        public CreatedGlobalFilter Filter { get; set; }
        public int? HttpStatus { get; set; }

        /// <summary>The server refused the create as a permission problem.</summary>
        public bool Forbidden => HttpStatus == 403;
    }
}
