namespace AddinInterfaces.Models.Errors
{
    /// <summary>
    /// A data error of one dynamic range; Id is the range's schema id.
    /// </summary>
    public class DynamicRangeDataError : DataError
    {
        public DynamicRangeDataError(DataErrorType type, string file, string id) : base(type, file, id)
        {
        }

        /// <summary>
        /// The dynamic range's name, shown in the error's texts.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Set when the range's rows were cleared by the refresh that reported the error.
        /// </summary>
        public bool ClearData { get; set; }
    }
}
