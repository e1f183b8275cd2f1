/*
 * Stores one value per name as JSON in a custom XML part and reads it back. Parts are matched by
 * the start of their XML, so "<name>" picks out only the element of that name: for name "a" the
 * prefix "<a>" does not match a part starting "<ab>". Setting deletes every matching part before
 * adding one, so a read finds at most the one part written last by TrySetCustomPart.
 */
using System.Linq;
using ExcelExtensions.Interfaces;
using Newtonsoft.Json;
using CustomXMLPart = Microsoft.Office.Interop.PowerPoint.CustomXMLPart;
using PptPresentation = Microsoft.Office.Interop.PowerPoint.Presentation;

namespace ExcelExtensions.Presentation
{
    /// <summary>
    /// Keeps a named value as the JSON of one custom XML part, &lt;name&gt;&lt;![CDATA[json]]&gt;&lt;/name&gt;; setting it
    /// replaces the part saved before.
    /// </summary>
    public class PresentationCustomPartsHandler : IPresentationCustomPartsHandler
    {
        public T GetCustomPart<T>(PptPresentation presentation, string name)
        {
            var part = TryGetGlobalCustomPart(presentation, $"<{name}>");
            // A missing part gives default(T); otherwise the CDATA text of the root element is
            // what gets deserialized.
            return part == null ? default(T) : JsonConvert.DeserializeObject<T>(part.SelectSingleNode($"/{name}").Text);
        }

        public bool TrySetCustomPart<T>(PptPresentation presentation, string name, T value)
        {
            TryDeleteCustomPart(presentation, $"<{name}>");
            presentation.CustomXMLParts.Add($"<{name}><![CDATA[{JsonConvert.SerializeObject(value)}]]></{name}>");
            return true;
        }

        public CustomXMLPart TryGetGlobalCustomPart(PptPresentation presentation, string startTag)
        {
            return presentation.CustomXMLParts.Cast<CustomXMLPart>().FirstOrDefault(p => p.XML.StartsWith(startTag));
        }

        public void TryDeleteCustomPart(PptPresentation presentation, string startTag)
        {
            foreach (var part in presentation.CustomXMLParts.Cast<CustomXMLPart>().Where(p => p.XML.StartsWith(startTag)).ToList())
            {
                part.Delete();
            }
        }
    }
}
