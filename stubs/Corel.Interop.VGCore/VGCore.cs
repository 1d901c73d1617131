/*
 * Stand-in for CorelDRAW's interop assembly Corel.Interop.VGCore. CorelDRAW is a Windows host
 * program and no registry serves its interop assembly, so this plain replacement keeps a document
 * in memory with only the members that TorroLix calls, plus CreateDocument to set one up. Sizes and
 * positions are millimetres, y grows upwards from the page's bottom edge, and Unit is kept as set
 * without converting anything. Nothing is drawn on a screen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Corel.Interop.VGCore
{
    public enum cdrUnit
    {
        cdrInch = 1,
        cdrMillimeter = 3
    }

    public class Application
    {
        public Application() { ActiveWindow = new Window(); }

        public Document ActiveDocument { get; private set; }
        public Window ActiveWindow { get; private set; }
        public bool Optimization { get; set; }
        public bool EventsEnabled { get; set; } = true;

        /// <summary>A new document with one A4 page (210 x 297 mm), made the active one.</summary>
        public Document CreateDocument()
        {
            ActiveDocument = new Document(this);
            return ActiveDocument;
        }

        public Color CreateRGBColor(int Red, int Green, int Blue) { return new Color(Red, Green, Blue); }

        /// <summary>Nothing is on a screen, so there is nothing to redraw.</summary>
        public void Refresh() { }

        /// <summary>The stand-in host keeps no UI preferences, so every value is unset.</summary>
        public object GetApplicationPreferenceValue(string SectionName, string PrefName) { return null; }

        internal List<Shape> Clipboard { get; set; } = new List<Shape>();
    }

    /// <summary>The document window; LayoutRunner reaches it through dynamic.</summary>
    public class Window
    {
        public Window() { ActiveView = new View(); }
        public View ActiveView { get; private set; }
        public void Refresh() { }
    }

    public class View
    {
        public void SetFitToPage() { }
    }

    public class Document
    {
        private readonly List<Page> pages = new List<Page>();
        private readonly List<Shape> selection = new List<Shape>();
        private readonly Stack<string> openGroups = new Stack<string>();

        internal Document(Application app)
        {
            App = app;
            Pages = new Pages(pages);
            ActivePage = AddPagesEx(1, 210, 297);
        }

        internal Application App { get; private set; }
        public cdrUnit Unit { get; set; } = cdrUnit.cdrMillimeter;
        public Page ActivePage { get; internal set; }
        public Pages Pages { get; private set; }
        public bool PreserveSelection { get; set; }

        /// <summary>
        /// Names of the closed outermost command groups, oldest first: each is one undo step.
        /// </summary>
        public List<string> UndoGroups { get; } = new List<string>();

        /// <summary>Adds pages at the end and returns the first one added.</summary>
        public Page AddPagesEx(int NumberOfPages, double Width, double Height)
        {
            Page first = null;
            for (int i = 0; i < NumberOfPages; i++)
            {
                var p = new Page(this) { SizeWidth = Width, SizeHeight = Height };
                pages.Add(p);
                if (first == null) first = p;
            }
            return first;
        }

        public ShapeRange SelectionRange { get { return new ShapeRange(selection); } }

        public void ClearSelection() { selection.Clear(); }

        internal void Select(Shape s) { if (!selection.Contains(s)) selection.Add(s); }

        internal bool Deselect(Shape s) { return selection.Remove(s); }

        public void BeginCommandGroup(string CommandName = null) { openGroups.Push(CommandName ?? ""); }

        public void EndCommandGroup()
        {
            if (openGroups.Count == 0) return;
            string name = openGroups.Pop();
            if (openGroups.Count == 0) UndoGroups.Add(name);
        }
    }

    public class Pages : IEnumerable<Page>
    {
        private readonly List<Page> items;
        internal Pages(List<Page> items) { this.items = items; }

        /// <summary>1-based, as in CorelDRAW.</summary>
        public Page this[int Index] { get { return items[Index - 1]; } }
        public int Count { get { return items.Count; } }
        public IEnumerator<Page> GetEnumerator() { return items.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Page
    {
        internal Page(Document doc)
        {
            Document = doc;
            ActiveLayer = new Layer(this);
        }

        internal Document Document { get; private set; }
        public double SizeWidth { get; set; }
        public double SizeHeight { get; set; }
        public string Name { get; set; } = "";
        public Layer ActiveLayer { get; private set; }
        public object Parent { get { return Document; } }

        public void Activate() { Document.ActivePage = this; }
    }

    public class Layer
    {
        internal readonly List<Shape> Items = new List<Shape>();

        internal Layer(Page page)
        {
            Page = page;
            Shapes = new Shapes(Items);
        }

        internal Page Page { get; private set; }
        public Shapes Shapes { get; private set; }

        /// <summary>A rectangle whose bottom-left corner is at (x, y); corner radii are not kept.</summary>
        public Shape CreateRectangle2(double x, double y, double Width, double Height,
            double RadiusUL = 0, double RadiusUR = 0, double RadiusLR = 0, double RadiusLL = 0)
        {
            return Add(new Shape(x + Width / 2, y + Height / 2, Width, Height));
        }

        /// <summary>A whole ellipse centred on (CenterX, CenterY); arcs are not kept.</summary>
        public Shape CreateEllipse2(double CenterX, double CenterY, double Radius1, double Radius2 = 0,
            double StartAngle = 90, double EndAngle = 90, bool Pie = false)
        {
            if (Radius2 <= 0) Radius2 = Radius1;
            return Add(new Shape(CenterX, CenterY, 2 * Radius1, 2 * Radius2));
        }

        /// <summary>Puts copies of the clipboard's shapes on this layer and selects only them.</summary>
        public void Paste()
        {
            Document doc = Page.Document;
            doc.ClearSelection();
            foreach (Shape s in doc.App.Clipboard)
                doc.Select(Add(s.Copy()));
        }

        internal Shape Add(Shape s)
        {
            s.Layer = this;
            Items.Add(s);
            return s;
        }
    }

    public class Shapes : IEnumerable<Shape>
    {
        private readonly List<Shape> items;
        internal Shapes(List<Shape> items) { this.items = items; }

        public int Count { get { return items.Count; } }
        public IEnumerator<Shape> GetEnumerator() { return items.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>
    /// A box shape, or a group whose box is that of its members. Layer is null while the shape
    /// lies on the clipboard or inside a group.
    /// </summary>
    public class Shape
    {
        private readonly List<Shape> members;
        private double cx, cy, w, h;

        internal Shape(double cx, double cy, double w, double h)
        {
            this.cx = cx; this.cy = cy; this.w = w; this.h = h;
        }

        internal Shape(List<Shape> members) { this.members = members; }

        internal Layer Layer { get; set; }
        public string Name { get; set; } = "";
        public Fill Fill { get; private set; } = new Fill();

        public double LeftX { get { return members == null ? cx - w / 2 : members.Min(m => m.LeftX); } }
        public double RightX { get { return members == null ? cx + w / 2 : members.Max(m => m.RightX); } }
        public double BottomY { get { return members == null ? cy - h / 2 : members.Min(m => m.BottomY); } }
        public double TopY { get { return members == null ? cy + h / 2 : members.Max(m => m.TopY); } }
        public double SizeWidth { get { return RightX - LeftX; } }
        public double SizeHeight { get { return TopY - BottomY; } }

        public double CenterX
        {
            get { return (LeftX + RightX) / 2; }
            set { Move(value - CenterX, 0); }
        }

        public double CenterY
        {
            get { return (BottomY + TopY) / 2; }
            set { Move(0, value - CenterY); }
        }

        /// <summary>A copy on the same layer, moved by the offset.</summary>
        public Shape Duplicate(double OffsetX = 0, double OffsetY = 0)
        {
            Shape c = Copy();
            c.Move(OffsetX, OffsetY);
            return Layer.Add(c);
        }

        /// <summary>
        /// Turns anticlockwise about the centre by whole quarter turns (the angle is rounded to a
        /// multiple of 90 degrees), so a quarter turn swaps width and height.
        /// </summary>
        public void Rotate(double Angle)
        {
            int turns = ((int)Math.Round(Angle / 90) % 4 + 4) % 4;
            double ox = CenterX, oy = CenterY;
            for (int i = 0; i < turns; i++) QuarterTurn(ox, oy);
        }

        public void AddToSelection() { Layer.Page.Document.Select(this); }

        private void QuarterTurn(double ox, double oy)
        {
            if (members != null)
            {
                foreach (Shape m in members) m.QuarterTurn(ox, oy);
                return;
            }
            double dx = cx - ox, dy = cy - oy;
            cx = ox - dy; cy = oy + dx;
            double t = w; w = h; h = t;
        }

        private void Move(double dx, double dy)
        {
            if (members != null)
            {
                foreach (Shape m in members) m.Move(dx, dy);
                return;
            }
            cx += dx; cy += dy;
        }

        internal Shape Copy()
        {
            Shape c = members == null
                ? new Shape(cx, cy, w, h)
                : new Shape(members.Select(m => m.Copy()).ToList());
            c.Name = Name;
            c.Fill.ApplyUniformFill(Fill.UniformColor);
            return c;
        }
    }

    public class ShapeRange : IEnumerable<Shape>
    {
        private readonly List<Shape> items = new List<Shape>();

        public ShapeRange() { }
        internal ShapeRange(IEnumerable<Shape> shapes) { items.AddRange(shapes); }

        public int Count { get { return items.Count; } }
        public void Add(Shape Shape) { if (!items.Contains(Shape)) items.Add(Shape); }
        public IEnumerator<Shape> GetEnumerator() { return items.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        /// <summary>Puts copies of the shapes on the application's clipboard.</summary>
        public void Copy()
        {
            if (items.Count == 0) return;
            items[0].Layer.Page.Document.App.Clipboard = items.Select(s => s.Copy()).ToList();
        }

        /// <summary>
        /// One group shape takes the members' place on their layer (where the first of them stood),
        /// and is selected if any member was.
        /// </summary>
        public Shape Group()
        {
            Layer layer = items[0].Layer;
            Document doc = layer.Page.Document;
            int at = layer.Items.IndexOf(items[0]);
            var g = new Shape(items.ToList());
            bool selected = false;
            foreach (Shape s in items)
            {
                selected |= doc.Deselect(s);
                layer.Items.Remove(s);
                s.Layer = null;
            }
            g.Layer = layer;
            layer.Items.Insert(Math.Min(at, layer.Items.Count), g);
            if (selected) doc.Select(g);
            return g;
        }
    }

    public class Color
    {
        internal Color(int red, int green, int blue) { Red = red; Green = green; Blue = blue; }
        internal int Red { get; private set; }
        internal int Green { get; private set; }
        internal int Blue { get; private set; }
    }

    public class Fill
    {
        internal Color UniformColor { get; private set; }
        public void ApplyUniformFill(Color Color) { UniformColor = Color; }
    }
}
