/*
 * Lets the user manage a workbook's embedded ranges from an external window. Do loads the publish
 * items, deletes the unlinked ones locally, sends the linked ones to
 * Ctrl.ExternalAppAPI.OpenManageEmbeddedRanges and applies each returned command through
 * Ctrl.PublishObjectData. After each of these awaits, the code returns to
 * Ctrl.UI.SynchronizationContext before continuing. The file is submitted only when at least one
 * command came back, and any exception is logged rather than rethrown.
 */
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using System;
using System.Linq;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using AddinInterfaces.Models.Electron.EmbeddedRange;

namespace AddinMenu.MenuHandlers.Publish
{
    public abstract class ManageEmbeddedItemsBase : SubmitEmbeddedItemsBase
    {        
        public override async Task Do(ICallContext context)
        {
            LogHelper.Info($"{GetType().Name}.{nameof(Do)} started");
            try
            {
                // The true argument is passed on to GetPublishItems. The items loaded here are
                // used for the whole run, both to build the model and to resolve the returned
                // commands.
                var publishItems = await Ctrl.PublishObjectData.GetPublishItems(context, true).ConfigureAwait(false);

                await Ctrl.UI.SynchronizationContext;
                {
                    // Unlinked items are only cleaned up locally here, and the result records
                    // whether anything was removed. That flag decides whether metadata must still
                    // be saved if the external window returns no commands.
                    var deletedLocalItems = await DeleteUnlinkedEmbeddedRanges(context, publishItems).ConfigureAwait(false);

                    await Ctrl.UI.SynchronizationContext;
                                        
                    // Only linked items are offered for management. Each item's Name becomes
                    // WidgetNameRange, which is the key that returned commands use to find the
                    // item again.
                    var embeddeditems = publishItems.Where(i => i.IsLinked )
                                                    .Select(i => new EmbeddedItemsModel()
                                                    {
                                                        Range = i.Address,
                                                        WidgetName = i.DisplayName,
                                                        WidgetNameRange = i.Name,
                                                        DashboardName = i.DashboardName,
                                                        Tab = i.WorksheetName,
                                                        DashboardId = i.DashboardId
                                                    })
                                                    .ToList();

                    // A fresh GUID is generated on each call to identify this management session.
                    var embeddeditemsManagementModel = new EmbeddedItemsManagementModel(Guid.NewGuid().ToString(), context.File, embeddeditems);
                    var managementResultModel = await Ctrl.ExternalAppAPI.OpenManageEmbeddedRanges(embeddeditemsManagementModel, context.Cts.Token).ConfigureAwait(false);

                    await Ctrl.UI.SynchronizationContext;

                    // A null result, null Commands or an empty list all take this early exit.
                    // Metadata is updated only if the local cleanup removed something, and the
                    // file is not resubmitted.
                    if (managementResultModel?.Commands == null || !managementResultModel.Commands.Any())
                    {
                        if (deletedLocalItems)
                        {
                            Ctrl.PublishObjectData.UpdateMetadata(context);
                        }
                                                
                        LogHelper.Warn(this.GetType().Name + " - EmbeddedItemsManagementModel - Electron returned back with no results");
                        return;
                    }

                    foreach (var command in managementResultModel.Commands)
                    {
                        // Commands run one at a time in the returned order. A failed command is
                        // only logged, and the loop moves on to the rest.
                        var commandSucceeded = await ActivateCommand(context, publishItems, command).ConfigureAwait(false);
                                            
                        await Ctrl.UI.SynchronizationContext;

                        if (!commandSucceeded)
                        {
                            LogHelper.Warn($"{GetType().Name}.{nameof(Do)} - Command {command.Command} failed!");
                        }

                        Ctrl.UI.DoEvents();
                    }

                    // Submission runs once, after every command has been attempted, whether or not
                    // any of them failed.
                    await SubmitFileForEmbeddedRanges(context, Analytics(context));
                }
            }
            catch (Exception e)
            {
                // Errors from any step above end the run here and are only logged, so callers of
                // Do never see them.
                ExceptionUtils.LogExceptionError(e, GetType().Name ?? "");
            }
        }

        private async Task<bool> ActivateCommand(ICallContext context, PublishItems publishItems, EmbeddedItemCommand command)
        {
            // If no item matches the command's WidgetNameRange, the lookup returns null and the
            // command counts as failed without touching any data.
            var widget = this.GetEmbeddedItemByNameRange(publishItems, command.WidgetNameRange);
            
            if (widget == null)
            {
                return false;
            }
            
            switch (command.Command)
            {
                // User-requested deletes pass true for deleteServerData, while the local cleanup
                // of unlinked items passes false.
                case "delete": return await this.DeleteEmbeddedItem(context, widget, true);
                
                // The result of EditPublishItemRange is returned as is; the new range is passed
                // through without any checks here.
                case "editRange": return this.EditEmbeddedItemRange(context, widget, command.NewRange);

                default:
                    LogHelper.Warn(this.GetType().Name + ".ActivateCommand - " + command.Command + " not supported!");
                    return false;
            }
        }

        private async Task<bool> DeleteEmbeddedItem(ICallContext context, PublishItem item, bool deleteServerData)
        {
            return await Ctrl.PublishObjectData.DeletePublishItem(context, item, deleteServerData, null);
        }

        private bool EditEmbeddedItemRange(ICallContext context, PublishItem publishItem, string newAddress)
        {
            return Ctrl.PublishObjectData.EditPublishItemRange(context,  publishItem, newAddress, null);
        }

        private PublishItem GetEmbeddedItemByNameRange(PublishItems items, string nameRange)
        {
            // Matches by exact name, so the item whose Name equals the returned value is
            // selected; an empty or partial value selects no item.
            return items.FirstOrDefault(i => string.Equals(i.Name, nameRange, StringComparison.Ordinal));
        }

        private async Task<bool> DeleteUnlinkedEmbeddedRanges(ICallContext context, PublishItems items)
        {
            var deletedAny = false;
            foreach (var item in items.Where(item => !item.IsLinked))
            {
                try
                {
                    LogHelper.Info($"{GetType().Name}.{nameof(DeleteUnlinkedEmbeddedRanges)} - Deleting embedded item locally {item?.Name}");
                    // The |= keeps the flag true once any delete succeeds, so results of false,
                    // true, false give true.
                    deletedAny |= await this.DeleteEmbeddedItem(context, item, false);
                }
                catch (Exception ex)
                {
                    // Each item has its own try block, so one failed delete is logged and does not
                    // stop the others.
                    ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.{nameof(DeleteUnlinkedEmbeddedRanges)} - Failed deleting embedded item locally {item?.Name}");
                }
            }

            return deletedAny;
        }
    }
}
