namespace RenviVex
{
    using AddinInterfaces;
    using AddinInterfaces.Interfaces;
    using DotNetUtils;
    using Microsoft.Office.Interop.PowerPoint;
    using PowerPointExtensions;
    using System;
    using ExcelExtensions.Interfaces;

    public partial class NameRangeManagerPpt : INameRangesManager
    {
        private readonly IPresentationCustomPartsHandler _customPartsHandler;

        public NameRangeManagerPpt(IPresentationCustomPartsHandler customPartsHandler)
        {
            _customPartsHandler = customPartsHandler;
        }

        /// <summary>
        /// Returns false, never throws, when there is no open presentation or when storing fails;
        /// exceptions are logged here.
        /// </summary>
        public bool TrySetValue<T>(ICallContext context, string name, T value)
        {
            try
            {

                // Each null-conditional step yields null if the context, app or document is
                // absent, which leads to the false return.
                Presentation presentation = context?.RunningApp?.Document?.AsPresentation();

                if (presentation != null)
                {
                    return _customPartsHandler.TrySetCustomPart<T>(presentation, name, value);
                }
                return false;

            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(TrySetValue), null, true);
                return false;
            }
        }

        /// <summary>A presentation has no workbook names: nothing is kept by workbook.</summary>
        public bool AddOrUpdateNamedValue(Microsoft.Office.Interop.Excel.Workbook wb, string name, string value)
        {
            return false;
        }

        public void DeleteNameRanges(Microsoft.Office.Interop.Excel.Workbook wb, System.Collections.Generic.IEnumerable<string> names)
        {
        }

        /// <summary>
        /// Mirrors TrySetValue: a missing presentation or any exception gives default(T), so
        /// callers cannot tell a stored default from a failure.
        /// </summary>
        public T GetValue<T>(ICallContext context, string name)
        {
            try
            {

                Presentation presentation = context?.RunningApp?.Document?.AsPresentation();

                if (presentation != null)
                {
                    return _customPartsHandler.GetCustomPart<T>(presentation, name);
                }
                return default(T);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(GetValue), null, true);

                return default(T);
            }
        }
    }
}
