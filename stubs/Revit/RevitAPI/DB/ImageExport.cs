// Stand-in for Autodesk Revit's RevitAPI.dll (ImageExportOptions, Document.ExportImage): own code written from
// the add-in's callers. Each exported view becomes a PNG named "<FilePath> - <view type> - <view name>.png":
// the shown elements' boxes seen along the view direction, filled in their override colour (grey otherwise).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ExportRange { VisibleRegionOfCurrentView = 0, CurrentView = 1, SetOfViews = 2 }
    public enum FitDirectionType { Horizontal = 0 }
    public enum ImageFileType { BMP = 0, PNG = 4 }
    public enum ImageResolution { DPI_72 = 0, DPI_150 = 1 }
    public enum ZoomFitType { FitToPage = 0 }

    public class ImageExportOptions : IDisposable
    {
        IList<ElementId> _views = new List<ElementId>();
        public ExportRange ExportRange { get; set; } = ExportRange.CurrentView;
        public string FilePath { get; set; } = "";
        public FitDirectionType FitDirection { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageFileType ShadowViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageResolution ImageResolution { get; set; } = ImageResolution.DPI_72;
        public ZoomFitType ZoomType { get; set; }
        public int PixelSize { get; set; } = 512;
        public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) => _views = viewsAndSheets?.ToList() ?? new List<ElementId>();
        public IList<ElementId> GetViewsAndSheets() => _views.ToList();
        public void Dispose() { }
    }

    public partial class Document
    {
        public void ExportImage(ImageExportOptions options)
        {
            if (options == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("options");
            var views = options.ExportRange == ExportRange.SetOfViews
                ? options.GetViewsAndSheets().Select(GetElement).OfType<View>().ToList()
                : new List<View> { ActiveView }.Where(v => v != null).ToList();
            if (views.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("There is no view to export.");
            string basePath = options.FilePath ?? "";
            if (basePath.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) basePath = basePath.Substring(0, basePath.Length - 4);
            foreach (var view in views)
            {
                string path = basePath + " - " + view.ViewType + " - " + view.Name + ".png";
                // Only FilePath, PixelSize (raised to at least 16) and FitDirection are read. The
                // file is PNG even when HLRandWFViewsFileType asks for BMP, and ImageResolution
                // and ZoomType change nothing, whereas Revit writes the chosen file type and
                // applies those settings.
                File.WriteAllBytes(path, ImageExportStandIn.Render(view, Math.Max(16, options.PixelSize), options.FitDirection));
            }
        }
    }

    internal static class ImageExportStandIn
    {
        internal static byte[] Render(View view, int size, FitDirectionType fit)
        {
            var inv = view.ViewFrame().Inverse;
            var boxes = new List<(double, double, double, double, Color)>();
            foreach (var e in view.Document.OfType<Element>().Where(view.Shows))
            {
                var bb = e.get_BoundingBox(null);
                if (bb == null) continue;
                var pts = View.Corners(bb).Select(inv.OfPoint).ToList();
                var o = view.GetElementOverrides(e.Id);
                var c = o.SurfaceForegroundPatternColor.IsValid ? o.SurfaceForegroundPatternColor : o.ProjectionLineColor.IsValid ? o.ProjectionLineColor : new Color(150, 150, 150);
                boxes.Add((pts.Min(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.X), pts.Max(p => p.Y), c));
            }
            double x0 = boxes.Count > 0 ? boxes.Min(b => b.Item1) : 0, y0 = boxes.Count > 0 ? boxes.Min(b => b.Item2) : 0;
            double w = Math.Max(1e-6, boxes.Count > 0 ? boxes.Max(b => b.Item3) - x0 : 1), h = Math.Max(1e-6, boxes.Count > 0 ? boxes.Max(b => b.Item4) - y0 : 1);
            int width = fit == FitDirectionType.Horizontal ? size : Math.Max(1, (int)(size * w / h));
            int height = fit == FitDirectionType.Horizontal ? Math.Max(1, (int)(size * h / w)) : size;
            width = Math.Min(width, 8192); height = Math.Min(height, 8192);
            double k = Math.Min((width - 1) / w, (height - 1) / h);
            var rgb = new byte[width * height * 3];
            for (int i = 0; i < rgb.Length; i++) rgb[i] = 255;
            // Unlike Revit's rendered view, each element here is only its bounding box filled
            // flat. Overlapping boxes are painted in document order, so the last one drawn wins.
            foreach (var (bx0, by0, bx1, by1, c) in boxes)
                for (int y = (int)((by0 - y0) * k); y <= (int)((by1 - y0) * k) && y < height; y++)
                    for (int x = (int)((bx0 - x0) * k); x <= (int)((bx1 - x0) * k) && x < width; x++)
                    {
                        int at = ((height - 1 - y) * width + x) * 3;
                        rgb[at] = c.Red; rgb[at + 1] = c.Green; rgb[at + 2] = c.Blue;
                    }
            return Png(width, height, rgb);
        }

        // A plain 8-bit RGB PNG: signature, IHDR, one zlib IDAT, IEND.
        static byte[] Png(int width, int height, byte[] rgb)
        {
            var raw = new MemoryStream();
            for (int y = 0; y < height; y++) { raw.WriteByte(0); raw.Write(rgb, y * width * 3, width * 3); }
            byte[] data = raw.ToArray();
            var z = new MemoryStream();
            z.WriteByte(0x78); z.WriteByte(0x01);
            using (var d = new DeflateStream(z, CompressionMode.Compress, true)) d.Write(data, 0, data.Length);
            uint a = 1, b = 0;
            foreach (var x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
            WriteUInt(z, (b << 16) | a);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new MemoryStream();
            WriteUInt(ihdr, (uint)width); WriteUInt(ihdr, (uint)height);
            ihdr.Write(new byte[] { 8, 2, 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", ihdr.ToArray()); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            WriteUInt(s, (uint)data.Length);
            var td = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            s.Write(td, 0, td.Length);
            uint crc = 0xFFFFFFFF;
            foreach (var x in td)
            {
                crc ^= x;
                for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            WriteUInt(s, crc ^ 0xFFFFFFFF);
        }

        static void WriteUInt(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
    }
}
