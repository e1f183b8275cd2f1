/*
 * Hosts a web page in an AddinWebView2 control and bridges it to the WinForms dialog.
 * InitializeAsync wires the view's load, close and user-operation events, then, if asked to,
 * starts the view with a cache folder under app storage, the page from GetSource and a debugging
 * port. Incoming events, and the outgoing LoadData, EnableDisable and Update calls, are queued
 * onto the form's thread with BeginInvoke. Subclasses react through the ContentLoaded, CloseDialog
 * and OnUserOperation hooks.
 */
using AddinUI.Events;
using AddinUI.WebFormModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AddinUI
{
	public class AddinBaseHtmlForm<T, TList> : AddinBaseForm<T, TList>, IHtmlDialog where TList : System.Collections.IList
	{
		protected AddinWebView2 WebView2 { get; set; }

		public virtual async Task InitializeAsync(bool connectControl=true)
		{
			WebView2.AddinWebView2LoadCompleted += AddinWebView2LoadCompleted;
			WebView2.AddinWebView2CloseDialog += AddinWebView2CloseDialog;
			WebView2.AddinWebView2UserOperation += OnWebView2UserOperation;

			// The event handlers stay wired even when connectControl is false; only the view's
			// start-up is skipped.
			if(connectControl)
			{
				string pathToCache = Path.Combine(ControlObjects.AppContext.AppStoragePath, "edge_cache");
				await WebView2.InitializeAsync(
					pathToCache,
					GetSource(),
					ControlObjects.AddinManager.AppContext.ConfigSettings.WebView2DebuggingPort);
			}
		}

		/// <summary>
		/// Replaces the base Init without calling it, so no list box, status label, SetDialogStyles
		/// or EnableDisable call applies here.
		/// </summary>
		protected override void Init(ListBox managedListBox = null, Label labelStatus = null)
		{
			MaximizeBox = false;
			MinimizeBox = false;
			ShowIcon = false;
		}

		/// <summary>
		/// BeginInvoke queues the hook without blocking the code that raised the event.
		/// </summary>
		private void AddinWebView2LoadCompleted()
		{
			BeginInvoke(new System.Action(() => { ContentLoaded(); }));
		}

		private void AddinWebView2CloseDialog(WebToWindowsCloseDialog webToWindowsCloseDialog)
		{
			BeginInvoke(new System.Action(() => { CloseDialog(webToWindowsCloseDialog); }));
		}

		private void OnWebView2UserOperation(WebToWindowsUserOperation data)
		{
			BeginInvoke(new System.Action(() => { OnUserOperation(data); }));

		}

		public virtual string GetSource()
		{
			return "";
		}

		protected virtual void ContentLoaded()
		{

		}

		public void LoadData(object data)
		{
			BeginInvoke(new System.Action(() => { WebView2.SendLoadDataToWeb(data); }));
		}

		/// <summary>
		/// This overload takes data and is separate from the base class's parameterless
		/// EnableDisable hook.
		/// </summary>
		public virtual void EnableDisable(WindowsToWebEnableDisableData data)
		{
			BeginInvoke(new System.Action(() => { WebView2.EnableDisable(data); }));
		}

		protected virtual void CloseDialog(WebToWindowsCloseDialog webToWindowsCloseDialog)
		{
			if (webToWindowsCloseDialog != null)
			{
				var dialogResult = DialogResult.None;

				// Only the exact string "cancel" maps to Cancel; any other value, null included,
				// closes with OK.
				if (webToWindowsCloseDialog.DialogResult == "cancel")
				{
					dialogResult = DialogResult.Cancel;
				}
				else
				{
					dialogResult = DialogResult.OK;
				}
				// Passes null when the page sent no data.
				CloseDialog(dialogResult, webToWindowsCloseDialog.Data?.ToString());
			}
		}

		protected virtual void OnUserOperation(WebToWindowsUserOperation data)
		{

		}

		protected virtual void CloseDialog(DialogResult dialogResult, string data)
		{
			// Setting DialogResult before Close lets ShowDialog callers read the outcome.
			DialogResult = dialogResult;
			Close();
		}

		public virtual void Update(object data)
		{
			BeginInvoke(new System.Action(() => { WebView2.Update(data); }));
		}
	}
}
