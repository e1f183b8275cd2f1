using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Performance;
using DotNetUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;

namespace AddinManagers
{
    /// <summary>
    /// Excel's calculation mode around the add-in's writes. Manual switches nest: the mode in
    /// effect before the outermost one is kept, and SwitchToPreviousMode puts it back when the last
    /// nested switch is undone. A manual switch that does not consume a count sets manual without
    /// adding a level. SwitchToAutomaticMode drops all levels.
    /// </summary>
    public class CalculationModeSwitcher : ICalculationModeSwitcher
    {
        private readonly object _gate = new object();
        private int _depth;
        private XlCalculation? _previousMode;

        public void SwitchToManualMode(ICallContext context, RefreshPerformanceSummary summary, string caller, bool consumeCount = true)
        {
            if (!(context?.RunningApp?.App is Application app))
                return;
            lock (_gate)
            {
                if (_depth == 0)
                    _previousMode = app.SafeGetCalculationMode();
                if (consumeCount)
                    _depth++;
            }
            LogHelper.Info($"{caller} -> calculation manual (depth {_depth})");
            app.SafeSetCalculationMode(XlCalculation.xlCalculationManual);
        }

        public void SwitchToPreviousMode(ICallContext context, RefreshPerformanceSummary summary, string caller = null)
        {
            if (!(context?.RunningApp?.App is Application app))
                return;
            XlCalculation? restore;
            lock (_gate)
            {
                if (_depth > 0)
                    _depth--;
                if (_depth > 0)
                    return;
                restore = _previousMode;
                _previousMode = null;
            }
            if (restore.HasValue)
            {
                LogHelper.Info($"{caller} -> calculation back to {restore.Value}");
                app.SafeSetCalculationMode(restore.Value);
            }
        }

        public void SwitchToAutomaticMode(ICallContext context, RefreshPerformanceSummary summary, string caller = null)
        {
            if (!(context?.RunningApp?.App is Application app))
                return;
            lock (_gate)
            {
                _depth = 0;
                _previousMode = null;
            }
            LogHelper.Info($"{caller} -> calculation automatic");
            app.SafeSetCalculationMode(XlCalculation.xlCalculationAutomatic);
        }
    }
}
