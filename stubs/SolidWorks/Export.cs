// Stand-in for SolidWorks: writing other formats. It is not a geometry kernel: each file is a plain one
// written under the asked name and extension from the model's own data.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.StandIn
{
    internal static class Export
    {
        private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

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
