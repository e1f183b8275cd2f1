/*
 * Supplies the shared icon, tooltip, enabled and visibility logic for refresh menu handlers,
 * leaving the refresh action itself to subclasses. The icon and the tooltip both ask the workspace
 * controller about calculation mode and whether the file needs a refresh. GetRefreshString calls
 * GetRefreshReason, which calls ShouldRefresh, so a subclass that overrides ShouldRefresh changes
 * the icon and the reason text together.
 */
using AddinInterfaces.Interfaces;
using AddinMenu.MenuHandlers;
using System.Collections.Generic;
using System.Drawing;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using AddinInterfaces.Models.Widgets;
using System;
using SyncInterfaces.Models;

namespace AddinExcelMenu.MenuHandlers
{
    public abstract class RefreshBase : MenuHandlerBase
    {
        /// <summary>
        /// If the refresh check throws, the exception is logged and the method drops to the
        /// fallback choice below, so a bitmap is still returned.
        /// </summary>
        public override Bitmap GetBitmap(ICallContext context)
        {
            try
            {
                if (ShouldRefresh(context))
                {
                    if (IsVisibleByRole())
                    {
                        return Properties.Resources.Refresherror_48x48;
                    }
                    return Properties.Resources.Refresh_connect_48x48;
                }
            }
            catch (Exception e)
            {
                e.LogExceptionError("Refresh->GetBitmap");
            }

            if (IsVisibleByRole())
            {
                return Properties.Resources.Refresh_48x48;
            }
            return Properties.Resources.Refresh_connect_48x48;
        }

        public virtual bool ShouldRefresh(ICallContext context)
        {
            // Manual calculation mode counts as needing a refresh without looking at the file at
            // all.
            if (!Ctrl.WP.IsAutoCalculateMode(context))
            {
                return true;
            }
            // In automatic mode a refresh is needed only when the file is flagged, File is
            // non-null and its document version is valid; a null File gives false.
            return Ctrl.WP.DoesFileNeedRefresh(context) && context.File != null && context.File.IsValidDocumentVersion();
        }

        public virtual string GetRefreshReason(ICallContext context)
        {
            if (!ShouldRefresh(context))
            {
                return null;
            }
            return Ctrl.WP.GetFileRefreshReason(context);
        }

        /// <summary>
        /// Maps the reason string to a localized message; a null reason or any unlisted reason
        /// gives null, which then becomes the tooltip text.
        /// </summary>
        protected string GetRefreshString(ICallContext context)
        {
            switch (GetRefreshReason(context))
            {
                case "RefreshTables":
                    return Ctrl.RM.GetString("TemplateRefreshNeed");
                case "MissingValues":
                    return Ctrl.RM.GetString("TemplateMissingValuesRefreshNeed");
                default:
                    return null;
            }
        }

        /// <summary>
        /// Checks run in priority order: no path, CSV file, loading, manual calculation, pending
        /// refresh, then last-refresh time; the first match decides the text.
        /// </summary>
        public override string GetToolTip(ICallContext context)
        {
            try
            {
                if (context.FilePath is null)
                {
                    return "";
                }

                if (ExcelUtils.IsCsvFile(context.FilePath))
                {
                    return Ctrl.RM.GetString("CSVFileNotSupportedTooltip");
                }

                if (Ctrl.WP.IsFileLoading(context))
                {
                    return Ctrl.RM.GetString("RefreshTooltipLoading");
                }

                if (!Ctrl.WP.IsAutoCalculateMode(context))
                {
                    return Ctrl.RM.GetString("ExcelCalculationsManual");
                }

                if (Ctrl.WP.DoesFileNeedRefresh(context))
                {
                    return GetRefreshString(context);
                }

                IEnumerable<KeyValuePair<string, Widget>> widgetCacheKeyToWidget = Ctrl.WP.Widgets.For(context).GetWidgetsByFileName(context.RunningApp.File);

                // The last-refresh time is shown only when the running file has widgets and a
                // nonzero stored timestamp; otherwise, or on any exception, the idle tooltip is
                // returned.
                if (!widgetCacheKeyToWidget.IsNullOrEmpty())
                {
                    long lastRefresh = Ctrl.DataStorage.GetLastRefresh(context.RunningApp.Document);
                    if (lastRefresh != 0)
                    {
                        return string.Format(Ctrl.RM.GetString("LastRefreshedTooltip"), ((long?)lastRefresh).ToDisplayDate());
                    }
                }
            }
            catch (Exception e)
            {
                e.LogExceptionError("GetLastRefresh");
            }
            return Ctrl.RM.GetString("RefreshTooltipIdle");
        }

        public override bool IsEnabled(ICallContext context)
        {
            // All five conditions must hold, so a CSV file stays disabled while its tooltip gives
            // the reason.
            return !IsRunningOrLoading(context) && Ctrl.WP.IsLoggedIn() && IsNonBlankFile(context) && !IsWorkbookProtected(context) && !ExcelUtils.IsCsvFile(context.FilePath);
        }

        public override bool IsVisible(ICallContext context)
        {
            // Hidden in new-functions mode, which is exactly when RefreshFunctionsData and
            // RefreshTable report themselves visible.
            return !Ctrl.WP.IsNewFunctionsMode(context);
        }
    }
}
