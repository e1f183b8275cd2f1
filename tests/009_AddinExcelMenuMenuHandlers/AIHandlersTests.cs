/*
 * Checks that clicking "ai_explain_menu" writes one command line to the app context's commands
 * file, and that its JSON carries the selected cell's function id, address and recorded call
 * values. The test swaps the static AddinUtils.AppContext for a mock whose storage is a new temp
 * folder. It wires a widget provider holding one function widget and custom functions that report
 * one recorded call for it, then enters and selects a DR.GET formula in B2 before clicking.
 * Afterwards the context is restored, the file is read, the folder is deleted and the payload is
 * unwrapped from two JSON layers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AddinAPI;
using AddinAPI.Common;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Widgets;
using Moq;
using Newtonsoft.Json.Linq;
using SyncInterfaces.Interfaces;
using Talvezo.DotNet.ServerModels;
using Xunit;

namespace Tests.AddinExcelMenu
{
    // AddinUtils.AppContext is static and the PowerPoint add-in's start sets it too: run apart from that collection's tests.
    [Collection("PowerPoint add-in")]
    public class AIHandlersTests
    {
        [Fact]
        public async Task AIExplainSendsTheDesktopAppTheSelectedFunctionCellAsOnePayload()
        {
            // The GUID makes the folder unique to this run, so the commands file read afterwards
            // holds only what this click wrote.
            var storage = Path.Combine(Path.GetTempPath(), "ai-explain-" + Guid.NewGuid().ToString("N"));
            var app = new Mock<IAppContext>();
            app.SetupGet(a => a.AppStoragePath).Returns(storage);
            app.SetupGet(a => a.CommandsFile).Returns("commands.txt");
            // The previous static context is kept so that the finally around the click puts it
            // back, even if the handler throws, and later tests in the collection see it
            // unchanged.
            var previous = AddinUtils.AppContext;
            AddinUtils.AppContext = app.Object;
            var run = new ExcelMenuRun();
            var revenue = new Widget("a.xlsx", 101, 0, WidgetKind.Function) { Schema = new WidgetSchema { Id = 101, Name = "Revenue" }, Config = new WidgetConfig { NewFormula = true } };
            var widgets = new FileWidgets();
            widgets["a.xlsx"] = new Widgets(new[] { revenue });
            run.WP.Setup(w => w.Widgets).Returns(widgets);
            run.WP.Setup(w => w.GetMergedGlobalFilters(It.IsAny<string>(), It.IsAny<int>(), null)).Returns(new FilterValuesList());
            // What the worksheet function (008's, not built) records when the cell's formula is entered again.
            var call = new WidgetResultList(revenue.KeyAndType);
            // The result list under "sum" holds a single result with one Region/North pair; the
            // payload's cell_values is later checked to hold exactly one entry.
            call.ParamsLists["sum"] = new WidgetResultList(revenue.KeyAndType) { new WidgetResult(new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>("Region", "North") }) };
            var functions = new Mock<ICustomFunctions>();
            functions.SetupProperty(f => f.EvaluateMode);
            functions.Setup(f => f.DrNewDataFunctions).Returns(new[] { "DR.GET" });
            // A factory lambda is used, so each read of EffectedWidgetCalls yields a new
            // dictionary holding the recorded call under the widget's KeyAndType.
            functions.Setup(f => f.EffectedWidgetCalls).Returns(() => new Dictionary<string, WidgetResultList> { [revenue.KeyAndType] = call });
            run.Ctrl.Functions = functions.Object;
            run.Ctrl.AddinTasks = new Tasks { WP = run.WP.Object, CustomFunctionsInterface = functions.Object };
            var cell = run.Sheet.Range["B2"];
            cell.Formula = "=DR.GET(dr_query_101_0,\"Region\",\"North\")";
            // Selecting B2 makes it the cell the handler reports; the payload's cell_range is
            // expected to be its absolute address, "$B$2".
            cell.Select();

            try { await run.Click("ai_explain_menu"); }
            finally { AddinUtils.AppContext = previous; }

            var line = File.ReadAllText(Path.Combine(storage, "commands.txt"));
            Directory.Delete(storage, true);
            Assert.StartsWith("ai_explain talvezo-delimiter ", line);
            var json = line.Substring("ai_explain talvezo-delimiter ".Length);
            // After the fixed prefix, the text up to the last " -eol$" marker is an outer JSON
            // object whose "payload" property is itself a JSON string, so it is parsed twice
            // before its fields are read.
            var payload = JObject.Parse((string)JObject.Parse(json.Substring(0, json.LastIndexOf(" -eol$", StringComparison.Ordinal)))["payload"]);
            Assert.Equal(101, (int)payload["widget_or_function_id"]);
            Assert.Equal("$B$2", (string)payload["cell_range"]);
            Assert.Single((JObject)payload["cell_values"]);
        }
    }
}
