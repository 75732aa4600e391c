/*
 * Integration tests that open sample SolidWorks documents through TestEnvironment, run the 3DCIM,
 * web viewer and eDrawings HTML exports, and inspect the files they write. The 3DCIM test checks
 * its node mesh indices against the GLB exported beside it, whose JSON chunk it reads through
 * GlbJson.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using GarsaLor;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace AlredexTools.Tests
{
    public class WebExportTests
    {
        /// <summary>The JSON chunk of a binary glTF file.</summary>
        private static JObject GlbJson(string path)
        {
            // Reads the binary glTF layout: offset 0 holds the magic word, offset 8 the total
            // length, offset 12 the JSON chunk length and offset 20 the JSON text itself. A
            // truncated or padded file fails the length check.
            byte[] bytes = File.ReadAllBytes(path);
            Assert.Equal(0x46546C67u, BitConverter.ToUInt32(bytes, 0));
            Assert.Equal((uint)bytes.Length, BitConverter.ToUInt32(bytes, 8));
            return JObject.Parse(Encoding.UTF8.GetString(bytes, 20, BitConverter.ToInt32(bytes, 12)));
        }

        [Fact]
        public void The3dcimFileMatchesTheGlbNodesAndCarriesTheProperties()
        {
            var app = TestEnvironment.OpenApp(out string folder, "soporte.sldasm");
            using (var form = new FormExportar3DCIM(app))
            {
                dynamic result = Ui.Call(form, "GenerarArchivo3DCIM");
                Assert.True((bool)result.Item1, (string)result.Item2);
            }

            var glb = GlbJson(Path.Combine(folder, "soporte-default.glb"));
            // Only nodes that carry a mesh index are kept, keyed by name; a duplicate node name
            // would make ToDictionary throw.
            var meshByNode = glb["nodes"].Where(n => n["mesh"] != null).ToDictionary(n => (string)n["name"], n => (int)n["mesh"]);
            Assert.Equal(new[] { "chapa-1", "chapa-2", "eje-1", "rodamiento-1", "rodamiento-2" }, meshByNode.Keys.OrderBy(k => k));

            var cim = JObject.Parse(File.ReadAllText(Path.Combine(folder, "soporte-Default.3dcim")));
            var nodes = cim["FileData"]["nodes"];
            // Each selectable component must point at the same mesh index as the GLB node of the
            // same name, so both files agree on mesh order.
            foreach (var part in nodes.Where(n => (bool)n["isSelectableComponent"]))
                Assert.Equal(meshByNode[(string)part["name"]], (int)part["mesh"]);
            // The subassembly node must group exactly three children.
            Assert.Contains(nodes, n => (string)n["name"] == "grupo_eje-1" && n["children"].Count() == 3);
            Assert.StartsWith("data:image/png;base64,", (string)cim["FileData"]["image"]);
            Assert.Equal("SOP-100", (string)cim["properties"]["Part Number"]);
        }

        [Fact]
        public void TheWebViewerBundleHoldsTheModelAnnotationsAndAssets()
        {
            var app = TestEnvironment.OpenApp(out string folder, "soporte.sldasm");
            string html = Path.Combine(folder, "web", "soporte-Default-webviewer.html");

            Assert.True(GltfConverter.TryCreateWebViewerBundle(app, (ModelDoc2)app.ActiveDoc, html, out string glb, out string annotations, out string error), error);

            string page = File.ReadAllText(html);
            // The GLB must be embedded in the page as base64 rather than linked.
            Assert.Contains(Convert.ToBase64String(File.ReadAllBytes(glb)), page);
            // No double underscore may remain in the page except inside __init__.
            Assert.DoesNotContain("__", page.Replace("__init__", ""));
            Assert.Contains("./_webviewer_assets/three.min.js", page);
            var notes = JObject.Parse(File.ReadAllText(annotations));
            Assert.Equal("soporte", (string)notes["model"]["displayName"]);
            Assert.Contains(notes["components"], c => (string)c["name"] == "grupo_eje-1/eje-1");
            // The configuration name recorded in the annotations must also appear in the page.
            Assert.Contains((string)notes["model"]["configuration"], page);
            foreach (string asset in new[] { "three.min.js", "OrbitControls.js", "GLTFLoader.js", "viewer-behavior.js" })
                Assert.True(File.Exists(Path.Combine(folder, "web", "_webviewer_assets", asset)), asset);
        }

        [Fact]
        public void TheEDrawingsHtmlExportReportsThatNoControlCanBeCreated()
        {
            var app = TestEnvironment.OpenApp(out string folder, "eje.sldprt");
            using (var form = new FormExportarHTML(app))
            {
                string target = Path.Combine(folder, "eje.html");
                // The result is read as a pair: Item1 is the success flag and Item2 the message.
                dynamic result = Ui.Call(form, "ExportarHtml", Path.Combine(folder, "eje.sldprt"), target);
                Assert.False((bool)result.Item1);
                Assert.False(string.IsNullOrWhiteSpace((string)result.Item2));
                // A failed export must leave no target file behind.
                Assert.False(File.Exists(target));
            }
        }
    }
}
