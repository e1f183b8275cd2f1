/*
 * Disconnects the open workbook once the user confirms. It strips two custom document properties,
 * clears the stored password flag and saves. Only after a successful save does it remove the local
 * data, rebuild the call context from server data and rerun document-open handling. The connection
 * state found at the end is kept in a field so that AfterDo can announce the change.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinManagers;
using AddinMenu.Properties;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using System.Collections.Generic;
using System.Drawing;
using AddinInterfaces.Models;

namespace AddinMenu.MenuHandlers
{
	[MenuHandler(Names = new[] { "disconnect_file" })]
	public class DisconnectFile : MenuHandlerBase
	{
		 // Keeps its last value when a run is cancelled or fails, so AfterDo acts on the most
		 // recent completed disconnect.
		 bool _lastFileConnected = true;

		 protected override AnalyticsData Analytics(ICallContext context)
		 {
			 return new AnalyticsDataExcel(AnalyticsConstants.DISCONNECT_FILE, context);
		 }

		public override async Task Do(ICallContext context)
		{
			if (IsRunningOrLoading(context))
			{
				return;
			}

			try
			{
				if (MessageBox.Show(Ctrl.RM.GetString("ConfirmQuestion"), Ctrl.RM.GetString("TalveZo"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
				{
					return;
				}

				await Ctrl.UI.BeginOperation().ConfigureAwait(false);
				await Ctrl.UI.SynchronizationContext;

				LogHelper.Info("Try to disconnect the file");

				context.RunningApp.RemoveCustomProperties(new List<string>()
				{
					"dr_document",
					"dr_document_master",
				});
				Ctrl.DataStorage.SetIsWorkbookPasswordSet(context.RunningApp.Document, false);
				// If saving fails, the alert is shown and the local data stays in place, because
				// removal only happens after this point.
				if (context.RunningApp.Save() == false)
				{
					Ctrl.Alerts.ErrorMessage(Ctrl.RM.GetString("SaveFailed"));
					return;
				}

				LogHelper.Info("Removing excel data.");
				Ctrl.WP.RemoveExcelData(context.RunningApp.File);

				// The context is re-initialised with server data for the same path before
				// document-open handling runs, so that handling works on the fresh data.
				context.ReInitFile(Ctrl.WP.GetOrCreateServerData(context.FilePath));
				await Ctrl.WP.HandleDocumentOpen(context, Analytics(context));
				_lastFileConnected = IsWorkbookConnectedToFilebox(context, false);
			}
			catch (Exception exception)
			{
				Ctrl.Alerts.ErrorMessage(exception.Message);
			}
			finally
			{
				Ctrl.UI.EndOperation();
			}
		}

		public override void AfterDo(ICallContext context)
		{
			if (!_lastFileConnected)
			{
				Ctrl.GlobalEventsPublisher.RaiseFileConnectionChanged(context, false);
			}
		}

		public override Bitmap GetBitmap(ICallContext context)
		{
			return Resources.Disconnect_32x32.Clone() as Bitmap;
		}

		public override string GetLabel(ICallContext context)
		{
			return Ctrl.RM.GetString("DisconnectButton");
		}

		public override bool IsEnabled(ICallContext context)
		{
			if (context.File == null)
			{
				return false;
			}

			if (context.File.IsReadOnly)
			{
				return false;
			}

			// The button is disabled when there is no file, the file is read-only, the file is
			// versioned and location-based, the UI is locked, the workbook is protected or the
			// path is a CSV file.
			return !IsCurrentVersionedAndLocationBased(context) && AddinManager.LockUI == false && !IsWorkbookProtected(context) && !context.FilePath.IsCsvFile();
		}

		public override string GetToolTip(ICallContext context)
		{
			if (context.File == null)
			{
				return "";
			}

			if (context.File.IsReadOnly)
			{
				// A read-only file gets a tooltip that explains why the button is disabled.
				return Ctrl.RM.GetString("FileIsReadOnly");
			}

			return Ctrl.RM.GetString("DisconnectFileTooltip");
		}

		public override bool IsVisible(ICallContext context)
		{
			try
			{
				if (context.File == null)
				{
					return false;
				}

				if (context.File.LocalPath.IsNullOrWhiteSpace())
				{
					return false;
				}

				if (!File.Exists(context.File.LocalPath))
				{
					return false;
				}

				if (!IsCurrentFileValidAndVersioned(context))
				{
					return false;
				}

				if (IsCurrentVersionedAndLocationBased(context))
				{
					return false;
				}

				return true;
			}
			catch (Exception exception)
			{
				// Any failure during these checks is logged and hides the button.
				exception.LogExceptionError("IsVisible"); ;
			}

			return false;
		}
	}
}
