/*
 * Extends the base Result type with one settable boolean flag, valid_order.
 */
using ZaldeNia;

namespace ElectronAPI
{
    public class RegistryShellResult : Result
    {
        public bool valid_order { get; set; }
    }
}
