/*
 * An attribute base whose Name is compared, ignoring case, by the string-filtered GetProviders.
 */
using System;

namespace Talvezo.DotNet.WinUtils
{
    public class AttributeBase : Attribute
    {
        public string Name { get; set; }
    }
}
