// Stand-in for the Office core types (Microsoft.Office.Core): ribbon callbacks, task panes, file dialogs, document properties, shape enums.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Core
{
    public interface _IMsoDispObj { }

    public interface IRibbonControl
    {
        string Id { get; }
        string Tag { get; }
        object Context { get; }
    }

    public interface IRibbonUI
    {
        void Invalidate();
        void ActivateTab(string ControlID);
    }

    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface CustomTaskPane
    {
        object ContentControl { get; }
    }

    public interface FileDialog
    {
        string Title { get; set; }
        string InitialFileName { get; set; }
        bool AllowMultiSelect { get; set; }
        FileDialogSelectedItems SelectedItems { get; }
        int Show();
    }

    public interface FileDialogSelectedItems : IEnumerable
    {
        int Count { get; }
        string Item(int Index);
    }

    public interface DocumentProperties : IEnumerable
    {
        int Count { get; }
        DocumentProperty this[object Index] { get; }
        DocumentProperty Add(string Name, bool LinkToContent, object Type = null, object Value = null, object LinkSource = null);
    }

    public interface DocumentProperty
    {
        string Name { get; set; }
        object Value { get; set; }
        MsoDocProperties Type { get; }
        void Delete();
    }

    public enum MsoAutoShapeType { msoShapeRectangle = 1 }
    public enum MsoFileDialogType { msoFileDialogSaveAs = 2 }
    public enum MsoTextOrientation { msoTextOrientationHorizontal = 1 }
    public enum MsoShapeType { msoAutoShape = 1, msoTextBox = 17 }
    public enum MsoLineDashStyle { msoLineSolid = 1, msoLineDash = 4 }

    /// <summary>
    /// A file dialog: Show answers OK (-1) with the folder or name it offers (its InitialFileName, else the document's
    /// folder or name the application gives), unless the person at it (Person, set by the host) cancels (0).
    /// </summary>
    public class FileDialogObject : FileDialog, FileDialogSelectedItems
    {
        /// <summary>The person at the dialog: handed the title and the offered path, true for OK. Without one, OK.</summary>
        public static Func<string, string, bool> Person;
        private readonly string _offered;
        private string _chosen;
        public FileDialogObject(string offered = null) { _offered = offered; }
        public string Title { get; set; }
        public string InitialFileName { get; set; }
        public bool AllowMultiSelect { get; set; }
        public FileDialogSelectedItems SelectedItems => this;
        public int Show()
        {
            // A folder's trailing separator only opens the dialog inside it; the chosen folder comes without it.
            var offered = string.IsNullOrEmpty(InitialFileName) ? _offered : InitialFileName.TrimEnd('\\', '/');
            _chosen = Person?.Invoke(Title, offered) == false ? null : offered;
            return _chosen == null ? 0 : -1;
        }
        public int Count => _chosen == null ? 0 : 1;
        public string Item(int Index) => Index == 1 && _chosen != null ? _chosen : throw new ArgumentOutOfRangeException(nameof(Index));
        public IEnumerator GetEnumerator() => (_chosen == null ? Enumerable.Empty<string>() : new[] { _chosen }).GetEnumerator();
    }

    /// <summary>A document's custom properties, kept in memory.</summary>
    public class DocumentPropertiesObject : DocumentProperties
    {
        private readonly List<Property> _list = new List<Property>();
        public int Count => _list.Count;

        public DocumentProperty this[object Index] => Index is string s
            ? _list.FirstOrDefault(p => string.Equals(p.Name, s, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("Invalid procedure call or argument")
            : _list.ElementAtOrDefault(Convert.ToInt32(Index) - 1) ?? throw new ArgumentException("Invalid procedure call or argument");

        public DocumentProperty Add(string Name, bool LinkToContent, object Type = null, object Value = null, object LinkSource = null)
        {
            if (_list.Any(p => string.Equals(p.Name, Name, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Invalid procedure call or argument");
            var property = new Property(this) { Name = Name, Value = Value, Type = Type is MsoDocProperties t ? t : MsoDocProperties.msoPropertyTypeString };
            _list.Add(property);
            return property;
        }

        public IEnumerator GetEnumerator() => _list.ToList().GetEnumerator();

        public class Property : DocumentProperty
        {
            private readonly DocumentPropertiesObject _owner;
            public Property(DocumentPropertiesObject owner) { _owner = owner; }
            public string Name { get; set; }
            public object Value { get; set; }
            public MsoDocProperties Type { get; internal set; }
            public void Delete() => _owner._list.Remove(this);
        }
    }

    /// <summary>The COM add-ins of a host: none is registered here.</summary>
    public class COMAddInsObject : COMAddIns
    {
        public COMAddIn Item(ref object Index) => throw new ArgumentException("Invalid procedure call or argument");
        public IEnumerator GetEnumerator() => Enumerable.Empty<COMAddIn>().GetEnumerator();
        void COMAddIns._VtblGap1_2() { }
    }
}
