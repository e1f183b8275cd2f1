/*
 * Describes a filter read-only: global flag, ids, keys for the filter function and the ribbon,
 * name and controlled named range. Only the display name resolver can be set.
 */
using AddinInterfaces.Models;

namespace AddinInterfaces.Interfaces
{
    public interface IFilter
    {
        bool IsGlobal { get; }
        int Id { get;  }
        int TableId { get; }

        string KeyForFilterFunction { get; }

        string Name { get; }

        IDisplayNameResolver DisplayNameResolver { get; set; }

        string ControlledNamedRange { get; }

        string KeyForRibbon { get;  }
    }
}
