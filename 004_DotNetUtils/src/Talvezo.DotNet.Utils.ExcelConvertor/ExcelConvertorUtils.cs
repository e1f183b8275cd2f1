using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DotNetUtils;

namespace Talvezo.DotNet.Utils.ExcelConvertor
{
    /// <summary>
    /// Works on a workbook's package (the xlsx zip): unpacks it into a folder, rewrites parts and
    /// packs it again. The product's Office.js add-in is attached through a web extension part
    /// (xl/webextensions) whose store reference is one of the add-in's AppSource ids.
    /// </summary>
    public static class ExcelConvertorUtils
    {
        public enum FunctionConversionType
        {
            /// <summary>
            /// Formulas saved by the Office.js add-in name its functions with the "_xldudf_" prefix
            /// Excel gives web add-in functions; the COM add-in's functions go without it.
            /// </summary>
            BinaryToNormalFormulas
        }

        private static readonly string[] OfficeJsAddinIds = { "wa200004835", "wa200005003" };
        private const string WebExtensionsFolder = "xl/webextensions";
        private const string UdfPrefix = "_xldudf_";

        public static bool ExtractExcel(string excelPath, string targetDir)
        {
            try
            {
                Directory.CreateDirectory(targetDir);
                ZipFile.ExtractToDirectory(excelPath, targetDir);
                return true;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("ExcelConvertorUtils.ExtractExcel " + excelPath);
                return false;
            }
        }

        public static bool PackExcel(string sourceDir, string excelPath)
        {
            try
            {
                if (File.Exists(excelPath))
                    File.Delete(excelPath);
                ZipFile.CreateFromDirectory(sourceDir, excelPath, CompressionLevel.Optimal, false);
                return true;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("ExcelConvertorUtils.PackExcel " + excelPath);
                return false;
            }
        }

        /// <summary>
        /// True when the workbook holds a web extension part that points at the product's Office.js add-in.
        /// </summary>
        public static bool IsDrOfficeJsAddinAttached(string excelPath)
        {
            try
            {
                using (var zip = ZipFile.OpenRead(excelPath))
                {
                    return zip.Entries.Where(e => e.FullName.StartsWith(WebExtensionsFolder + "/webextension", StringComparison.OrdinalIgnoreCase))
                        .Any(e => { using (var r = new StreamReader(e.Open())) return IsDrOfficeJsExtension(r.ReadToEnd()); });
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("ExcelConvertorUtils.IsDrOfficeJsAddinAttached " + excelPath);
                return false;
            }
        }

        /// <summary>
        /// The product's web extension part of an unpacked workbook: its file and its root element
        /// (whose "id" attribute is the add-in's id); (null, null) when there is none.
        /// </summary>
        public static (string, System.Xml.XmlElement) GetDrOfficeJsAddinXmlElement(string extractedDir)
        {
            try
            {
                var folder = Path.Combine(extractedDir, WebExtensionsFolder);
                if (!Directory.Exists(folder))
                    return (null, null);
                foreach (var file in Directory.GetFiles(folder, "webextension*.xml"))
                {
                    var text = File.ReadAllText(file);
                    if (!IsDrOfficeJsExtension(text))
                        continue;
                    var doc = new System.Xml.XmlDocument();
                    doc.LoadXml(text);
                    return (file, doc.DocumentElement);
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("ExcelConvertorUtils.GetDrOfficeJsAddinXmlElement " + extractedDir);
            }
            return (null, null);
        }

        /// <summary>
        /// Removes the product's web extension parts from an unpacked workbook, with the task panes,
        /// relationships and content types that point at them. True when nothing of it is left.
        /// </summary>
        public static bool DetachConnectionToDrOfficeJsAddin(string extractedDir)
        {
            try
            {
                var folder = Path.Combine(extractedDir, WebExtensionsFolder);
                if (!Directory.Exists(folder))
                    return true;
                var removed = Directory.GetFiles(folder, "webextension*.xml")
                    .Where(f => IsDrOfficeJsExtension(File.ReadAllText(f))).Select(Path.GetFileName).ToList();
                foreach (var name in removed)
                    File.Delete(Path.Combine(folder, name));

                // the task pane list refers to the extensions through its relationships
                var paneRels = Path.Combine(folder, "_rels", "taskpanes.xml.rels");
                var panes = Path.Combine(folder, "taskpanes.xml");
                if (File.Exists(paneRels))
                {
                    var doc = XDocument.Load(paneRels);
                    var gone = doc.Root.Elements().Where(r => removed.Contains(Path.GetFileName((string)r.Attribute("Target") ?? ""))).ToList();
                    var goneIds = gone.Select(r => (string)r.Attribute("Id")).ToList();
                    gone.ForEach(r => r.Remove());
                    doc.Save(paneRels);
                    if (File.Exists(panes))
                    {
                        var paneDoc = XDocument.Load(panes);
                        paneDoc.Root.Elements().Where(p => p.Descendants().Any(d => d.Attributes().Any(a => a.Name.LocalName == "id" && goneIds.Contains(a.Value)))).ToList().ForEach(p => p.Remove());
                        paneDoc.Save(panes);
                        if (!paneDoc.Root.HasElements)
                        {
                            File.Delete(panes);
                            File.Delete(paneRels);
                            RemovePartReferences(extractedDir, "taskpanes.xml");
                        }
                    }
                }
                foreach (var name in removed)
                    RemovePartReferences(extractedDir, name);
                if (!Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Any())
                    Directory.Delete(folder, true);
                return true;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("ExcelConvertorUtils.DetachConnectionToDrOfficeJsAddin " + extractedDir);
                return false;
            }
        }

        /// <summary>
        /// Rewrites the formulas of every sheet of an unpacked workbook; true when all sheets were rewritten.
        /// </summary>
        public static bool ModifyAllFunction(string extractedDir, FunctionConversionType conversionType)
        {
            try
            {
                var sheets = Path.Combine(extractedDir, "xl", "worksheets");
                if (!Directory.Exists(sheets))
                    return true;
                foreach (var sheet in Directory.GetFiles(sheets, "*.xml"))
                {
                    var text = File.ReadAllText(sheet);
                    var converted = Regex.Replace(text, "(<f[^>]*>)([^<]*)(</f>)", m => m.Groups[1].Value + m.Groups[2].Value.Replace(UdfPrefix, "") + m.Groups[3].Value);
                    if (converted != text)
                        File.WriteAllText(sheet, converted);
                }
                return true;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("ExcelConvertorUtils.ModifyAllFunction " + extractedDir);
                return false;
            }
        }

        private static bool IsDrOfficeJsExtension(string xml) => OfficeJsAddinIds.Any(id => xml.IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>
        /// Drops the content type override of a removed part.
        /// </summary>
        private static void RemovePartReferences(string extractedDir, string partName)
        {
            var types = Path.Combine(extractedDir, "[Content_Types].xml");
            if (File.Exists(types))
            {
                var doc = XDocument.Load(types);
                doc.Root.Elements().Where(e => ((string)e.Attribute("PartName") ?? "").EndsWith("/" + partName, StringComparison.OrdinalIgnoreCase)).ToList().ForEach(e => e.Remove());
                doc.Save(types);
            }
            var rels = Path.Combine(extractedDir, "_rels", ".rels");
            if (File.Exists(rels))
            {
                var doc = XDocument.Load(rels);
                doc.Root.Elements().Where(e => ((string)e.Attribute("Target") ?? "").EndsWith("/" + partName, StringComparison.OrdinalIgnoreCase)).ToList().ForEach(e => e.Remove());
                doc.Save(rels);
            }
        }
    }
}
