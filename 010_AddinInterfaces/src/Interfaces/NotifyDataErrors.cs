/*
 * File-keyed callbacks: one passes DataErrors, and one clears a file's errors.
 */
using AddinInterfaces.Models.Errors;

namespace AddinInterfaces.Interfaces
{
    public delegate void NotifyAddRemoveDataErrors(string file, DataErrors errors);
    public delegate void NotifyClearAllErrors(string file);
}
