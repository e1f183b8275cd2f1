using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AddinExcelMenu.MenuHandlers;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using AddinInterfaces.Models.Filters;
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
    }
}
