/*
 * Attribute base class whose only addition is a settable Name string.
 */
using System;

namespace DotNetUtils
{
	public class AttributeBase : Attribute
	{
	    public String Name { get; set; }
	}

}
