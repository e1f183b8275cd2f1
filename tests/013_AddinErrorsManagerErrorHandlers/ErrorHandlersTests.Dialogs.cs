/*
 * Runs the error resolutions that open dialogs and answers each dialog from a background thread
 * while the test awaits the resolution. Answer starts polling before the resolution runs and posts
 * the answer to the thread that owns the form. Descendants and ClickLink let an answer reach a
 * control inside the form. Each test then checks what the answered dialog led to.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinAPI.Functions;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using Moq;
using Xunit;

namespace Tests.AddinErrorsManager
{
    /// <summary>
    /// The resolutions that ask the user: the dialog each opens is answered as the user would answer it.
    /// </summary>
    public partial class ErrorHandlersTests
    {
        /// <summary>Answers the first dialog of type T (that <paramref name="which"/> takes) shown within 20 s, on the thread that shows it.</summary>
        internal static void Answer<T>(Action<T> answer, Func<T, bool> which = null) where T : Form
        {
            // Polling runs on its own thread because the test thread is busy awaiting the
            // resolution that shows the dialog. IsBackground keeps a thread that never finds its
            // form from holding the process open.
            new Thread(() =>
            {
                var watch = Stopwatch.StartNew();
                while (watch.ElapsedMilliseconds < 20000)
                {
                    // The check runs every 50 ms for up to 20000 ms. Only a visible form counts,
                    // and with no filter the first form of type T is taken.
                    var form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (which == null || which(f)));
                    if (form != null)
                    {
                        // BeginInvoke runs the answer on the thread that owns the form, as Windows
                        // Forms requires for touching its controls. The poller stops after this
                        // first match, so each call answers at most one dialog.
                        form.BeginInvoke((Action)(() => answer(form)));
                        return;
                    }
                    Thread.Sleep(50);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Walks depth first, each child followed by its own children, and leaves out the control
        /// itself.
        /// </summary>
        internal static IEnumerable<Control> Descendants(Control control) =>
            control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

        /// <summary>A click on the dialog's link.</summary>
        private static void ClickLink(Form dialog)
        {
            var link = Descendants(dialog).OfType<LinkLabel>().First();
            // OnLinkClicked is protected, so it is called by reflection with the first link, which
            // raises the LinkClicked handlers as a click would. First throws when the dialog has
            // no LinkLabel.
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
        }

        [Fact]
        public async Task FunctionAggregationResolutionOpensTheFunctionInTheDesktopAppsEditor()
        {
            _wp.SetupGet(w => w.Widgets).Returns(new global::AddinInterfaces.Models.Widgets.FileWidgets());
            using (var backend = new Tests.AddinAPI.BackendRun())
            {
                var desktopApp = backend.DesktopApp();
                _ctrl.ExternalAppAPI = backend.Ctrl.ExternalAppAPI;
                // The error's text begins with 42, and the assertion below expects that number as
                // the functionId read with manage_functions.
                var error = new DataError(DataErrorType.Generic, _context.FilePath, "42 Revenue");

                // Registered before TryResolve so the poller is already running when the dialog
                // appears.
                Answer<FunctionErrorHandling>(ClickLink);
                await _tester.GetByName("FunctionAggregation").TryResolve(_context, _ctrl, error);

                Assert.Equal(42, (int)desktopApp.Read.Single(c => c.Key == "manage_functions").Value["functionId"]);
            }
        }

        [Fact]
        public async Task MissingFunctionInOrganizationResolutionOpensTheFunctionsManager()
        {
            var functionsManager = new Mock<IMenuHandler>();
            var menus = new Mock<IMenuManager>();
            menus.Setup(m => m.TryGetHandler("manage_function_ribbon")).Returns(functionsManager.Object);
            _ctrl.MenuManager = menus.Object;
            var error = new DataError(DataErrorType.MissingFunction, _context.FilePath, "7");

            Answer<FunctionNotInOrgErrorHandling>(ClickLink);
            Assert.True(await _tester.GetByName("MissingFunctionInOrganization").TryResolve(_context, _ctrl, error));

            functionsManager.Verify(h => h.Do(_context), Times.Once);
        }

        [Fact]
        public async Task NestedDrFunctionsResolutionShowsItsExplanationUntilClosed()
        {
            var shown = false;
            // Closing the form is what lets TryResolve return, and the flag proves the form
            // appeared.
            Answer<global::AddinMenu.MenuHandlers.NestedParametersForm>(form => { shown = true; form.Close(); });

            await _tester.GetByName("NestedDrFunctions").TryResolve(_context, _ctrl, new DataError(DataErrorType.Generic, _context.FilePath, "1"));

            Assert.True(shown);
        }
    }
}
