// Stand-in for SolidWorks: writing other formats. It is not a geometry kernel: each file is a plain one
// written under the asked name and extension from the model's own data.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.StandIn
{
    internal static class Export
    {
        private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        private static readonly Dictionary<string, string> NativeExtensions = new Dictionary<string, string>
        {
            ["part"] = ".sldprt", ["assembly"] = ".sldasm", ["drawing"] = ".slddrw"
        };

        internal static bool IsNative(ModelDocument doc, string path) =>
            string.Equals(Path.GetExtension(path), NativeExtensions[TypeName(doc)], StringComparison.OrdinalIgnoreCase);

        private static string TypeName(ModelDocument doc) => doc is DrawingDocument ? "drawing" : doc is AssemblyDocument ? "assembly" : "part";

        private static string Name(ModelDocument doc) => Path.GetFileNameWithoutExtension(doc.GetTitle() ?? "");

        /// <summary>Writes the document to the format its extension names; false when the document can't go there.</summary>
        internal static bool Write(ModelDocument doc, string path, object exportData)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            string full = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            string ext = Path.GetExtension(full).ToLowerInvariant();
            bool drawing = doc is DrawingDocument;
            if (ext == ".sldprt" || ext == ".sldasm" || ext == ".slddrw")
            {
                if (!IsNative(doc, full)) return false;
                doc.File.Save(full);
                return true;
            }
            switch (ext)
            {
                case ".pdf": File.WriteAllBytes(full, Pdf(Pages(doc, exportData as ExportPdfDataImpl))); return true;
                case ".dxf":
                // A .dwg request gets the same DXF text as a .dxf one, whereas SolidWorks writes a
                // binary DWG file.
                case ".dwg": return drawing && DrawingDxf((DrawingDocument)doc, full);
                case ".jpg":
                case ".jpeg":
                case ".png":
                case ".bmp":
                case ".tif": return Image(doc, full);
                case ".stl": if (drawing) return false; File.WriteAllText(full, Stl(doc)); return true;
                case ".glb": if (drawing) return false; File.WriteAllBytes(full, Gltf.Glb(doc)); return true;
                case ".gltf":
                    if (drawing) return false;
                    // glTF goes into a folder of its own named after the file, as SolidWorks writes it.
                    string folder = Path.Combine(Path.GetDirectoryName(full), Path.GetFileNameWithoutExtension(full));
                    Directory.CreateDirectory(folder);
                    File.WriteAllText(Path.Combine(folder, Path.GetFileName(full)), Gltf.Json(doc));
                    return true;
                case ".step":
                case ".stp":
                case ".igs":
                case ".iges":
                case ".x_t":
                case ".sat":
                case ".3mf":
                    if (drawing) return false;
                    File.WriteAllText(full, Neutral(doc, ext));
                    return true;
                case ".eprt":
                case ".easm":
                case ".edrw":
                    File.WriteAllText(full, Neutral(doc, ext));
                    return true;
                default: return false;
            }
        }

        /// <summary>The text of each page: a drawing gives a page per exported sheet, a model one page.</summary>
        private static List<List<string>> Pages(ModelDocument doc, ExportPdfDataImpl data)
        {
            var pages = new List<List<string>>();
            if (doc is DrawingDocument drawing)
            {
                var names = data != null && data.SheetNames.Count > 0 ? data.SheetNames : new List<string> { drawing.CurrentSheetData.Name };
                foreach (var sheet in drawing.File.Sheets.Where(s => names.Contains(s.Name)))
                {
                    // Each page only lists the sheet's name, its scale and its views as lines of
                    // text, where SolidWorks prints the drawing sheet itself.
                    var lines = new List<string> { Name(doc) + " - " + sheet.Name, "Escala " + F(sheet.Scale[0]) + ":" + F(sheet.Scale[1]) };
                    lines.AddRange(sheet.Views.Select(v => v.Name + " " + v.Orientation + " " + Path.GetFileName(v.Model)));
                    pages.Add(lines);
                }
                return pages;
            }
            var page = new List<string> { Name(doc), "Configuracion " + doc.File.ActiveConfiguration };
            page.AddRange(doc.File.Properties.Select(p => p.Key + ": " + p.Value));
            pages.Add(page);
            return pages;
        }

        /// <summary>A plain PDF 1.4: one A4 page per entry, its lines written in Helvetica.</summary>
        internal static byte[] Pdf(List<List<string>> pages)
        {
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
            var kids = new List<string>();
            foreach (var lines in pages)
            {
                var content = new StringBuilder("BT /F1 11 Tf 50 790 Td 14 TL\n");
                foreach (string line in lines)
                    content.Append('(').Append(line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
                content.Append("ET");
                objects.Add("<< /Length " + Encoding.GetEncoding(1252).GetByteCount(content.ToString()) + " >>\nstream\n" + content + "\nendstream");
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (objects.Count) + " 0 R >>");
                kids.Add(objects.Count + " 0 R");
            }
            objects[1] = "<< /Type /Pages /Kids [" + string.Join(" ", kids) + "] /Count " + kids.Count + " >>";

            var encoding = Encoding.GetEncoding(1252);
            var output = new MemoryStream();
            void Put(string text) { byte[] bytes = encoding.GetBytes(text); output.Write(bytes, 0, bytes.Length); }
            Put("%PDF-1.4\n");
            var offsets = new List<long>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(output.Position);
                Put((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            long xref = output.Position;
            Put("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
            foreach (long offset in offsets) Put(offset.ToString("D10") + " 00000 n \n");
            Put("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            return output.ToArray();
        }

        /// <summary>A DXF text of the current sheet: its border, and a labelled point at each view's centre (millimetres).</summary>
        private static bool DrawingDxf(DrawingDocument drawing, string path)
        {
            var sheet = drawing.CurrentSheetData;
            double w = sheet.Width * 1000, h = sheet.Height * 1000;
            var sb = new StringBuilder("0\nSECTION\n2\nENTITIES\n");
            void Line(double x1, double y1, double x2, double y2) =>
                sb.Append("0\nLINE\n8\nSHEET\n10\n").Append(F(x1)).Append("\n20\n").Append(F(y1)).Append("\n11\n").Append(F(x2)).Append("\n21\n").Append(F(y2)).Append('\n');
            Line(0, 0, w, 0); Line(w, 0, w, h); Line(w, h, 0, h); Line(0, h, 0, 0);
            foreach (var view in sheet.Views)
                sb.Append("0\nTEXT\n8\nVIEWS\n10\n").Append(F(view.X * 1000)).Append("\n20\n").Append(F(view.Y * 1000)).Append("\n40\n3.5\n1\n").Append(view.Name).Append('\n');
            sb.Append("0\nENDSEC\n0\nEOF\n");
            File.WriteAllText(path, sb.ToString());
            return true;
        }

        /// <summary>A picture of the document: its name on a plain background (the stand-in renders no geometry).</summary>
        internal static bool Image(ModelDocument doc, string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            ImageFormat format = ext == ".bmp" ? ImageFormat.Bmp : ext == ".png" ? ImageFormat.Png : ext == ".tif" ? ImageFormat.Tiff : ImageFormat.Jpeg;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (var bitmap = new Bitmap(640, 480))
            using (var g = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 16f))
            {
                g.Clear(Color.White);
                g.DrawString(Name(doc), font, Brushes.Black, 20, 20);
                bitmap.Save(path, format);
            }
            return true;
        }

        /// <summary>The model's box as a closed ASCII STL of twelve triangles, in the file's units (metres).</summary>
        private static string Stl(ModelDocument doc)
        {
            double[] b = Gltf.Box(doc);
            var sb = new StringBuilder("solid " + Name(doc) + "\n");
            foreach (int[] t in Gltf.BoxTriangles)
            {
                // Every facet gets a zero normal here, whereas SolidWorks writes each triangle's
                // own normal.
                sb.Append("facet normal 0 0 0\nouter loop\n");
                foreach (int corner in t)
                {
                    double[] p = Gltf.Corner(b, corner);
                    sb.Append("vertex ").Append(string.Join(" ", p.Select(v => v.ToString("R", CultureInfo.InvariantCulture)))).Append('\n');
                }
                sb.Append("endloop\nendfacet\n");
            }
            return sb.Append("endsolid ").Append(Name(doc)).Append('\n').ToString();
        }

        /// <summary>A neutral-format file naming the model, its type, configuration and material; no geometry.</summary>
        private static string Neutral(ModelDocument doc, string ext)
        {
            string text = "model=" + Name(doc) + "\ntype=" + TypeName(doc) + "\nconfiguration=" + doc.File.ActiveConfiguration + "\nmaterial=" + doc.File.Material + "\n";
            if (ext == ".step" || ext == ".stp")
                return "ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION(('stand-in export'),'2;1');\nFILE_NAME('" + Name(doc) + "','',(''),(''),'','','');\nFILE_SCHEMA(('AUTOMOTIVE_DESIGN'));\nENDSEC;\nDATA;\nENDSEC;\nEND-ISO-10303-21;\n";
            // IGES, Parasolid, SAT, 3MF and the eDrawings requests all get these plain name lines
            // instead of a file in that format, which SolidWorks would write.
            return text;
        }

        /// <summary>
        /// A DXF text of the flat pattern: its outline (the flat pattern's box, in millimetres) as four
        /// LINE entities on layer "OUTLINE", and, when bend lines are asked for, one line per bend
        /// feature across the part on layer "BEND". A DWG request gets the same text.
        /// </summary>
        internal static bool FlatPattern(PartDocument part, string filePath, int options)
        {
            var flat = part.File.Features.FirstOrDefault(f => f.Type == "FlatPattern");
            double[] box = flat != null && flat.Parameters.TryGetValue("flatBox", out var b) ? b.ToObject<double[]>() : part.ActiveConfigurationData.Box ?? part.File.Box;
            if (box == null || box.Length < 6 || !part.File.Features.Any(f => f.Type == "SheetMetal")) return false;

            // The outline is a rectangle made from the two largest box spans, not the true flat
            // shape SolidWorks exports: spans of 0.2, 0.002 and 0.1 m sort to 200, 100 and 2 mm,
            // giving a 200 by 100 mm rectangle.
            double[] spans = Enumerable.Range(0, 3).Select(i => Math.Abs(box[i + 3] - box[i]) * 1000.0).OrderByDescending(v => v).ToArray();
            double length = spans[0], width = spans[1];
            var sb = new StringBuilder();
            sb.Append("999\n").Append(Path.GetFileNameWithoutExtension(part.Path)).Append(" - ").Append(part.File.Material).Append('\n');
            sb.Append("0\nSECTION\n2\nENTITIES\n");
            void Line(string layer, double x1, double y1, double x2, double y2) =>
                sb.Append("0\nLINE\n8\n").Append(layer).Append("\n10\n").Append(F(x1)).Append("\n20\n").Append(F(y1))
                  .Append("\n11\n").Append(F(x2)).Append("\n21\n").Append(F(y2)).Append('\n');
            Line("OUTLINE", 0, 0, length, 0);
            Line("OUTLINE", length, 0, length, width);
            Line("OUTLINE", length, width, 0, width);
            Line("OUTLINE", 0, width, 0, 0);
            if ((options & 4) != 0)
            {
                var bends = part.File.Features.Where(f => f.Type == "EdgeFlange" || f.Type == "SketchBend").ToList();
                for (int i = 0; i < bends.Count; i++)
                {
                    // Bend lines are spaced evenly across the width, one per bend feature, not at
                    // the bends' real places as in SolidWorks: with two bends and a width of 100
                    // they fall at 33.333 and 66.667.
                    double y = width * (i + 1) / (bends.Count + 1);
                    Line("BEND", 0, y, length, y);
                }
            }
            sb.Append("0\nENDSEC\n0\nEOF\n");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath)));
            File.WriteAllText(filePath, sb.ToString());
            return true;
        }
    }
}
