// Stand-in for Autodesk Revit's RevitAPI.dll (TextElement, TextNote, TextNoteType, TextNoteOptions, Leader):
// own code written from the add-in's callers. A note keeps its text, position, width, alignment and leaders;
// its height follows from the type's text size and the lines the text wraps to.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Only Left exists here. In Revit, HorizontalTextAlignment also has Center and Right, and
    /// VerticalTextAlignment also has Middle and Bottom. TextNoteLeaderTypes there also offers
    /// left-side and straight leaders.
    /// </summary>
    public enum HorizontalTextAlignment { Left = 0 }
    public enum VerticalTextAlignment { Top = 0 }
    public enum TextNoteLeaderTypes { TNLT_ARC_R = 0 }

    public class TextNoteType : ElementType
    {
        internal TextNoteType() { CategoryValue = BuiltInCategory.OST_TextNotes; }
        internal void AddTextParameters()
        {
            AddBuiltIn(BuiltInParameter.TEXT_SIZE, "Text Size", StorageType.Double, 2.5 / 304.8);
            AddBuiltIn(BuiltInParameter.TEXT_FONT, "Text Font", StorageType.String, "Arial");
            AddBuiltIn(BuiltInParameter.TEXT_WIDTH_SCALE, "Width Factor", StorageType.Double, 1.0);
            AddBuiltIn(BuiltInParameter.TEXT_BACKGROUND, "Background", StorageType.Integer, 1);
            AddBuiltIn(BuiltInParameter.TEXT_BOX_VISIBILITY, "Show Border", StorageType.Integer, 0);
        }
        internal double TextSize => get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? 2.5 / 304.8;
        internal double WidthScale => get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE)?.AsDouble() ?? 1.0;
    }

    public class TextNoteOptions
    {
        public TextNoteOptions(ElementId typeId) { TypeId = typeId; }
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public HorizontalTextAlignment HorizontalAlignment { get; set; }
        public VerticalTextAlignment VerticalAlignment { get; set; }
    }

    public class Leader
    {
        internal Leader(XYZ anchor) { Anchor = anchor; Elbow = anchor; End = anchor; }
        public XYZ Anchor { get; internal set; }
        public XYZ Elbow { get; set; }
        public XYZ End { get; set; }
    }

    public class TextElement : Element
    {
        string _text = "";
        XYZ _coord = XYZ.Zero;
        double _width;
        internal TextElement() { CategoryValue = BuiltInCategory.OST_TextNotes; }

        // Width limits follow the type's text size (paper feet).
        public static double GetMinimumAllowedWidth(Document document, ElementId typeId) => TypeOf(document, typeId).TextSize * 0.5;
        public static double GetMaximumAllowedWidth(Document document, ElementId typeId) => TypeOf(document, typeId).TextSize * 1200.0;
        static TextNoteType TypeOf(Document doc, ElementId typeId) =>
            doc?.GetElement(typeId) as TextNoteType ?? throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not a text note type.");

        public string Text { get => _text; set { var old = _text; _text = value ?? ""; Document?.Touch(this, () => _text = old); } }
        public XYZ Coord { get => _coord; set { var old = _coord; _coord = value; Document?.Touch(this, () => _coord = old); } }
        public double Width { get => _width; set { var old = _width; _width = value; Document?.Touch(this, () => _width = old); } }
        /// <summary>
        /// Alignment is a plain property here, so a transaction rollback does not restore it. Text,
        /// Coord and Width are restored, and in Revit a rollback undoes every change.
        /// </summary>
        public HorizontalTextAlignment HorizontalAlignment { get; set; }
        public VerticalTextAlignment VerticalAlignment { get; set; }
        public TextNoteType Symbol => Document?.GetElement(TypeIdValue) as TextNoteType;

        // Wrapped line count times a 1.6 line pitch; a character is about 0.6 of the text size wide.
        public double Height
        {
            get
            {
                var t = Symbol;
                double size = t?.TextSize ?? 2.5 / 304.8, charW = size * 0.6 * (t?.WidthScale ?? 1.0);
                int perLine = Math.Max(1, (int)(_width / charW));
                int lines = _text.Replace("\r", "").Split('\n').Sum(l => Math.Max(1, (int)Math.Ceiling(l.Length / (double)perLine)));
                return lines * size * 1.6;
            }
        }
    }

    public class TextNote : TextElement
    {
        readonly List<Leader> _leaders = new List<Leader>();
        internal TextNote() { }

        public static TextNote Create(Document document, ElementId viewId, XYZ position, double width, string text, TextNoteOptions options)
        {
            if (document == null || position == null || options == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            var view = document.GetElement(viewId) as View ?? throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            if (view is View3D v3 && !v3.IsLocked) throw new Autodesk.Revit.Exceptions.ArgumentException("Text can only be placed in a locked 3D view.");
            if (view is ViewSchedule || view.IsTemplate) throw new Autodesk.Revit.Exceptions.ArgumentException("The view does not accept text notes.");
            if (!(document.GetElement(options.TypeId) is TextNoteType)) throw new Autodesk.Revit.Exceptions.ArgumentException("options.TypeId is not a text note type.");
            if (string.IsNullOrEmpty(text)) throw new Autodesk.Revit.Exceptions.ArgumentException("The text can't be empty.");
            var note = new TextNote { TypeIdValue = options.TypeId, OwnerViewId = viewId, HorizontalAlignment = options.HorizontalAlignment, VerticalAlignment = options.VerticalAlignment };
            document.Register(note);
            note.Text = text; note.Coord = position;
            note.Width = width > 0 ? width : text.Replace("\r", "").Split('\n').Max(l => l.Length) * note.Symbol.TextSize * 0.6 + 1e-6;
            return note;
        }

        /// <summary>
        /// leaderType is ignored here, so arc and straight, left and right leaders all come out
        /// alike. In Revit the type sets the leader's shape and side.
        /// </summary>
        public Leader AddLeader(TextNoteLeaderTypes leaderType)
        {
            var leader = new Leader(Coord);
            _leaders.Add(leader);
            Document?.Touch(this, () => _leaders.Remove(leader));
            return leader;
        }
    }
}
