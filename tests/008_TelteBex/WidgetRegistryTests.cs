using System.Linq;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using AddinManagers.Managers;
using Moq;
using Talvezo.DotNet.ServerModels;
using Tests.AddinAPI;
using Xunit;

namespace Tests.TelteBex
{
    /// <summary>
    /// The widget configs stored in the workbook (008's DataStorageExcel) as the add-in's SystemEventsHandler keeps
    /// them while widgets go, through the add-in manager's EventsManager.
    /// </summary>
    public class WidgetRegistryTests
    {
        [Fact]
        public void CleanReportsDeletingAnUnusedFunctionKeepsTheStoredConfigOfTheFunctionTheSheetUses()
        {
            using (var run = new BackendRun())
            {
                var events = new EventsManager();
                run.Ctrl.WidgetEvents = events;
                run.Ctrl.WidgetEventsPublisher = events;
                run.Ctrl.GlobalEvents = events;
                run.Ctrl.DataStorage = new global::TelteBex.DataStorageExcel();
                run.Ctrl.NameRangesManager = new global::TelteBex.NameRanges.NameRangeCache.NameRangesManager();
                // The feature flag service has not answered yet: the targeted-delete flag is unresolved.
                run.Ctrl.WidgetRegistryGate.TargetedDelete = () => null;
                var fileWidgets = new FileWidgets { Ctrl = run.Ctrl };
                run.Ctrl.WP = Mock.Of<IWidgetDataProvider>(w => w.Widgets == fileWidgets);
                var context = run.Call();
                // Revenue is stored and called by B2's formula, still held in memory only (as after a reopen); Units is
                // stored and unused, so the clean deletes it.
                var revenue = new Widget("book.xlsx", 101, 0, WidgetKind.Function) { OnlyInMemory = true, CalledByFormula = true, Config = new WidgetConfig { Key = "101_0", NewFormula = true } };
                var units = new Widget("book.xlsx", 102, 0, WidgetKind.Function) { Config = new WidgetConfig { Key = "102_0", NewFormula = true } };
                fileWidgets.For(context).AddRange(new[] { revenue, units });
                run.Ctrl.DataStorage.SaveWidgetConfigs(context.RunningApp.Document, new WidgetConfigs(new[] { revenue.Config, units.Config }), false);
                new global::TelteBex.SystemEventsHandler(run.Ctrl).Init();

                fileWidgets.For(context).RemoveWidget(context, units.Key);

                // (Units' own config goes with the clean's final save of the configs of the widgets left.)
                Assert.Contains("101_0", run.Ctrl.DataStorage.LoadWidgetConfigs(context.RunningApp.Document).Select(c => c.Key));
            }
        }

        // 1700 configs take all ten rows the workbook keeps them in, the last one part-filled: all of them load back.
        [Fact]
        public void WidgetConfigsFillingTheLastRowOfTheirStorageAllLoadBack()
        {
            using (var run = new BackendRun())
            {
                var storage = new global::TelteBex.DataStorageExcel();
                var book = run.Call().RunningApp.Document;
                storage.SaveWidgetConfigs(book, new WidgetConfigs(Enumerable.Range(1, 1700).Select(i => new WidgetConfig { Key = i + "_0", NewFormula = true })), false);

                Assert.Equal(1700, storage.LoadWidgetConfigs(book)?.Count);
            }
        }

        /// <summary>
        /// The clean-up of a workbook's names (run on opening one that holds many): a metric's name, whose text constant
        /// registers the metric, is kept; a text constant that registers nothing goes.
        /// </summary>
        [Fact]
        public void NameCleanupKeepsAMetricsNameAndDeletesAConstantOfNoWidget()
        {
            var book = new Microsoft.Office.Interop.Excel.ApplicationClass().Workbooks.Add();
            book.Names.Add("Average_revenue", "=\"widget_metric_301_0_tt_1\"");
            book.Names.Add("Old_label", "=\"draft\"");
            new global::TelteBex.NameRanges.NameRangeCache.NameRangesManager().CleanRefNamesAndPrimeCache(book);
            Assert.Equal(new[] { "Average_revenue" }, book.Names.Cast<Microsoft.Office.Interop.Excel.Name>().Select(n => n.Name));
        }
    }
}
