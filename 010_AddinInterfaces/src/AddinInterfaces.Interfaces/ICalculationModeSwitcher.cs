using AddinInterfaces.Models.Performance;

namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// Switches the host's calculation mode around the add-in's writes: manual while data is
    /// written, back to the mode before (or to automatic) afterwards. caller names the step in the log.
    /// </summary>
    public interface ICalculationModeSwitcher
    {
        void SwitchToManualMode(ICallContext context, RefreshPerformanceSummary summary, string caller, bool consumeCount = true);
        void SwitchToPreviousMode(ICallContext context, RefreshPerformanceSummary summary, string caller = null);
        void SwitchToAutomaticMode(ICallContext context, RefreshPerformanceSummary summary, string caller = null);
    }
}
