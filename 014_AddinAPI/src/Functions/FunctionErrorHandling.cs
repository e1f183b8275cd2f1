/*
 * Shows a dialog saying a function has no default aggregation field, with a link that opens an
 * external editor for that function. The call context is set up in Load through base.Init. The
 * link handler gathers the function widget ids of the current file and awaits the editor with this
 * function's id. It then returns to the UI context and closes the dialog whatever the editor
 * returned.
 */
using System;
using System.Windows.Forms;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinUI;
using Talvezo.DotNet.Utils.Logging;
using Talvezo.DotNet.WinUtils;

namespace AddinAPI.Functions
{
    public partial class FunctionErrorHandling : AddinBaseForm<EmptyClass, EmptyClasses>
    {
        private readonly int _functionId;

        public FunctionErrorHandling(int functionId, string functionName)
            : base()
        {
            InitializeComponent();
            var msg = new System.Text.StringBuilder();
            msg.Append("No default aggregation field is set for ");
            msg.Append($"function {functionName}, ");
            msg.Append($"Id {functionId}. ");
            msg.Append("To resolve this issue please edit the function here.");
            linkLabel1.Text = msg.ToString();
            // The text ends with "here.", so starting at Length - 5 with length 4 links only
            // "here" and leaves out the period. Changing the last sentence means changing these
            // numbers.
            linkLabel1.LinkArea = new LinkArea(msg.Length - 5, 4);

            _functionId = functionId;
        }

        private void FunctionErrorHandling_Load(object sender, EventArgs e)
        {
            base.Init(null, null);
        }

        private async void linkResolver_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Context.Param = true;
            var widgets = ControlObjects.WP.Widgets.For(Context).GetFunctionWidgetsByFileName(Context.FilePath);
            LogHelper.Debug("FunctionErrorHandling -> EditSelectedFunction -> Start.");
            var info = await ControlObjects.ExternalAppAPI.GetElectronManageFunctions(widgets.AllFunctionWidgetIds, _functionId, Context.Cts.Token);
            // A null result or a zero ContextId is only logged, and the dialog closes in every
            // case.
            if (info == null || info.ContextId == 0)
            {
                LogHelper.Info("FunctionErrorHandling -> EditSelectedFunction -> got null or user cancelled.");
            }

            // Resumes on the UI synchronization context so that Close runs on the form's thread
            // after the await.
            await Context.UI.SynchronizationContext;

            Close();
        }
    }
}
