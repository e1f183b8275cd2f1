/*
 * A list of RibbonSelector entries that adds no members of its own.
 */
using System.Collections.Generic;

namespace AddinInterfaces.Models
{
    public class RibbonSelectors : List<RibbonSelector>
    {
    }
}
