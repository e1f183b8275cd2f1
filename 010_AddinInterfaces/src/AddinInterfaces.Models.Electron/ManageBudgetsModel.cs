using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's command that opens the budget builder management.</summary>
    [DataContract]
    public class ManageBudgetsModel : ElectronModel
    {
        public ManageBudgetsModel() { }

        public ManageBudgetsModel(string guid) : base(guid) { }

        /// <summary>The budget preselected (the workbook's first), -1 when it holds none.</summary>
        [DataMember(Name = "budgetId")]
        public int BudgetId { get; set; }

        [DataMember(Name = "usedBudgets")]
        public List<int> UsedBudgets { get; set; }

        [DataMember(Name = "docName")]
        public string DocName { get; set; }

        [DataMember(Name = "enabledExportButtons")]
        public bool EnabledExportButtons { get; set; }

        /// <summary>The file's budget cycle tag value; null when the file is not a budget scenario.</summary>
        [DataMember(Name = "budgetCycle")]
        public string BudgetCycle { get; set; }

        /// <summary>The file's budget year, -1 when unknown.</summary>
        [DataMember(Name = "year")]
        public int Year { get; set; }

        [DataMember(Name = "docData")]
        public DocumentData DocData { get; set; }
    }

    /// <summary>The document a budget is built for: its id (-1 when unknown) and its tags as JSON.</summary>
    [DataContract]
    public class DocumentData
    {
        [DataMember(Name = "documentId")]
        public int DocumentId { get; set; }

        [DataMember(Name = "tags_str")]
        public string TagsStr { get; set; }
    }
}
