using AddinUI;
using Talvezo.DotNet.Utils.Extensions;
using Talvezo.DotNet.Utils.Logging;
using System.Windows.Forms;

namespace AddinMenu.MenuHandlers
{
    public partial class SiblingLists : AddinBaseForm<AddinUI.EmptyClass, AddinUI.EmptyClasses>
    {
    }
}
