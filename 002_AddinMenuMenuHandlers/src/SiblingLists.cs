using AddinUI;
using DotNetUtils;
using System.Windows.Forms;

namespace AddinMenu.MenuHandlers
{
    public partial class SiblingLists : AddinBaseForm<AddinUI.EmptyClass, AddinUI.EmptyClasses>
    {
    }
}
