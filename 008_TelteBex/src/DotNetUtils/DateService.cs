/*
 * Returns the current UTC time behind IDateService, so code can depend on the interface instead of
 * DateTime.
 */
using System;

namespace DotNetUtils
{
    public class DateService : IDateService
    {
        public DateTime GetUtcNow() => DateTime.UtcNow;
    }
}
