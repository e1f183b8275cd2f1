using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.AgentChannels.Models;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Tables;
using AddinInterfaces.Models.Widgets;

namespace AddinMenu.MenuHandlers.Agent {
    // agent.create_table_definition
    //
    // Creates a new dynamic (ExTable) table definition and, in the same command, adds it to the workbook:
    // TablesData.AddOrUpdate registers the widget, then the widget is placed via AgentExcelTablePlacement.
    // One command, not create + a later separate add, so a re-asked add cannot produce duplicate definitions.
    //
    // Params:  name <-> name; templateId <-> templateId; fieldIds <-> fieldIds; valueFieldIds <-> valueFieldIds,
    //          aggregator <-> each created Val.Aggregator; dimensionFieldId <-> DimensionField; cellAddress <-> placement
    // Returns: the new table's id and name, and where it was placed
    [MenuHandler(Names = new string[] { "agent.create_table_definition" })]
    public class CreateTableDefinitionCommand : MenuHandlerBase {
        // A longer name is rejected here, before anything is sent to the server.
        private const int MaxNameLength = 128;

        // Aggregator given to every value field - the internal-form name, never the Excel one.
        private const string DefaultAggregator = "SUM";

        public override Bitmap GetBitmap(ICallContext context) {
            return null;
        }

        public override String GetLabel(ICallContext context) {
            return "agent.create_table_definition";
        }

        public override Task Do(ICallContext context) {
            // The request is decoded off the synchronous call so every parameter miscall is thrown BEFORE the first
            // await - the pipeline can then turn it into a typed outcome instead of letting it surface out of the
            // result task.
            ExTableCreateRequest request = BuildRequest(context);
            return DoAsync(context, request);
        }

        internal static ExTableCreateRequest BuildRequest(ICallContext context) {
            // Checked before any other parameter: a caller that both gave an anchored cellAddress AND a missing or
            // oversized name must be sent back for the anchor first.
            if (AgentExcelTablePlacement.IsAnchorRejected(context)) {
                throw new AgentRequiredParamException(
                    "cellAddress",
                    "cellAddress is required when sheetName is given, so the table has an explicit anchor (otherwise it could overwrite existing cells)");
            }

            String name = AgentParams.Required(context, "name");
            // The length is counted in UTF-16 code units, so a name of 128 characters that uses
            // surrogate pairs can still be rejected.
            if (name.Length > MaxNameLength) {
                throw new AgentRequiredParamException("name",
                    $"must be {MaxNameLength} characters or fewer, got {name.Length}");
            }

            int templateId = AgentParams.RequiredInt(context, "templateId");
            if (templateId <= 0) {
                throw new AgentRequiredParamException("templateId",
                    $"expected a positive template id, got '{templateId}'");
            }

            // fieldIds must be given; the value fields may be left out, and then the list is empty
            // rather than null, which the Count checks below rely on.
            List<int> fieldIds = AgentParams.IdList(context, "fieldIds", required: true);
            List<int> valueFieldIds = AgentParams.IdList(context, "valueFieldIds", required: false);
            int dimensionFieldId = ParseOptionalId(context, "dimensionFieldId");

            // The server's validation rules, mirrored so every one surfaces at the input boundary as its own
            // message rather than one opaque save failure.
            if (dimensionFieldId > 0 && valueFieldIds.Count == 0) {
                throw new AgentRequiredParamException("valueFieldIds",
                    "valueFieldIds is required when dimensionFieldId is given (a dimension table aggregates value fields)");
            }

            if (valueFieldIds.Count > 0 && dimensionFieldId <= 0) {
                throw new AgentRequiredParamException("dimensionFieldId",
                    "dimensionFieldId is required when valueFieldIds is given");
            }

            // A field must BE one of this table's fields, or it is rendered nowhere.
            if (dimensionFieldId > 0 && !fieldIds.Contains(dimensionFieldId)) {
                throw new AgentRequiredParamException("dimensionFieldId",
                    $"field {dimensionFieldId} must also appear in fieldIds (it has to be one of the table's fields)");
            }

            // FirstOrDefault returns 0 when every value field is also in fieldIds, so 0 means
            // "none stray"; this relies on ids being positive, which IdList is trusted to ensure.
            int strayValueField = valueFieldIds.FirstOrDefault(id => !fieldIds.Contains(id));
            if (strayValueField != 0) {
                throw new AgentRequiredParamException("valueFieldIds",
                    $"field {strayValueField} must also appear in fieldIds (it has to be one of the table's fields)");
            }

            // The request holds only already-checked input: DimensionField is null when no
            // dimension was given, and ExTableVals is empty exactly when DimensionField is null.
            ExTableCreateRequest request = new ExTableCreateRequest {
                Name = name,
                Template = templateId,
                Fields = fieldIds.Select(id => new ExTableFieldRef { Id = id }).ToList(),
                ExTableVals = valueFieldIds
                    .Select(id => new ExTableValRequest { Field = id, Aggregator = DefaultAggregator })
                    .ToList(),
                DimensionField = dimensionFieldId > 0 ? dimensionFieldId : (int?)null
            };

            return request;
        }

