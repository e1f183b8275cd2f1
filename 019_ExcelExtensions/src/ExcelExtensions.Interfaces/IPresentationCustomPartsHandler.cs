using CustomXMLPart = Microsoft.Office.Interop.PowerPoint.CustomXMLPart;
using PptPresentation = Microsoft.Office.Interop.PowerPoint.Presentation;

namespace ExcelExtensions.Interfaces
{
    /// <summary>
    /// Values kept in a presentation's custom XML parts: by name (one part per name), or as a part found by the
    /// start of its XML.
    /// </summary>
    public interface IPresentationCustomPartsHandler
    {
        T GetCustomPart<T>(PptPresentation presentation, string name);

        bool TrySetCustomPart<T>(PptPresentation presentation, string name, T value);

        /// <summary>The part whose XML starts with startTag, or null.</summary>
        CustomXMLPart TryGetGlobalCustomPart(PptPresentation presentation, string startTag);

        void TryDeleteCustomPart(PptPresentation presentation, string startTag);
    }
}
