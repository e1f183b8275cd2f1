using TelteBex.Functions;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using DotNetUtils;
using ExcelDna.Integration;
using ExcelDna.IntelliSense;
using ExcelExtensions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Talvezo.DotNet.WinUtils;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace TelteBex
{
    public class ValsaNix : IExcelAddIn
    {
        #region Public & Internal methods

        public void AutoOpen()
        {
            WinFormsSyncContext = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();

#if !DEBUG

            if (!IsVelixoPresent())
            {
                IntelliSenseServer.Install();
            }

#endif
        }
        public static SynchronizationContext WinFormsSyncContext { get; private set; }
        public static bool IsVelixoPresent()
        {
            try
            {
                var proc = Process.GetCurrentProcess();
                for (int i = 0; i < proc.Modules.Count; i++)
                {
                    try
                    {
                        if (proc.Modules[i].ModuleName.ContainsNoCase("Velixo"))
                        {
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return false;
        }
        public void AutoClose()
        {
            try
            {
                if (!IsVelixoPresent())
                {
                    IntelliSenseServer.Uninstall();
                }
            }
            catch
            {
            }
        }
        #endregion  Public & Internal methods
    }
    public class ExcelParamsBuilder : Dictionary<string, object>
    {
        #region c'tor
        public ExcelParamsBuilder(int capacity = 32) : base(capacity)
        {
        }
        #endregion

        public void AddIfNotMissing(object o)
        {
            if (o == null ||
                o == ExcelMissing.Value ||
                o == ExcelEmpty.Value ||
                o is ExcelError)
            {
                return;
            }
            if (o is Array array)
            {
                foreach (var item in array)
                {
                    AddIfNotMissing(item);
                }
                return;
            }
            AddInternal(o);
        }

        public void AddIfNotMissingArray(object o, char[] separator)
        {
            if (o == null ||
               o == ExcelMissing.Value ||
               o == ExcelEmpty.Value ||
               o is ExcelError)
            {
                return;
            }
            var values = o.ToString().Split(separator);
            foreach (var v in values)
            {
                AddInternal(v.Trim());
            }
        }

        private void AddInternal(object o)
        {
            string stringRepresentation = o.ToString();
            if (TryGetValue(stringRepresentation, out _))
            {
                return;
            }
            Add(stringRepresentation, o);
        }
    }
    public class BaseLoadHandler
    {
        protected ICallContext _context;
        protected ControlObjects _controlObjects;
        public BaseLoadHandler(ICallContext context, ControlObjects controlObjects)
        {
            _controlObjects = controlObjects;
            _context = context;
        }
        public virtual async Task OnBegin()
        {
            (_controlObjects.FunctionsData as FunctionDataManager)?.PersistCalledFunctions(_context);

            await _controlObjects.WP.ClearAllCacheAndData(_context, true);
        }
        public virtual void OnEnd()
        {
            _controlObjects.CachedSettingsManager.SetIsUsingCachedValuesForDrFunctions(_context.FilePath, false);
            _controlObjects.CallerInfoProvider.ClearCache();
            _controlObjects.WP.Widgets.For(_context).GetWidgetsByFileName(_context.FilePath).ForceRecalc(_context, true);
        }

        /// <summary>
        /// Loads the file's functions and tables into the managers from the server's schemas
        /// (between OnBegin and OnEnd, whose recalculation shows their values), hands the backend
        /// schemas to onBackendSchemas and returns them.
        /// </summary>
        public async Task<WidgetSchemas> LoadTablesAndFunctionsToView(WidgetConfigs allConfigs, Action<WidgetSchemas> onBackendSchemas)
        {
            await OnBegin();
            try
            {
                var manager = (ExcelAddinManager)_controlObjects.AddinManager;
                // OnBegin dropped the API caches; the schemas read their templates from the templates cache.
                await _controlObjects.TemplatesAPI.GetSchemas(_context).ConfigureAwait(false);
                var schemas = await manager.GetWidgetSchemasAsync(_context, allConfigs).ConfigureAwait(false);
                await manager.SynchronizationContext;
                onBackendSchemas?.Invoke(schemas);
                return schemas;
            }
            finally
            {
                OnEnd();
            }
        }
    }
    public class OpenLoadHandler : BaseLoadHandler
    {
        #region Fields

        private bool? _prevAlerts;
        private Application _app;
        #endregion Fields
        #region c'tor

        public OpenLoadHandler(ICallContext context, ControlObjects controlObjects) : base(context, controlObjects)
        {
            _app = _context.RunningApp.App.AsExcelApp();
        }
        #endregion c'tor

        #region Overrides
        public async override Task OnBegin()
        {
            await _controlObjects.WP.ClearAllCacheAndData(_context, false);
            try
            {
                LogHelper.Info($"BaseLoadHandler -> StartMessageFilter {_context.FilePath}");
                _controlObjects.UI.StartMessageFilter(_context.Cts);
                _prevAlerts = _app.SafeGetAlerts();
                if (_prevAlerts != null)
                {
                    _app.SafeSetAlerts(false);
                }
            }
            catch (Exception e)
            {
                e.LogExceptionError();
            }
        }

        public override void OnEnd()
        {
            if (_prevAlerts != null)
            {
                _app.SafeSetAlerts(_prevAlerts.Value);
            }
        }
        #endregion Overrides
    }
}
