/*
 * Maps string keys to DataErrors collections and adds no behavior of its own.
 */
using System.Collections.Generic;

namespace AddinInterfaces.Models.Errors
{
    public class FileDataErrors : Dictionary<string,DataErrors>
    {
        public FileDataErrors() {}
    }
}
