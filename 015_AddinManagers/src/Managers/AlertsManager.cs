using System;
using System.Windows.Forms;
using AddinInterfaces.Interfaces;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.Utils.Logging;
using Talvezo.DotNet.WinUtils;

namespace AddinManagers.Managers
{
    /// <summary>
    /// Shows modal message boxes through the Win32 message box and writes every message to the log,
    /// even when the box itself is suppressed.
    /// </summary>
    public class AlertsManager : IAlertsManager
    {
        #region Public Properties

        /// <summary>
        /// Manages the addIn
        /// </summary>
        public IAddinManager AddinManager { get; set; }

        /// <summary>
        /// Manages all resources including strings
        /// </summary>
        public IResourceManager ResourceManager { get; set; }

        /// <summary>
        /// If true, the ErrorMessage shows the message,
        /// If false - Don't show the message
        /// </summary>
        public bool AllowShowErrorsToTheUser { get; set; } = true;

        #endregion

        #region Alerts Methods

        /// <summary>
        /// Alert message of type - Info
        /// </summary>
        /// <param name="msg">The message to alert</param>
        /// <param name="okButtonCaption">The Ok button caption. Default (null) is Ok</param>
        /// <param name="useCancel">If this message needs a cancel button</param>
        /// <param name="cancelButtonCaption">The Cancel button caption. Default (null) is cancel</param>
        /// <param name="title">Message Box Header Caption</param>
        /// <returns>true if pressed ok, false if pressed cancel</returns>
        public bool InfoMessage(string msg, bool useCancel, string okButtonCaption = null, string cancelButtonCaption = null,
            string title = null)
        {
            try
            {
                // Must run before the box is shown, because the caption hook only affects boxes
                // opened after it is registered.
                MessageBoxButtons messageBoxButtons = PrepareMessageBox(useCancel, okButtonCaption, cancelButtonCaption);
                return ShowAndLogMessage(msg, messageBoxButtons, MessageBoxIcon.Information, title: title);
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, GetType().Name + ".InfoMessage");
                return false;
            }
            finally
            {
                // Always undo the caption hook, even after an exception, so custom captions never
                // leak into a later, unrelated message box.
                MessageBoxManager.Unregister();
            }
        }


        /// <summary>
        /// Alert message of type - Warn
        /// </summary>
        /// <param name="msg">The message to alert</param>
        /// <param name="okButtonCaption">The Ok button caption. Default (null) is Ok</param>
        /// <param name="useCancel">If this message needs a cancel button</param>
        /// <param name="cancelButtonCaption">The Cancel button caption. Default (null) is cancel</param>
        /// <param name="title">Message Box Header Caption</param>
        /// <returns>true if pressed ok, false if pressed cancel</returns>
        public bool WarnMessage(string msg, bool useCancel, string okButtonCaption = null, string cancelButtonCaption = null,
            string title = null)
        {
            try
            {
                MessageBoxButtons messageBoxButtons = PrepareMessageBox(useCancel, okButtonCaption, cancelButtonCaption);
                return ShowAndLogMessage(msg, messageBoxButtons, MessageBoxIcon.Warning, title: title);
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, GetType().Name + ".WarnMessage");
                return false;
            }
            finally
            {
                MessageBoxManager.Unregister();
            }
        }

        /// <summary>
        /// Alert message of type - error
        /// </summary>
        /// <param name="msg">The message to alert</param>
        /// <param name="okButtonCaption">The Ok button caption. Default (null) is Ok</param>
        /// <param name="useCancel">If this message needs a cancel button</param>
        /// <param name="cancelButtonCaption">The Cancel button caption. Default (null) is cancel</param>
        /// <param name="title">Message Box Header Caption</param>
        /// <returns>true if pressed ok, false if pressed cancel</returns>
        public bool ErrorMessage(string msg, bool useCancel, string okButtonCaption = null, string cancelButtonCaption = null,
            string title = null)
        {
            try
            {
                MessageBoxButtons messageBoxButtons = PrepareMessageBox(useCancel, okButtonCaption, cancelButtonCaption);
                // Suppressing the box still logs the message and returns true, as if the user
                // pressed OK.
                return ShowAndLogMessage(msg, messageBoxButtons, MessageBoxIcon.Warning, AllowShowErrorsToTheUser, title: title);
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, GetType().Name + ".WarnMessage");
                return false;
            }
            finally
            {
                MessageBoxManager.Unregister();
            }
        }

        #endregion

        /// <summary>
        /// Returns true only for an OK press; Cancel or closing the box gives false. When
        /// showMessage is false nothing is shown and the result is true.
        /// </summary>
        private bool ShowAndLogMessage(string msg, MessageBoxButtons buttons, MessageBoxIcon icon, bool showMessage = true, string title = null)
        {
            LogMessageByMessageBoxIcon(msg, icon);

            if (showMessage)
            {
                // A null title falls back to the "AppTitle" resource string; an empty title is
                // kept as given.
                title = GetTitle(title);
                // A null owner lets the message box pick its own owner window.
                return MessageBox.Show(ActiveWindowOrNull, msg, title, buttons, icon) == DialogResult.OK;
            }

            return true;
        }

        /// <summary>
        /// Icons that share a value with a case here take that case's log level; any other icon
        /// leaves the message unlogged.
        /// </summary>
        private void LogMessageByMessageBoxIcon(string msg, MessageBoxIcon icon)
        {
            switch (icon)
            {
                case MessageBoxIcon.Exclamation:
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
        /// Registers the caption hook only when at least one caption is set. Null or blank captions
        /// keep the default text, and a Cancel caption is ignored unless useCancel is true.
        /// </summary>
        private MessageBoxButtons PrepareMessageBox(bool useCancel ,string okButtonCaption = null, string cancelButtonCaption = null)
        {
            MessageBoxButtons messageBoxButtons = useCancel ? MessageBoxButtons.OKCancel : MessageBoxButtons.OK;
            bool usIntercept = false;

            if (!string.IsNullOrWhiteSpace(okButtonCaption))
            {
                // Caption values stay set after Unregister, so a later call that registers the
                // hook with only one caption set may reuse the other caption from an earlier call.
                MessageBoxManager.OK = okButtonCaption;
                usIntercept = true;
            }

            if (useCancel && !string.IsNullOrWhiteSpace(cancelButtonCaption))
            {
                MessageBoxManager.Cancel = cancelButtonCaption;
                usIntercept = true;
            }

            if (usIntercept)
                MessageBoxManager.Register();

            return messageBoxButtons;
        }

        /// <summary>
        /// Any failure while resolving the host window is logged and yields null, so a message can
        /// still be shown without an owner.
        /// </summary>
        private IWin32Window ActiveWindowOrNull
        {
            get
            {
                try
                {
                    return AddinManager.CurrentContext()?.ActiveWin32Window();
                }
                catch (Exception e)
                {
                    ExceptionUtils.LogExceptionError(e, "ActiveWindowOrNull");
                    return null;
                }
            }
        }

        private string GetTitle(string title)
        {
            return title ?? ResourceManager.GetString("AppTitle");
        }
    }
}
