namespace AddinInterfaces.Models
{
    /// <summary>
    /// What one product function call reported after calculation: its call parameters (cell,
    /// widget ...) and whether its value was missing.
    /// </summary>
    public class DrFunctionCallStatus
    {
        public FunctionCallParams FuncCallParams { get; set; }
        public bool IsDrFuncMissingValue { get; set; }
    }
}
