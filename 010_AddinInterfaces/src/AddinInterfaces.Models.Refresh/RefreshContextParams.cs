namespace AddinInterfaces.Models.Refresh
{
    /// <summary>
    /// Set on ICallContext.Param before a refresh: where the refresh comes from, and whether it
    /// may add the functions the file uses but does not hold yet (on unless a caller turns it off).
    /// </summary>
    public class RefreshContextParams
    {
        public string RefreshOrigin { get; set; }
        public bool AddMissingFunctions { get; set; } = true;
    }
}
