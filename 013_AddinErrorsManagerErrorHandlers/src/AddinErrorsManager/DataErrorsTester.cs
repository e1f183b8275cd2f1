/*
 * Finds the error-checking handlers in the running assembly, stores them by the name in their
 * ErrorHandlerAtt, and runs them against the current document. Load must run first: until then
 * RunAll runs nothing and both lookups return null. RunAll and ValidateByName return to the UI
 * synchronization context after each handler's Validate, because that call is awaited with
 * ConfigureAwait(false). Handlers are single shared instances, so ValidateByName reads the Result
 * the named handler holds after its own run.
 */
namespace AddinErrorsManager
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;
    using AddinInterfaces.Interfaces;
    using AddinInterfaces.Models;
    using AddinInterfaces.Models.Errors;
    using DotNetUtils;
    using Talvezo.DotNet.WinUtils;

    public class DataErrorsTester : IDataErrorsTester
    {
        protected ControlObjects ControlObjects { get; set; }
        /// <summary>
        /// Keyed by ErrorHandlerAtt.Name with the default case-sensitive string comparison; a later
        /// handler with the same name replaces an earlier one.
        /// </summary>
        private readonly Dictionary<string, IDataErrorResolver> _errorTesters = new Dictionary<string, IDataErrorResolver>();

        public DataErrorsTester(ControlObjects ctrl)
        {
            ControlObjects = ctrl;
        }

        public bool Load()
        {
            try
            {
                // Only handlers defined in the assembly running this code are loaded.
                var errorTesters = DynamicLoader.GetProviders<IDataErrorResolver, ErrorHandlerAtt>(Assembly.GetExecutingAssembly());
                
                foreach (var item in errorTesters)
                {
                    // The attribute is looked up with inheritance; an instance without one is
                    // never registered.
                    var att = (item.GetType().GetCustomAttributes(typeof(ErrorHandlerAtt), true).FirstOrDefault()) as ErrorHandlerAtt;
                    if (att != null)
                    {
                        _errorTesters[att.Name] = item;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // An exception stops registration part way: entries already added stay in the
                // dictionary and Load returns false.
                ExceptionUtils.LogExceptionError(ex, "DataErrorsTester->Load");
            }
            return false;
        }

        public async Task<bool> RunAll(ICallContext context, bool isFileOpening)
        {
            // Starts on the UI context so the first handler begins there.
            await ControlObjects.UI.SynchronizationContext;
            DotNetUtils.LogHelper.Info($"RunAll tests -> count={_errorTesters.Count}");
            foreach (var name in _errorTesters.Keys)
            {
                // On file open, handlers whose RunOnFileOpen is false are skipped; otherwise every
                // registered handler runs, one after another.
                if (isFileOpening && !_errorTesters[name].RunOnFileOpen)
                    continue;
                DotNetUtils.LogHelper.Debug($"Running test -> {name}");
                // Each handler's bool is ignored, so RunAll returns true whatever the handlers
                // find.
                await _errorTesters[name].Validate(context, ControlObjects).ConfigureAwait(false);
                // Needed because the previous await may resume on any thread; the next handler and
                // the final log run on the UI context again.
                await ControlObjects.UI.SynchronizationContext;
            }

            DotNetUtils.LogHelper.Info($"RunAll tests -> done");
            return true;
        }

        public async Task<ErrorTestResult> ValidateByName(ICallContext context, string name)
        {
            if (_errorTesters.ContainsKey(name))
            {
                await _errorTesters[name].Validate(context, ControlObjects).ConfigureAwait(false);
                await ControlObjects.UI.SynchronizationContext;
                // An unknown name returns null without running anything.
                return _errorTesters[name].Result;
            }
            return null;
        }

        public IDataErrorResolver GetByName(string name)
        {
            if (_errorTesters.ContainsKey(name))
            { 
                return _errorTesters[name];
            }
            return null;
        }
    }
}
