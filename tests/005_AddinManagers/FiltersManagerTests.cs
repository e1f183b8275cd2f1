/*
 * Drives a global filter through FiltersManager.UpdateValues_Async on a PowerPoint add-in
 * manager's control objects, with document storage and the named-range manager swapped for mocks.
 * The storage mock records each saved filter list as one comma-joined string, so the last save can
 * be compared. A GlobalFilterStorage keeps the filter per file path. Setting "North" and then
 * clearing the values checks the kept values, the saved string and the writes to the filter's
 * controlled name.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AddinAPI.Filters;
using AddinAPI.RunningAppContexts;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using AddinManagers.Managers;
using Microsoft.Office.Interop.Excel;
using Moq;
using Xunit;

namespace Tests.AddinManagers
{
    public class FiltersManagerTests
    {
        // A global filter's new values are kept for the file, saved into the document and mark the filter's control
        // name changed (the worksheet functions reading it recalculate); clearing them does the same with no values.
        [Fact]
        public async Task UpdateValues_AppliesAndClearsAGlobalFilter()
        {
            using (var run = new Tests.AddinAPI.BackendRun())
            {
                run.App.SetupGet(a => a.LogPath).Returns(Path.GetTempPath());
                run.App.SetupGet(a => a.LogFileName).Returns("FiltersManagerTests.log");
                run.App.SetupGet(a => a.AppStoragePath).Returns(Path.GetTempPath());
                var manager = new global::RenviVex.PowerPointAddinManager(run.App.Object, run.Ctrl.UI, new Microsoft.Office.Interop.PowerPoint.ApplicationClass());
                global::AddinAPI.AddinUtils.AppContext = run.App.Object;
                manager.Init();
                var ctrl = manager.ControlObjects;
                var saved = new List<string>();
                var document = new Mock<IDataStorage>();
                // All values of all filters in the list are joined into one string; a list with no
                // values records "".
                document.Setup(d => d.SaveGlobalFilters(It.IsAny<object>(), It.IsAny<FilterValuesList>()))
                    .Callback<object, FilterValuesList>((_, list) => saved.Add(string.Join(",", list.SelectMany(v => v.Values))));
                var names = new Mock<INameRangesManager>();
                ctrl.DataStorage = document.Object;
                ctrl.NameRangesManager = names.Object;
                var storage = new GlobalFilterStorage { ControlObjects = ctrl };
                storage.Init();
                ctrl.GlobalFilters = storage;
                ctrl.FilterPublishEvents.EnableFilterEvents = true;
                var filters = (FiltersManager)ctrl.Filters;
                var context = run.Call();
                ((ExcelAppContextArgs)context.RunningApp).File = context.FilePath;
                // Filter id 5, with a single field.
                var region = new GlobalFilter { id = 5, Name = "Region", Fields = new GlobalFieldList { new GlobalField { Id = 3, TemplateId = 1 } } };
                storage.AddOrReplaceFilter(context, region, null);
                // Drops the save made by the add, so saved.Last() only ever reflects an update.
                saved.Clear();

                Assert.True(await filters.UpdateValues_Async(context, new FilterValues(null, region, new List<string> { "North" })));
                Assert.Equal(new[] { "North" }, storage.FindById(context.FilePath, 5).Values);
                Assert.Equal("North", saved.Last());

                // FilterValues built from the filter alone carries no values, which clears it.
                Assert.True(await filters.UpdateValues_Async(context, new FilterValues(region)));
                Assert.Empty(storage.FindById(context.FilePath, 5).Values);
                Assert.Equal("", saved.Last());
                // The names mock isn't reset after the add, so the three writes counted here cover
                // the whole test.
                names.Verify(n => n.AddOrUpdateNamedValue(It.IsAny<Workbook>(), region.ControlledNamedRange, It.IsAny<string>()), Times.Exactly(3));
            }
        }
    }
}
