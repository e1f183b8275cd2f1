using System.Collections;
using AddinUI;
using ExcelExtensions;

namespace AddinMenu.MenuHandlers.Publish
{
    /// <summary>
    /// Base of the publish dialogs that manage a list of objects while following the workbook's
    /// selection (the range or chart to publish, or the new range of an item).
    /// </summary>
    public class ManageObjectBase<T, TList> : AddinBaseForm<T, TList> where TList : IList
    {
        protected SelectionHelper _selectionHelper;
    }
}
