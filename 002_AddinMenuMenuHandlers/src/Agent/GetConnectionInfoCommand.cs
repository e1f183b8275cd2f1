/*
 * Answers an agent request by setting the call's agent result to an anonymous object that
 * describes the current workbook and the add-in session, all read from in-process state. Nothing
 * is awaited, so the returned task is already complete.
 */
using System;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using ExcelExtensions;
using AddinAPI;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.Models;

namespace AddinMenu.MenuHandlers.Agent
{
	/// <summary>
	/// Returns the active workbook's connection state and the host / user the
	/// add-in is logged in to, taken from local state - no HTTP.
	/// </summary>
	[MenuHandler(Names = new[]{"agent.get_connection_info"})]
	public class GetConnectionInfoCommand : MenuHandlerBase
	{
		public override System.Drawing.Bitmap GetBitmap(ICallContext context)
		{
			return null;
		}

		public override string GetLabel(ICallContext context)
		{
			return "agent.get_connection_info";
		}

		public override Task Do(ICallContext context)
		{
			var manager = Ctrl.AddinManager;
			// Each lookup is null-conditional, so if the manager or its app context is missing,
			// the host and userName fields come out null instead of throwing.
			var appCtx = manager?.AppContext;
			var cfg = appCtx?.ConfigSettings;

			IAgentInvocationContext agent = context.Agent;
			// isLoggedIn falls back to false when there is no manager, so it is always a plain
			// boolean.
			agent.Result = new
			{
				activeWorkbookName = (string) context?.RunningApp?.Document?.AsWorkbook()?.Name,
				activeWorkbookPath = context?.FilePath,
				isRegisteredToFileBox = IsWorkbookConnectedToFilebox(context, false),
				registeredFileBoxId = context.FileBoxId(),
				host = ((SyncInterfaces.Urls.BaseUrls) appCtx?.Urls)?.Host,
				userName = cfg?.UserName,
				isLoggedIn = manager?.IsLoggedIn() ?? false,
			};

			return Task.CompletedTask;
		}
	}
}
