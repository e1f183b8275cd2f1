using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AddinExcelMenu.MenuHandlers;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Errors;
using AddinMenu.MenuHandlers;
using DotNetUtils;
using Moq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.AddinExcelMenu.Filters
{
    public class DatePickerAndFilterButtonTests
    {
        // With no date set, the picker opens on today at midday UTC in the default format; the
        // date it answers (today, in that format) is stored as a date-only UTC value with the
        // format, then the tables and functions are refreshed.
        [Fact]
        public async Task DatePickerOpensOnTodayAndStoresTheChosenDateBeforeRefreshing()
        {
            var run = new ExcelMenuRun();
            using var backend = new Tests.AddinAPI.BackendRun();
            var picker = backend.DesktopApp();
            var dates = new Mock<IDatePickerManager>();
            run.Ctrl.ExternalAppAPI = backend.Ctrl.ExternalAppAPI;
            run.Ctrl.DatePickerManager = dates.Object;
            dates.Setup(d => d.GetDatePickerValue(It.IsAny<ICallContext>())).Returns(DateTime.MinValue);

            await run.Click("date_picker");

            var sent = picker.Read.Single(c => c.Key == "open_date_picker").Value;
            Assert.Equal("MM/yyyy", (string)sent["format"]);
            Assert.Equal(DateTime.UtcNow.ToMidDayUtc().UnixTimestampLong(), (long)sent["currentDate"]);
            run.Storage.Verify(s => s.SetDatePickerSettings(It.IsAny<object>(), It.Is<Talvezo.DotNet.Models.DatePickerSettings>(d => d.Format == "MM/yyyy")));
            dates.Verify(d => d.SetDatePickerValue(It.IsAny<ICallContext>(), DateTime.UtcNow.Date));
            run.WP.Verify(w => w.RefreshTablesAndFunctions(It.IsAny<ICallContext>(), null), Times.Once);
        }

        // What the filter values pop-up is sent and what its reply gives back.
        [Fact]
        public void FilterValuesGoToThePopUpTypedAndComeBackAsText()
        {
            var boolean = new FilterValues(null, new GlobalFilter { Type = "Boolean" }, new List<string> { "true", "[null]", "x" });

            Assert.Equal(new List<object> { true, "[null]", false }, new FilterButtonRibbonExcel().GetValuesForElectron(boolean));
            Assert.Equal(new List<string> { "Americas", "{\"from\":\"2026-02-01\",\"to\":\"2026-02-10\"}" },
                FiltersButtonBase.ParseValuesFromElectronResponse(JArray.Parse("[\"Americas\",{\"from\":\"2026-02-01\",\"to\":\"2026-02-10\"}]")));
            Assert.Empty(FiltersButtonBase.ParseValuesFromElectronResponse("Americas"));
        }

        // A list on the ribbon (list_1), with the pop-up filters on: the desktop app is sent the global filters with
        // this one active, and the values it answers (the backend's first, East) are applied, the list kept on the ribbon; a list then clears its
        // data errors and fetches the functions again.
        [Fact]
        public async Task AListButtonAppliesTheValuesThePopUpAnswersAndRefetchesTheFunctions()
        {
            var run = new ExcelMenuRun();
            var region = new FilterValues(null, new GlobalFilter { id = 401, Name = "Region", Type = "Text", IsNewListOnly = true }, new List<string> { "North" });
            run.File.RibbonFilters["0_401"] = new RibbonGlobalFilter(region) { IndexOnRibbon = 1 };
            var filters = new Mock<IFilters>();
            filters.Setup(f => f.GetFilter(run.Host.File, It.Is<FilterBaseInfo>(i => i.Field == 401))).Returns(region);
            var globals = new Mock<IFilterStorage>();
            globals.Setup(g => g.For(run.Host.File)).Returns(new FilterValuesList { region });
            using var backend = new Tests.AddinAPI.BackendRun();
            var desktop = backend.DesktopApp();
            var errors = new Mock<IDataErrorsAPI>();
            run.Ctrl.Filters = run.File.Filters = filters.Object;
            run.Ctrl.ExternalAppAPI = backend.Ctrl.ExternalAppAPI;
            run.Ctrl.DatePickerManager = new Mock<IDatePickerManager>().Object;
            run.Ctrl.DataErrorsAPI = errors.Object;
            run.WP.Setup(w => w.GlobalFilterStorage).Returns(globals.Object);
            run.WP.Setup(w => w.Widgets).Returns(new global::AddinInterfaces.Models.Widgets.FileWidgets());
            run.UI.Setup(u => u.AddinManager).Returns(run.Addin.Object);
            run.WP.Setup(w => w.IsAutoCalculateMode(It.IsAny<ICallContext>())).Returns(true);
            run.Addin.Setup(a => a.HasFeatureFlag("unified_filters_excel")).Returns(true);

            await run.Click("list_1", "1");

            Assert.Equal(401, (int)desktop.Read.Single(c => c.Key == "open_filter_values").Value["activeFilterId"]);
            filters.Verify(f => f.UpdateValues_Async(It.IsAny<ICallContext>(), It.Is<FilterValues>(v => v.Values.Single() == "East"), true), Times.Once);
            Assert.Single(run.File.GetRibbonLists());
            errors.Verify(e => e.ClearAllForSource(run.Host.File, DataErrorSource.List));
            run.Functions.Verify(f => f.RefreshData(It.IsAny<ICallContext>(), false, false, null), Times.Once);
        }
    }
}
