/*
 * Names an error handler class; that name becomes its registry key.
 */
namespace AddinErrorsManager
{
    using System;

    public class ErrorHandlerAtt : Attribute
    {
        public string Name { get; set; }
    }
}
