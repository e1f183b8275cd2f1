namespace AddinMenu.MenuHandlers
{
    /// <summary>
    /// Shared base of the function, filter and table management buttons; they take every rule
    /// from MenuHandlerBase.
    /// </summary>
    public abstract class FunctionBase : MenuHandlerBase
    {
    }
}
