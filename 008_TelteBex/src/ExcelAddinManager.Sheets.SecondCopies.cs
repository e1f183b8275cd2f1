// Second copies from ExcelAddinManager.Sheets.cs, kept out of the build (Compile Remove in the project file): the first commit's
// forms of members that another form, or nothing, replaced. Each block says where the built form stands.
using TelteBex.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelteBex.Managers;
using AddinErrorsManager;
using AddinExcelMenu;
using AddinInterfaces;
using AddinInterfaces.Models;
using AddinManagers;
using AddinMenu;
using WELRAREX;
using Talvezo.DotNet.Infra;
using Talvezo.DotNet.Models;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelDna.Integration;
using ExcelExtensions;
using ExcelExtensions.FeatureFlags;
using Microsoft.Office.Interop.Excel;
using ExcelApp = Microsoft.Office.Interop.Excel.Application;
using Cursors = System.Windows.Forms.Cursors;
using DataTable = System.Data.DataTable;
using DotNetUtils.Interfaces;
using AddinInterfaces.Interfaces;

namespace TelteBex
{
    public partial class ExcelAddinManager : AddinManager, IExceptionNotifier
    {
        // another form of LoadFileDataFromServer; the one built is 005's AddinManager.LoadFileDataFromServer
        private async Task<LoadFileResult> LoadFileDataFromServer(IAddinContext context, bool analytics)
        {
            // The server call runs without the captured context, and execution then moves back to
            // the UI context before the load event is raised.
            var res = await this.GetFile(context, analytics).ConfigureAwait(false);
            await context.UI.SynchronizationContext.GetAwaiter();

            GlobalEventsPublisher.RaiseFileAfterLoadDocument(context, res.Success);
            LogHelper.Info($"LoadFileDataFromServer done. success={res.Success}");

            return res;
        }
    }
}
