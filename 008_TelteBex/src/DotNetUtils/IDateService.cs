/*
 * Reads the current UTC time; DateService answers with DateTime.UtcNow.
 */
using System;

namespace DotNetUtils
{
    public interface IDateService
    {
        DateTime GetUtcNow();
    }
}
