// Stand-in for PowerPoint (Microsoft.Office.Interop.PowerPoint): the interop interfaces the add-in calls and an in-memory
// application with presentations, slides, shapes, texts and tags. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpSaveAsFileType { ppSaveAsDefault = 11 }
    public enum PpSelectionType { ppSelectionNone = 0, ppSelectionShapes = 2 }

    public delegate void EApplication_WindowActivateEventHandler(Presentation Pres, DocumentWindow Wn);
    public delegate void EApplication_WindowDeactivateEventHandler(Presentation Pres, DocumentWindow Wn);
    public delegate void EApplication_PresentationSaveEventHandler(Presentation Pres);
    public delegate void EApplication_PresentationBeforeCloseEventHandler(Presentation Pres, ref bool Cancel);
    public delegate void EApplication_PresentationOpenEventHandler(Presentation Pres);

    public interface EApplication_Event
    {
        event EApplication_WindowActivateEventHandler WindowActivate;
        event EApplication_WindowDeactivateEventHandler WindowDeactivate;
        event EApplication_PresentationSaveEventHandler PresentationSave;
        event EApplication_PresentationBeforeCloseEventHandler PresentationBeforeClose;
        event EApplication_PresentationOpenEventHandler PresentationOpen;
    }

    public interface _Application
    {
        Presentation ActivePresentation { get; }
        DocumentWindow ActiveWindow { get; }
        Presentations Presentations { get; }
        int HWND { get; }
        string Version { get; }
        Indexed<FileDialog> FileDialog { get; }
    }

    public interface Application : _Application, EApplication_Event { }

    public interface DocumentWindow
    {
        Selection Selection { get; }
        View View { get; }
    }

    public interface View
    {
        dynamic Slide { get; set; }
    }

    public interface Selection
    {
        PpSelectionType Type { get; }
        ShapeRange ShapeRange { get; }
    }

    public interface ShapeRange : IEnumerable
    {
        int Count { get; }
        Shape this[object Index] { get; }
    }

    public interface Presentations : IEnumerable
    {
        int Count { get; }
        Presentation Add(MsoTriState WithWindow = MsoTriState.msoTrue);
        Presentation Open(string FileName, MsoTriState ReadOnly = MsoTriState.msoFalse, MsoTriState Untitled = MsoTriState.msoFalse, MsoTriState WithWindow = MsoTriState.msoTrue);
    }

    public interface Presentation
    {
        string Name { get; }
        string FullName { get; }
        string Path { get; }
        Slides Slides { get; }
        Tags Tags { get; }
        MsoTriState Saved { get; set; }
        dynamic CustomDocumentProperties { get; }
        CustomXMLParts CustomXMLParts { get; }
        void Save();
        void SaveAs(string FileName, PpSaveAsFileType FileFormat = PpSaveAsFileType.ppSaveAsDefault, MsoTriState EmbedTrueTypeFonts = MsoTriState.msoTriStateMixed);
        void Close();
    }

    public interface CustomXMLParts : IEnumerable
    {
        int Count { get; }
        CustomXMLPart Add(string XML = "", object SchemaCollection = null);
    }

    public interface CustomXMLPart
    {
        string XML { get; }
        CustomXMLNode SelectSingleNode(string XPath);
        void Delete();
    }

    public interface CustomXMLNode
    {
        string Text { get; }
    }

    public interface Slides : IEnumerable
    {
        int Count { get; }
        Slide this[object Index] { get; }
        Slide Add(int Index, int Layout);
    }

    public interface Slide
    {
        string Name { get; set; }
        int SlideID { get; }
        int SlideIndex { get; }
        Shapes Shapes { get; }
        Tags Tags { get; }
        Master Master { get; }
        void Select();
    }

    public interface Master
    {
        float Width { get; }
        float Height { get; }
    }

    public interface Shapes : IEnumerable
    {
        int Count { get; }
        Shape this[object Index] { get; }
        Shape AddTextbox(MsoTextOrientation Orientation, float Left, float Top, float Width, float Height);
    }

    public interface Shape
    {
        string Name { get; set; }
        int Id { get; }
        float Left { get; set; }
        float Top { get; set; }
        float Width { get; set; }
        float Height { get; set; }
        MsoShapeType Type { get; }
        string Title { get; set; }
        MsoTriState LockAspectRatio { get; set; }
        Tags Tags { get; }
        TextFrame TextFrame { get; }
        MsoTriState HasTextFrame { get; }
        FillFormat Fill { get; }
        LineFormat Line { get; }
        MsoTriState HasChart { get; }
        Chart Chart { get; }
        dynamic Parent { get; }
        void Delete();
        void Select(MsoTriState Replace = MsoTriState.msoTrue);
    }

    public interface Chart
    {
        dynamic ChartData { get; }
    }

    public interface FillFormat
    {
        MsoTriState Visible { get; set; }
        MsoTriState TextureTile { get; set; }
        void UserPicture(string PictureFile);
    }

    public interface LineFormat
    {
        MsoTriState Visible { get; set; }
        MsoLineDashStyle DashStyle { get; set; }
        float Weight { get; set; }
        ColorFormat ForeColor { get; }
    }

    public interface TextFrame
    {
        MsoTriState HasText { get; }
        TextRange TextRange { get; }
    }

    public interface TextRange
    {
        string Text { get; set; }
        Font Font { get; }
    }

    public interface Font
    {
        ColorFormat Color { get; }
        float Size { get; set; }
        string Name { get; set; }
        string NameAscii { get; set; }
        MsoTriState Bold { get; set; }
        MsoTriState Italic { get; set; }
        MsoTriState Underline { get; set; }
        MsoTriState Shadow { get; set; }
        MsoTriState Emboss { get; set; }
        MsoTriState Subscript { get; set; }
        MsoTriState Superscript { get; set; }
        MsoTriState AutoRotateNumbers { get; set; }
        float BaselineOffset { get; set; }
    }

    public interface ColorFormat
    {
        int RGB { get; set; }
        float Brightness { get; set; }
        float TintAndShade { get; set; }
        MsoThemeColorIndex ObjectThemeColor { get; set; }
        PpColorSchemeIndex SchemeColor { get; set; }
    }

    public enum MsoThemeColorIndex { }
    public enum PpColorSchemeIndex { ppNotSchemeColor = 0 }

    /// <summary>Tags: names are kept in capitals and found whatever their case; a missing tag reads "".</summary>
    public interface Tags
    {
        int Count { get; }
        string this[string Name] { get; }
        void Add(string Name, string Value);
        void Delete(string Name);
        string Name(int Index);
        string Value(int Index);
    }

    /// <summary>Parameterized property (Application.FileDialog[type]).</summary>
    public sealed class Indexed<T>
    {
        private readonly Func<object, T> _get;
        public Indexed(Func<object, T> get) { _get = get; }
        public T this[object Index] => _get(Index);
    }

    public class ApplicationClass : Application, DocumentWindow, View, Presentations
    {
        internal readonly List<PresentationClass> List = new List<PresentationClass>();
        internal PresentationClass Active;
        private SlideClass _slide;
        internal readonly List<ShapeClass> Selected = new List<ShapeClass>();

        public event EApplication_WindowActivateEventHandler WindowActivate;
        public event EApplication_WindowDeactivateEventHandler WindowDeactivate;
        public event EApplication_PresentationSaveEventHandler PresentationSave;
        public event EApplication_PresentationBeforeCloseEventHandler PresentationBeforeClose;
        public event EApplication_PresentationOpenEventHandler PresentationOpen;

        internal void OnSave(PresentationClass p) => PresentationSave?.Invoke(p);

        internal bool OnBeforeClose(PresentationClass p)
        {
            bool cancel = false;
            PresentationBeforeClose?.Invoke(p, ref cancel);
            return cancel;
        }

        /// <summary>Makes the presentation the one in the active window, telling the window events.</summary>
        internal void Activate(PresentationClass p)
        {
            if (Active == p) return;
            if (Active != null) WindowDeactivate?.Invoke(Active, this);
            Active = p;
            if (p != null) WindowActivate?.Invoke(p, this);
        }

        public Presentation ActivePresentation => Active ?? throw new System.Runtime.InteropServices.COMException("No presentation is open.");
        /// <summary>
        /// Every presentation shares one window, the application object itself, whereas PowerPoint
        /// gives each presentation its own document window.
        /// </summary>
        public DocumentWindow ActiveWindow => Active == null ? null : this;
        public Presentations Presentations => this;
        /// <summary>The handle of PowerPoint's main window: the host sets it to the window it makes (0 without one).</summary>
        public int HWND { get; set; }
        /// <summary>
        /// The version is fixed, unlike PowerPoint, which reports the version that is installed.
        /// </summary>
        public string Version => "16.0";
        /// <summary>A file dialog offering the active presentation's full name, unless its InitialFileName names another.</summary>
        public Indexed<FileDialog> FileDialog => new Indexed<FileDialog>(type => new FileDialogObject(Active?.FullName));

        public Selection Selection => new SelectionObject(Selected);
        public View View => this;
        public dynamic Slide
        {
            get => _slide != null && _slide.Presentation == Active ? _slide : Active?.SlideList.FirstOrDefault();
            set { _slide = (SlideClass)value; Selected.Clear(); }
        }

        /// <summary>The number of presentations (Presentations.Count).</summary>
        public int Count => List.Count;

        /// <summary>
        /// WithWindow is ignored, so the new presentation always becomes the active one; in
        /// PowerPoint, a presentation added without a window does not become active.
        /// </summary>
        public Presentation Add(MsoTriState WithWindow = MsoTriState.msoTrue)
        {
            var p = new PresentationClass(this, "Presentation" + (List.Count + 1));
            List.Add(p);
            Activate(p);
            return p;
        }

        /// <summary>Opens a file saved by this stand-in (see PresentationClass.Save).</summary>
        public Presentation Open(string FileName, MsoTriState ReadOnly = MsoTriState.msoFalse, MsoTriState Untitled = MsoTriState.msoFalse, MsoTriState WithWindow = MsoTriState.msoTrue)
        {
            // Only the JSON written by Save can be read here, not a real .pptx file, and ReadOnly,
            // Untitled and WithWindow are ignored.
            var p = PresentationClass.Load(this, System.IO.Path.GetFullPath(FileName));
            List.Add(p);
            Activate(p);
            PresentationOpen?.Invoke(p);
            return p;
        }

        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();
    }

    public class SelectionObject : Selection, ShapeRange
    {
        private readonly List<ShapeClass> _shapes;
        public SelectionObject(List<ShapeClass> shapes) { _shapes = shapes.ToList(); }
        public PpSelectionType Type => _shapes.Count > 0 ? PpSelectionType.ppSelectionShapes : PpSelectionType.ppSelectionNone;
        public ShapeRange ShapeRange => _shapes.Count > 0 ? this : throw new System.Runtime.InteropServices.COMException("Nothing appropriate is currently selected.");
        public int Count => _shapes.Count;
        public Shape this[object Index] => _shapes[Convert.ToInt32(Index) - 1];
        public IEnumerator GetEnumerator() => _shapes.GetEnumerator();
    }

    public class PresentationClass : Presentation, Slides
    {
        internal readonly ApplicationClass App;
        internal readonly List<SlideClass> SlideList = new List<SlideClass>();
        private string _fullName;
        internal int NextId = 256;

        public PresentationClass(ApplicationClass app, string name) { App = app; Name = name; }

        public string Name { get; private set; }
        public string FullName => _fullName ?? Name;
        public string Path => _fullName == null ? "" : System.IO.Path.GetDirectoryName(_fullName);
        public Slides Slides => this;
        public Tags Tags { get; } = new TagsObject();
        /// <summary>
        /// Saved is never set to msoFalse when slides, shapes or tags change, unlike PowerPoint,
        /// which marks a presentation unsaved after an edit.
        /// </summary>
        public MsoTriState Saved { get; set; } = MsoTriState.msoTrue;
        public dynamic CustomDocumentProperties { get; } = new DocumentPropertiesObject();
        public CustomXMLParts CustomXMLParts { get; } = new XmlParts();
        public float SlideWidth { get; set; } = 960;
        public float SlideHeight { get; set; } = 540;

        /// <summary>Writes the slides and their text boxes (place, text, tags), the custom XML parts and document properties, the stand-in's own file (JSON).</summary>
        public void Save()
        {
            if (_fullName == null) return;
            // The file keeps no presentation or slide tags, and no fill, line or font settings, so
            // these are lost when the file is opened again; PowerPoint keeps all of them.
            var saved = new { Slides = SlideList.Select(s => new { s.Name, Shapes = s.ShapeList.Select(sh => new { sh.Name, sh.Left, sh.Top, sh.Width, sh.Height, sh.Text, Tags = ((TagsObject)sh.Tags).Pairs }) }),
                Parts = CustomXMLParts.Cast<CustomXMLPart>().Select(x => x.XML), Properties = ((DocumentPropertiesObject)CustomDocumentProperties).Cast<DocumentProperty>() };
            System.IO.File.WriteAllText(_fullName, Newtonsoft.Json.JsonConvert.SerializeObject(saved));
            Saved = MsoTriState.msoTrue;
            App.OnSave(this);
        }

        internal static PresentationClass Load(ApplicationClass app, string path)
        {
            var p = new PresentationClass(app, System.IO.Path.GetFileName(path)) { _fullName = path };
            var saved = Newtonsoft.Json.Linq.JObject.Parse(System.IO.File.ReadAllText(path));
            foreach (var x in saved["Parts"]) p.CustomXMLParts.Add((string)x);
            foreach (var d in saved["Properties"]) ((DocumentPropertiesObject)p.CustomDocumentProperties).Add((string)d["Name"], false, (MsoDocProperties)(int)d["Type"], ((Newtonsoft.Json.Linq.JValue)d["Value"]).Value);
            foreach (var s in saved["Slides"])
            {
                var slide = (SlideClass)p.Add(p.SlideList.Count + 1, 12);
                slide.Name = (string)s["Name"];
                foreach (var sh in s["Shapes"])
                {
                    var shape = (ShapeClass)slide.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, (float)sh["Left"], (float)sh["Top"], (float)sh["Width"], (float)sh["Height"]);
                    shape.Name = (string)sh["Name"];
                    shape.Text = (string)sh["Text"];
                    foreach (var t in sh["Tags"]) shape.Tags.Add((string)t["Key"], (string)t["Value"]);
                }
            }
            return p;
        }

        /// <summary>
        /// FileFormat and EmbedTrueTypeFonts are ignored, so the file is always the stub's JSON;
        /// PowerPoint writes the format that is asked for.
        /// </summary>
        public void SaveAs(string FileName, PpSaveAsFileType FileFormat = PpSaveAsFileType.ppSaveAsDefault, MsoTriState EmbedTrueTypeFonts = MsoTriState.msoTriStateMixed)
        {
            _fullName = System.IO.Path.GetFullPath(FileName);
            Name = System.IO.Path.GetFileName(_fullName);
            Save();
        }

        public void Close()
        {
            if (App.OnBeforeClose(this)) return;
            App.List.Remove(this);
            if (App.Active == this) App.Activate(App.List.LastOrDefault());
        }

        /// <summary>The number of slides (Slides.Count).</summary>
        public int Count => SlideList.Count;
        /// <summary>
        /// A slide can only be found by its number here; PowerPoint also takes a slide name, but a
        /// name passed to this stub fails in Convert.ToInt32.
        /// </summary>
        public Slide this[object Index] => SlideList.ElementAtOrDefault(Convert.ToInt32(Index) - 1) ?? throw new System.Runtime.InteropServices.COMException("Slides (unknown member) : Integer out of range.");

        /// <summary>
        /// The layout is ignored, so the new slide gets no placeholders; in PowerPoint, the layout
        /// decides which placeholder shapes the slide starts with.
        /// </summary>
        public Slide Add(int Index, int Layout)
        {
            var slide = new SlideClass(this, NextId++);
            SlideList.Insert(Math.Max(0, Math.Min(Index - 1, SlideList.Count)), slide);
            return slide;
        }

        public IEnumerator GetEnumerator() => SlideList.ToList().GetEnumerator();

        public class XmlParts : CustomXMLParts
        {
            private readonly List<XmlPart> _parts = new List<XmlPart>();
            public int Count => _parts.Count;

            /// <summary>
            /// The XML is stored without being checked and SchemaCollection is ignored; PowerPoint
            /// rejects XML that is not well formed.
            /// </summary>
            public CustomXMLPart Add(string XML = "", object SchemaCollection = null)
            {
                var part = new XmlPart(_parts, XML);
                _parts.Add(part);
                return part;
            }

            public IEnumerator GetEnumerator() => _parts.ToList().GetEnumerator();
        }

        public class XmlPart : CustomXMLPart
        {
            private readonly List<XmlPart> _owner;
            public XmlPart(List<XmlPart> owner, string xml) { _owner = owner; XML = xml; }
            public string XML { get; }
            public void Delete() => _owner.Remove(this);

            /// <summary>The first node the XPath finds in the part's XML, or null.</summary>
            public CustomXMLNode SelectSingleNode(string XPath)
            {
                var doc = new System.Xml.XmlDocument();
                doc.LoadXml(XML);
                var node = doc.SelectSingleNode(XPath);
                return node == null ? null : new XmlNode(node.InnerText);
            }
        }

        private class XmlNode : CustomXMLNode
        {
            public XmlNode(string text) { Text = text; }
            public string Text { get; }
        }
    }

    public class SlideClass : Slide, Master, Shapes
    {
        internal readonly PresentationClass Presentation;
        internal readonly List<ShapeClass> ShapeList = new List<ShapeClass>();

        public SlideClass(PresentationClass presentation, int id) { Presentation = presentation; SlideID = id; Name = "Slide" + id; }

        public string Name { get; set; }
        public int SlideID { get; }
        public int SlideIndex => Presentation.SlideList.IndexOf(this) + 1;
        public Shapes Shapes => this;
        public Tags Tags { get; } = new TagsObject();
        public Master Master => this;
        public float Width => Presentation.SlideWidth;
        public float Height => Presentation.SlideHeight;
        public void Select() => Presentation.App.Slide = this;

        public int Count => ShapeList.Count;

        public Shape this[object Index] => Index is string s
            ? ShapeList.FirstOrDefault(x => x.Name == s) ?? throw new System.Runtime.InteropServices.COMException($"Item {s} not found in the Shapes collection.")
            : ShapeList.ElementAtOrDefault(Convert.ToInt32(Index) - 1) ?? throw new System.Runtime.InteropServices.COMException("Shapes (unknown member) : Integer out of range.");

        public Shape AddTextbox(MsoTextOrientation Orientation, float Left, float Top, float Width, float Height)
        {
            int id = ShapeList.Count == 0 ? 2 : ShapeList.Max(x => x.Id) + 1;
            var shape = new ShapeClass(this, id, "TextBox " + (id - 1), MsoShapeType.msoTextBox) { Left = Left, Top = Top, Width = Width, Height = Height };
            ShapeList.Add(shape);
            return shape;
        }

        public IEnumerator GetEnumerator() => ShapeList.ToList().GetEnumerator();
    }

    public class ShapeClass : Shape, TextFrame, TextRange
    {
        private readonly SlideClass _slide;
        public ShapeClass(SlideClass slide, int id, string name, MsoShapeType type) { _slide = slide; Id = id; Name = name; Type = type; }

        public string Name { get; set; }
        public int Id { get; }
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public MsoShapeType Type { get; }
        public string Title { get; set; } = "";
        public MsoTriState LockAspectRatio { get; set; } = MsoTriState.msoFalse;
        public Tags Tags { get; } = new TagsObject();
        public TextFrame TextFrame => this;
        public MsoTriState HasTextFrame => MsoTriState.msoTrue;
        public FillFormat Fill { get; } = new FillObject();
        public LineFormat Line { get; } = new LineObject();
        /// <summary>No chart is made by this stand-in: reading it fails as on a shape without one.</summary>
        public MsoTriState HasChart => MsoTriState.msoFalse;
        public Chart Chart => throw new System.Runtime.InteropServices.COMException("This member can only be accessed for a chart object.");
        public dynamic Parent => _slide;
        public void Delete() { _slide.ShapeList.Remove(this); _slide.Presentation.App.Selected.Remove(this); }

        public void Select(MsoTriState Replace = MsoTriState.msoTrue)
        {
            var app = _slide.Presentation.App;
            if (Replace != MsoTriState.msoFalse) app.Selected.Clear();
            app.Slide = _slide;
            app.Selected.Add(this);
        }

        public MsoTriState HasText => string.IsNullOrEmpty(Text) ? MsoTriState.msoFalse : MsoTriState.msoTrue;
        public TextRange TextRange => this;
        public string Text { get; set; } = "";
        public Font Font { get; } = new FontObject();

    }

    public class FillObject : FillFormat
    {
        public MsoTriState Visible { get; set; } = MsoTriState.msoTrue;
        public MsoTriState TextureTile { get; set; } = MsoTriState.msoFalse;
        /// <summary>The picture file the shape is filled with.</summary>
        public string Picture { get; private set; }
        /// <summary>
        /// Only the path is recorded and the file is never read, so a missing or bad picture gives
        /// no error, unlike PowerPoint, which loads the image.
        /// </summary>
        public void UserPicture(string PictureFile) => Picture = PictureFile;
    }

    public class LineObject : LineFormat
    {
        public MsoTriState Visible { get; set; } = MsoTriState.msoTrue;
        public MsoLineDashStyle DashStyle { get; set; } = MsoLineDashStyle.msoLineSolid;
        public float Weight { get; set; } = 0.75f;
        public ColorFormat ForeColor { get; } = new FontObject();
    }

    public class FontObject : Font, ColorFormat
    {
        public ColorFormat Color => this;
        public float Size { get; set; } = 18;
        public string Name { get; set; } = "Calibri";
        public string NameAscii { get; set; } = "Calibri";
        public MsoTriState Bold { get; set; } = MsoTriState.msoFalse;
        public MsoTriState Italic { get; set; } = MsoTriState.msoFalse;
        public MsoTriState Underline { get; set; } = MsoTriState.msoFalse;
        public MsoTriState Shadow { get; set; } = MsoTriState.msoFalse;
        public MsoTriState Emboss { get; set; } = MsoTriState.msoFalse;
        public MsoTriState Subscript { get; set; } = MsoTriState.msoFalse;
        public MsoTriState Superscript { get; set; } = MsoTriState.msoFalse;
        public MsoTriState AutoRotateNumbers { get; set; } = MsoTriState.msoFalse;
        public float BaselineOffset { get; set; }
        public int RGB { get; set; }
        public float Brightness { get; set; }
        public float TintAndShade { get; set; }
        public MsoThemeColorIndex ObjectThemeColor { get; set; }
        public PpColorSchemeIndex SchemeColor { get; set; } = PpColorSchemeIndex.ppNotSchemeColor;
    }

    public class TagsObject : Tags
    {
        internal readonly List<KeyValuePair<string, string>> Pairs = new List<KeyValuePair<string, string>>();
        private int Find(string name) => Pairs.FindIndex(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase));
        public int Count => Pairs.Count;
        public string this[string Name] => Find(Name) is int i && i >= 0 ? Pairs[i].Value : "";

        public void Add(string Name, string Value)
        {
            if (string.IsNullOrEmpty(Name)) throw new System.Runtime.InteropServices.COMException("Tags.Add : Invalid request. The tag name is empty.");
            var pair = new KeyValuePair<string, string>(Name.ToUpperInvariant(), Value ?? "");
            int i = Find(Name);
            if (i >= 0) Pairs[i] = pair; else Pairs.Add(pair);
        }

        public void Delete(string Name) { int i = Find(Name); if (i >= 0) Pairs.RemoveAt(i); }
        public string Name(int Index) => Pairs[Index - 1].Key;
        public string Value(int Index) => Pairs[Index - 1].Value;
    }
}
