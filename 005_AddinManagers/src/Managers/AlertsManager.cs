/*
 * Shows message boxes at three severities and logs each message first. Each public method builds
 * the buttons, and custom OK or Cancel captions are registered in the static MessageBoxManager
 * when given. It then shows the box over the host's active window, with a title that falls back to
 * the "AppTitle" resource. A finally block unregisters the captions every time. The result is true
 * when the user picks OK or when the box is suppressed, and false on any other button or on an
 * exception.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;

namespace AddinManagers.Managers
{
    public class AlertsManager : IAlertsManager
    {
        /// <summary>
        /// When false, ErrorMessage still logs but shows no box and returns true. InfoMessage and
        /// WarnMessage ignore this switch.
        /// </summary>
        public bool AllowShowErrorsToTheUser { get; set; } = true;
        public IAddinManager AddinManager { get; set; }
        public IResourceManager ResourceManager { get; set; }
        public bool InfoMessage(string msg, bool useCancel, string okButtonCaption = null, string cancelButtonCaption = null, string title = null)
        {
            try
            {
                var buttonsToShow = PrepareMessageBox(useCancel, okButtonCaption, cancelButtonCaption);
                // Asterisk and Information share one enum value, so this message is logged at Info
                // level.
                return ShowAndLogMessage(msg, buttonsToShow, MessageBoxIcon.Asterisk, title: title);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.InfoMessage");
                return false;
            }
            finally
            {
                // Runs even when nothing was registered and after exceptions, so captions set for
                // this box do not carry over to later message boxes.
                MessageBoxManager.Unregister();
            }
        }

        public bool WarnMessage(string msg, bool useCancel, string okButtonCaption = null, string cancelButtonCaption = null, string title = null)
        {
            try
            {
                var buttonsToShow = PrepareMessageBox(useCancel, okButtonCaption, cancelButtonCaption);
                return ShowAndLogMessage(msg, buttonsToShow, MessageBoxIcon.Warning, title: title);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.WarnMessage");
                return false;
            }
            finally
            {
                MessageBoxManager.Unregister();
            }
        }

        public bool ErrorMessage(string msg, bool useCancel, string okButtonCaption = null, string cancelButtonCaption = null, string title = null)
        {
            try
            {
                var buttonsToShow = PrepareMessageBox(useCancel, okButtonCaption, cancelButtonCaption);
                // Passes the switch as showMessage. The Warning icon means error messages are
                // logged at Warn level.
                return ShowAndLogMessage(msg, buttonsToShow, MessageBoxIcon.Warning, AllowShowErrorsToTheUser, title);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.ErrorMessage");
                return false;
            }
            finally
            {
                MessageBoxManager.Unregister();
            }
        }

        private bool ShowAndLogMessage(string msg,
                                       MessageBoxButtons buttons,
                                       MessageBoxIcon icon,
                                       bool showMessage = true,
                                       string title = null)
        {
            LogMessageByMessageBoxIcon(msg, icon);

            if (showMessage)
            {
                title = GetTitle(title);

                // The owner may be null, in which case no host window is the parent. Only
                // DialogResult.OK counts as true, so Cancel returns false.
                return MessageBox.Show(ActiveWindowOrNull, msg, title, buttons, icon) == DialogResult.OK;
            }
            else
            {
                return true;
            }
        }

        private void LogMessageByMessageBoxIcon(string msg, MessageBoxIcon icon)
        {
            // Icons other than Warning, Error and Information (Asterisk has the same value as
            // Information) are shown but not logged.
            switch (icon)
            {
                case MessageBoxIcon.Warning:
                    LogHelper.Warn(msg);
                    break;
                case MessageBoxIcon.Error:
                    LogHelper.Error(msg);
                    break;
                case MessageBoxIcon.Information:
                    LogHelper.Info(msg);
                    break;
            }
        }

        /// <summary>
        /// Blank captions are ignored. A Cancel caption is used only when useCancel is true.
        /// Register is called only if a caption was actually set.
        /// </summary>
        private MessageBoxButtons PrepareMessageBox(bool useCancel, string okButtonCaption = null, string cancelButtonCaption = null)
        {
            var buttonsToShow = useCancel ? MessageBoxButtons.OKCancel : MessageBoxButtons.OK;

            bool anyStringReplaced = false;
            if (!string.IsNullOrWhiteSpace(okButtonCaption))
            {
                MessageBoxManager.OK = okButtonCaption;
                anyStringReplaced = true;
            }
            if (useCancel && !string.IsNullOrWhiteSpace(cancelButtonCaption))
            {
                MessageBoxManager.Cancel = cancelButtonCaption;
                anyStringReplaced = true;
            }

            if (anyStringReplaced)
            {
                MessageBoxManager.Register();
            }

            return buttonsToShow;
        }

        private IWin32Window ActiveWindowOrNull
        {
            get
            {
                try
                {
                    // A null context, or a window object that does not implement IWin32Window,
                    // falls through to null.
                    if (this.AddinManager.CurrentContext()?.ActiveWin32Window() is IWin32Window window)
                    {
                        return window;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from the host lookup are logged and the box is shown without an
                    // owner.
                    ExceptionUtils.LogExceptionError(ex, nameof(ActiveWindowOrNull));
                }
                return null;
            }
        }

        private string GetTitle(string title)
        {
            // Only a null title falls back to the resource. An empty string is kept as given.
            return title ?? ResourceManager.GetString("AppTitle");
        }
    }
}