        // Delegates to the shared AgentExcelTablePlacement.Place and records the handler's own response mapping:
        // type excel_table with excelTableId when the table was placed by reference.
        private async Task DoAsync(ICallContext context, ExTableCreateRequest request) {
            // ConfigureAwait(true) keeps the rest of this method on the captured context, which
            // the workbook calls below are assumed to need.
            ExTableCatalogItem created = await Ctrl.API.CreateExTable(context, request).ConfigureAwait(true);
            if (created == null) {
                // The note carries the reason instead of the failure going silent into the conversation.
                Fail(context, 0, "the table definition could not be created on the server");
                return;
            }
            int tableId = created.Id;

            // The id comes from the server's reply, so the workbook add only runs once the
            // definition exists; a failure from here on reports created = true with that id.
            Widget widget = await Ctrl.TablesData.AddOrUpdate(context, tableId, true, false).ConfigureAwait(true);
            if (widget == null) {
                Fail(context, tableId, "the table was created but could not be added to the workbook");
                return;
            }
            // A Widget can come back even when the add was refused - the refusal rides on HasLastError, and the
            // handler must look at it rather than reporting 'added' on a widget it does not have.
            if (widget.HasLastError) {
                Fail(context, tableId, "the table was created but could not be added");
                return;
            }
            // A widget with no table data is reported as a failure so placement never draws an
            // empty table and then reports success.
            if (widget.WidgetDataForTable == null || widget.WidgetDataForTable.IsEmpty) {
                Fail(context, tableId, "the table was created but returned no data, so nothing was drawn");
                return;
            }

            AgentExcelTablePlacement.Outcome outcome = AgentExcelTablePlacement.Place(Ctrl, context, widget);

            // A destination the placement refuses is reported as a failure with its own message.
            if (outcome.Rejected) {
                Fail(context, tableId, outcome.Error);
                return;
            }

            // The widget's own name is preferred, and the name echoed by the server is used when
            // the widget has no config or no name.
            String tableName = widget.Config?.WidgetName ?? created.Name;

            // error is passed through even on success, so a placement that went through with a
            // note still shows that note to the caller.
            context.Agent.Result = new {
                tableId,
                tableName,
                added = true,
                placedByReference = outcome.Created,
                error = outcome.Error,
                sheet = outcome.Sheet,
                address = outcome.Address,
                sources = outcome.Created
                    ? new AgentCommandSource[] {
                        new AgentCommandSource {
                            Type = "excel_table",
                            ExcelTableId = tableId,
                            Sheet = outcome.Sheet,
                            Address = outcome.Address,
                            Label = tableName
                        }
                    }
                    : new object[0]
            };
        }

        private static int ParseOptionalId(ICallContext context, String key) {
            String raw = null;
            if (!AgentParams.TryGet(context, key, ref raw)) {
                return 0;
            }

            // A key that is present but blank, non-numeric, zero or negative is an error rather
            // than "absent"; only a missing key yields 0, which the callers read as "no dimension
            // field".
            if (!int.TryParse(raw.Trim(), out int id) || id <= 0) {
                throw new AgentRequiredParamException(key, $"expected a positive field id, got '{raw}'");
            }

            return id;
        }

        // One path for every "the write did not happen" outcome, so the caller gets a reason instead of a success with a
        // zero id. tableId = 0 means the definition itself could not be created; a positive tableId means it was created
        // but then could not be added to the workbook.
        private static void Fail(ICallContext context, int tableId, String error) {
            // The same anonymous shape is written for every failure, so a caller can test added ==
            // false without first checking whether the other fields are there.
            context.Agent.Result = new {
                tableId = tableId,
                created = tableId > 0,
                added = false,
                error = error,
                sources = new object[0]
            };
        }
    }
}
