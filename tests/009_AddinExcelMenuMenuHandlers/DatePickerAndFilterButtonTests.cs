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
        // date it answers is stored as a date-only UTC value with the chosen format, then the
        // tables and functions are refreshed.
        [Fact]
        public async Task DatePickerOpensOnTodayAndStoresTheChosenDateBeforeRefreshing()
        {
            var run = new ExcelMenuRun();
            var picker = new Mock<IExternalAppAPI>();
            var dates = new Mock<IDatePickerManager>();
            run.Ctrl.ExternalAppAPI = picker.Object;
            run.Ctrl.DatePickerManager = dates.Object;
            dates.Setup(d => d.GetDatePickerValue(It.IsAny<ICallContext>())).Returns(DateTime.MinValue);
            DatePickerModel sent = null;
            var chosen = new DateTime(2024, 3, 15, 18, 30, 0, DateTimeKind.Utc);
            picker.Setup(p => p.GetDatePicker(It.IsAny<DatePickerModel>(), It.IsAny<CancellationToken>()))
                .Callback<DatePickerModel, CancellationToken>((m, _) => sent = m)
                .ReturnsAsync(new WidgetExternalInfo { Command = "datePickerResult", Format = "dd/MM/yyyy", CurrentDate = chosen.UnixTimestampLong().ToString() });

            await run.Click("date_picker");

            Assert.Equal("MM/yyyy", sent.Format);
            Assert.Equal(DateTime.UtcNow.ToMidDayUtc().UnixTimestampLong(), sent.CurrentDate);
            run.Storage.Verify(s => s.SetDatePickerSettings(It.IsAny<object>(), It.Is<Talvezo.DotNet.Models.DatePickerSettings>(d => d.Format == "dd/MM/yyyy")));
            dates.Verify(d => d.SetDatePickerValue(It.IsAny<ICallContext>(), new DateTime(2024, 3, 15, 0, 0, 0, DateTimeKind.Utc)));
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
        // this one active, and the values it answers are applied, the list kept on the ribbon; a list then clears its
        // data errors and fetches the functions again.
        [Fact]
        public async Task AListButtonAppliesTheValuesThePopUpAnswersAndRefetchesTheFunctions()
        {
            var run = new ExcelMenuRun();
            var region = new FilterValues(null, new GlobalFilter { id = 4, Name = "Region", Type = "Text", IsNewListOnly = true }, new List<string> { "Americas" });
            run.File.RibbonFilters["0_4"] = new RibbonGlobalFilter(region) { IndexOnRibbon = 1 };
            var filters = new Mock<IFilters>();
            filters.Setup(f => f.GetFilter(run.Host.File, It.Is<FilterBaseInfo>(i => i.Field == 4))).Returns(region);
            var globals = new Mock<IFilterStorage>();
            globals.Setup(g => g.For(run.Host.File)).Returns(new FilterValuesList { region });
            var desktop = new Mock<IExternalAppAPI>();
            var errors = new Mock<IDataErrorsAPI>();
            run.Ctrl.Filters = run.File.Filters = filters.Object;
            run.Ctrl.ExternalAppAPI = desktop.Object;
            run.Ctrl.DatePickerManager = new Mock<IDatePickerManager>().Object;
            run.Ctrl.DataErrorsAPI = errors.Object;
            run.WP.Setup(w => w.GlobalFilterStorage).Returns(globals.Object);
            run.WP.Setup(w => w.Widgets).Returns(new global::AddinInterfaces.Models.Widgets.FileWidgets());
            run.UI.Setup(u => u.AddinManager).Returns(run.Addin.Object);
            run.WP.Setup(w => w.IsAutoCalculateMode(It.IsAny<ICallContext>())).Returns(true);
            run.Addin.Setup(a => a.HasFeatureFlag("unified_filters_excel")).Returns(true);
            GlobalFiltersElectronModel sent = null;
            desktop.Setup(d => d.GetSpecificFilters(It.IsAny<ElectronModel>(), It.IsAny<CancellationToken>()))
                   .Callback<ElectronModel, CancellationToken>((m, t) => sent = (GlobalFiltersElectronModel)m)
                   .ReturnsAsync(new UpdateFilterElectronResponse { Command = "updateFilterValues", FilterId = 4, Values = JArray.Parse("[\"Europe\"]") });

            await run.Click("list_1", "1");

            Assert.Equal(4, sent.ActiveFilterId);
            filters.Verify(f => f.UpdateValues_Async(It.IsAny<ICallContext>(), It.Is<FilterValues>(v => v.Values.Single() == "Europe"), true), Times.Once);
            Assert.Single(run.File.GetRibbonLists());
            errors.Verify(e => e.ClearAllForSource(run.Host.File, DataErrorSource.List));
            run.Functions.Verify(f => f.RefreshData(It.IsAny<ICallContext>(), false, false, null), Times.Once);
        }
    }
}
