/*
 * Describes named workbook inputs. InputObject serialises only its Type and Name, while the live
 * Excel Name object sits in Object for display. InputObjects keeps one entry per name, found
 * through CmpNoCase.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using DotNetUtils;
using Microsoft.Office.Interop.Excel;

namespace AddinInterfaces.Models
{
   
    [DataContract]
    public class InputObject
    {
        [DataMember]
        public InputObjectType Type { get; set; }
        [DataMember]
        public string Name { get; set; }
        [IgnoreDataMember]
        public object Object { get; set; }
        /// <summary>
        /// Formats as "Name (RefersTo)" from the Excel Name held in Object, for example
        /// "DR_INPUT_Rate (=Sheet1!$B$2)", and as "" when Object is null.
        /// </summary>
        [IgnoreDataMember]
        public string DisplayName
        {
            get
            {
                if (Object != null)
                {
                    return $"{(Object as Name).Name} ({(Object as Name).RefersTo})";
                }
                return "";
            }
        }
    }

    public static class InputNames
    {
        public static string InputPrefix = "DR_INPUT_";
    }

    public class InputObjects : List<InputObject>
    {
        public InputObject GetByName(string name)
        {
            return this.FirstOrDefault(a => a.Name.CmpNoCase(name));
        }

        public void AddOrUpdate(InputObject o)
        {
            // Only the first match is removed, and the new object is appended, so an updated input
            // moves to the end of the list.
            var existing = GetByName(o.Name);
            if (existing != null)
            {
                Remove(existing);
            }

            Add(o);
        }
    }
}
