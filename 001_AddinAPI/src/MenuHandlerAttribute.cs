/*
 * Attribute that carries menu names, with ribbon and load flags that default to true.
 */
using System;

namespace AddinAPI
{
    public class MenuHandlerAttribute : Attribute
    {
        public String[] Names { get; set; }
        public bool IsRibbon { get; set; } = true;
        public bool IsForLoad { get; set; } = true;
    }
}
