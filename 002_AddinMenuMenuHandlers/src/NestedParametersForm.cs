/*
 * Small information dialog that can only be closed or used to open a help article from its link
 * label. The designer sets the Close button as CancelButton, so Escape also closes it.
 */
using AddinUI;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using System;
using System.Windows.Forms;
using ProcessUtils = Talvezo.DotNet.WinUtils.ProcessUtils;

namespace AddinMenu.MenuHandlers
{
    public partial class NestedParametersForm : AddinBaseForm<EmptyClass, EmptyClasses>
    {
        readonly string Link = "https://support.example/articles/average-and-count-unique-function-with-include-in-formula";
        public NestedParametersForm()
        {
            InitializeComponent();
        }

        private void buttonClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                LogHelper.Debug("Start -> NestedParametersForm");
                // A false result from ShellRun is logged as an error and the closing debug line is
                // skipped. Thrown exceptions are logged too, so a failed open never reaches the
                // user as an error.
                if (!ProcessUtils.ShellRun(Link, "", true))
                {
                    LogHelper.Error($"RunProcess failed - {Link} cannot be open");
                    return;
                }
                LogHelper.Debug("End -> NestedParametersForm");
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "NestedParametersForm -> linkLabel1_LinkClicked");
            }
        }
    }
}
