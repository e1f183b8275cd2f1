using System.Collections.Generic;

namespace AddinUI
{
    /// <summary>
    /// Item type for base forms that show no managed list.
    /// </summary>
    public class EmptyClass
    {
    }

    public class EmptyClasses : List<EmptyClass>
    {
    }
}
