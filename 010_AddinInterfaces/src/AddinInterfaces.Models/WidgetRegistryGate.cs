using System;

namespace AddinInterfaces.Models
{
    /// <summary>
    /// Whether deleting a widget removes only its entry from the stored widget registry. The
    /// predicate is set at start (a feature flag read); null means no value is known yet.
    /// </summary>
    public class WidgetRegistryGate
    {
        public Func<bool?> TargetedDelete { get; set; }

        public bool? IsTargetedDeleteEnabled => TargetedDelete?.Invoke();
    }
}
