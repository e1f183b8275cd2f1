/*
 * Abstract drill-down base that adds nothing beyond a protected parameterless constructor.
 */
namespace AddinMenu.MenuHandlers.DrillDown
{
    public abstract class DrillDownByPivotBase : DrillDownBase
    {
        protected DrillDownByPivotBase()
        {

        }
    }
}
