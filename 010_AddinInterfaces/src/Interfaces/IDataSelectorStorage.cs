/*
 * Declares per-file data selectors. They are loaded for a container with the ids of its existing
 * templates, added and saved to a workbook, and read back by file, optionally narrowed by a
 * nullable template id. Active selector values are read per file and added through a container.
 */
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AddinInterfaces.Interfaces
{
    public interface IDataSelectorStorage
    {
        Task<DataSelectors> LoadDataSelectors(ICallContext context, object container, List<int> existingTemplates);

        void AddAndSave(object wb, DataSelectors dataSelectors);

        ValuesAxis GetActiveSelectorsValuesByFile(string file);

        Val GetActiveSelectorValuesByFile(int id, string file);

        void AddToActiveSelectorsValuesByFile(object container, Val value);

        DataSelectors GetSelectorsByFile(string file);

        DataSelectors GetSelectorsByFileByTemplate(string file, int? templateId);
    }
}
