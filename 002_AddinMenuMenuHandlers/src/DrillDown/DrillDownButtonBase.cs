/*
 * Abstract type that adds nothing to DrillDownByPivot beyond a protected parameterless
 * constructor.
 */
using AddinInterfaces.Interfaces;
using AddinAPI;
using AddinMenu.Properties;
using AddinInterfaces.Models;

namespace AddinMenu.MenuHandlers.DrillDown;

public abstract class DrillDownButtonBase : DrillDownByPivot
{
    protected DrillDownButtonBase()
    {
    }
}
