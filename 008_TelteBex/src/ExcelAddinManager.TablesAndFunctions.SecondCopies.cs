// Second copies from ExcelAddinManager.TablesAndFunctions.cs, kept out of the build (Compile Remove in the project file): the first commit's
// forms of members that another form, or nothing, replaced. Each block says where the built form stands.
using TelteBex.DynamicTables;
using AddinExcelMenu;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Performance;
using AddinManagers;
using AddinManagers.Notifications;
using Talvezo.DotNet.Infra;
using Talvezo.DotNet.Models;
using DotNetUtils;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.Utils.Json;
using Talvezo.DotNet.WinUtils;
using Microsoft.Extensions.Logging;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Office.Interop.Excel;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Forms;
using ExcelExtensions;
using ExcelExtensions.FeatureFlags;
using DotNetUtils.Interfaces;

namespace TelteBex
{
    public partial class ExcelAddinManager : AddinManager, IExceptionNotifier
    {
        // another form of the presence heartbeat sender (built: SendPresenceHeartbeatAsync in ExcelAddinManager.cs); its IDrCancellationToken stands nowhere
        public async Task<HeartbeatResponse> DoHeartbeat(IEnumerable<int> versions, IDrCancellationToken cancellationToken)
        {
            // With no login, no server call is made and both status and opened-by are null.
            if (!IsLoggedIn())
                return new HeartbeatResponse(null, null);

            var (rawContent, response) = await API
                .AddinHeartbeat(versions.ToList(), cancellationToken)
                .ConfigureAwait(false);

            // Any raw content counts as success and is parsed for who has the files open.
            if (rawContent != null)
            {
                return new HeartbeatResponse(HttpStatusCode.OK, PresenceHeartbeat.ParseOpenedBy(rawContent));
            }

            // A missing response or HttpCode 0 gives a null status, which separates "no answer"
            // from a real HTTP error code.
            var statusCode = response?.HttpCode ?? 0;
            return new HeartbeatResponse(
                statusCode == 0 ? (HttpStatusCode?)null : statusCode,
                null);
        }
    }
}
