namespace AddinInterfaces.Models.Errors
{
    /// <summary>
    /// Asks the user to confirm a step of a resolution; false stops it.
    /// </summary>
    public delegate bool ConfirmOperation(string message);
}
