using System;

namespace DotNetUtils.Annotations
{
    /// <summary>
    /// Marks a parameter, field or result that is never null. A marker only; nothing checks it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.ReturnValue)]
    public sealed class NotNullAttribute : Attribute
    {
    }
}
