/*
 * Exports the active part or assembly as a GLB file through the host CAD API and wraps it in an
 * HTML viewer page. TryCreateWebViewerBundle drives the flow: it checks the document and host
 * revision, exports the GLB beside the requested HTML path, copies bundled viewer scripts into a
 * sibling assets folder, writes an annotations JSON file, then fills an HTML template with the
 * title, the GLB as Base64 and the inline annotations. Annotations combine document metadata,
 * custom properties and, for assemblies, a flattened component list built from a ComponentTreeNode
 * tree. That tree comes from the visible FeatureManager tree when possible and from a feature walk
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    /// <summary>
    /// Holds no instance state; the only shared values are the two constants, and the assets folder
    /// name must match the relative path BuildViewerHtml writes into the template.
    /// </summary>
    internal static class GltfConverter
    {
        /// <summary>
        /// Minimum major revision, as parsed by GetSolidWorksMajorVersion, for which the native GLB
        /// save is attempted; lower or undetected revisions are rejected before any file is
        /// written.
        /// </summary>
        private const int SwMajorVersionForGlb = 32; // SolidWorks 2024
        /// <summary>
        /// Folder created beside the HTML file; CopyViewerAssets deletes and recreates it on every
        /// run, so anything placed in it by hand is lost.
        /// </summary>
        private const string ViewerAssetsFolderName = "_webviewer_assets";

        /// <summary>
        /// Parses the first dot-separated field of the revision string, so "32.1.0" gives 32.
        /// Returns 0 for a null app, a blank or non-numeric revision, or any exception, and callers
        /// treat 0 as unknown.
        /// </summary>
        internal static int GetSolidWorksMajorVersion(SldWorks swApp)
        {
            if (swApp == null)
                return 0;

            try
            {
                var rev = swApp.RevisionNumber();
                if (!string.IsNullOrWhiteSpace(rev))
                {
                    var majorPart = rev.Split('.').FirstOrDefault();
                    if (int.TryParse(majorPart, NumberStyles.Integer, CultureInfo.InvariantCulture, out var major))
                        return major;
                }
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "WebViewer", nameof(GetSolidWorksMajorVersion));
            }

            return 0;
        }

        /// <summary>
        /// Any revision at or above the threshold passes; an undetected revision (0) always fails.
        /// </summary>
        internal static bool SupportsNativeGlbExport(SldWorks swApp)
        {
            return GetSolidWorksMajorVersion(swApp) >= SwMajorVersionForGlb;
        }

        /// <summary>
        /// Chooses among three messages: revision undetected, revision below the threshold, or
        /// compatible. Each call queries the revision again rather than reusing an earlier result.
        /// </summary>
        internal static string GetVersionRequirementMessage(SldWorks swApp)
        {
            var major = GetSolidWorksMajorVersion(swApp);
            if (major <= 0)
                return "No se pudo detectar la version de SolidWorks. Este visor GLB requiere SolidWorks 2024 o superior.";
            if (major < SwMajorVersionForGlb)
                return "Este visor GLB requiere SolidWorks 2024 o superior. En SolidWorks 2022 sigue usando Exportar HTML 3D.";
            return "Compatible con SolidWorks 2024 o superior. Se generaran HTML, GLB y anotaciones JSON.";
        }

        /// <summary>
        /// Returns true only after the GLB, the annotations JSON and the HTML have all been
        /// written. The two output paths are derived from htmlPath: for C:\out\model.html they
        /// become C:\out\model.glb and C:\out\model.annotations.json. On failure error holds a
        /// user-facing message, and the out paths may already be set with some of the files
        /// written.
        /// </summary>
        internal static bool TryCreateWebViewerBundle(
            SldWorks swApp,
            ModelDoc2 swModel,
            string htmlPath,
            out string glbPath,
            out string annotationsPath,
            out string error)
        {
            // Out parameters are assigned first so every early return leaves them defined.
            glbPath = string.Empty;
            annotationsPath = string.Empty;
            error = null;

            if (swApp == null)
            {
                error = "No hay conexion con SolidWorks.";
                return false;
            }

            if (swModel == null)
            {
                error = "No hay ningun documento activo.";
                return false;
            }

            // Only parts and assemblies are accepted; drawings and any other type stop here.
            var docType = swModel.GetType();
            if (docType != (int)swDocumentTypes_e.swDocPART && docType != (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                error = "Solo funciona con piezas (.SLDPRT) o ensamblajes (.SLDASM).";
                return false;
            }

            // An unsaved document has no path, and the annotations take file and display names
            // from that path, so saving is required first.
            if (string.IsNullOrWhiteSpace(swModel.GetPathName()))
            {
                error = "Guarda el documento primero (Ctrl+S).";
                return false;
            }

            if (!SupportsNativeGlbExport(swApp))
            {
                error = GetVersionRequirementMessage(swApp);
                return false;
            }

            try
            {
                // A null htmlPath becomes empty, which GetFullPath rejects with an exception
                // caught below; a relative path resolves against the current working directory.
                var fullHtmlPath = Path.GetFullPath(htmlPath ?? string.Empty);
                var outputDir = Path.GetDirectoryName(fullHtmlPath);
                if (string.IsNullOrWhiteSpace(outputDir))
                {
                    error = "La ruta de salida no es valida.";
                    return false;
                }

                Directory.CreateDirectory(outputDir);
                var baseName = Path.Combine(outputDir, Path.GetFileNameWithoutExtension(fullHtmlPath));
                glbPath = baseName + ".glb";
                annotationsPath = baseName + ".annotations.json";

                // Order matters: the GLB must exist before its bytes are read back and embedded
                // below, and assets are copied before the annotations so a missing asset aborts
                // before any JSON or HTML is written.
                if (!ExportGlb(swModel, glbPath, out error))
                    return false;

                if (!CopyViewerAssets(outputDir, out var viewerAssetsRelativePath, out error))
                    return false;

                var annotations = BuildAnnotations(swModel);
                var annotationsJson = SimpleJson.Serialize(annotations, true);
                // Written without a byte-order mark; the same JSON text is also inlined in the
                // HTML below, so the file and the page carry identical data.
                File.WriteAllText(annotationsPath, annotationsJson, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

                // The GLB is read back from disk and embedded as Base64, so the HTML carries its
                // own copy of the model in addition to the .glb file; Base64 makes that copy about
                // a third larger.
                var glbBytes = File.ReadAllBytes(glbPath);
                var glbBase64 = Convert.ToBase64String(glbBytes);
                var html = BuildViewerHtml(Path.GetFileNameWithoutExtension(fullHtmlPath), glbBase64, annotationsJson, viewerAssetsRelativePath);
                File.WriteAllText(fullHtmlPath, html, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

                return true;
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "WebViewer", nameof(TryCreateWebViewerBundle));
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Copies a fixed set of script files from the WebViewerAssets folder beside the plugin
        /// assembly into the output assets folder, renaming the two legacy files to their plain
        /// names. The relative path handed back is always "./" plus the folder name, which
        /// BuildViewerHtml substitutes into the template.
        /// </summary>
        private static bool CopyViewerAssets(string outputDir, out string viewerAssetsRelativePath, out string error)
        {
            viewerAssetsRelativePath = "./" + ViewerAssetsFolderName;
            error = null;

            try
            {
                var pluginDir = Path.GetDirectoryName(typeof(GltfConverter).Assembly.Location);
                var sourceDir = Path.Combine(pluginDir ?? string.Empty, "WebViewerAssets");
                if (!Directory.Exists(sourceDir))
                {
                    error = "No se encontraron los assets locales del Web Viewer junto al plugin.";
                    return false;
                }

                // The existing target folder is removed recursively first, so stale files from an
                // earlier export never remain.
                var targetDir = Path.Combine(outputDir, ViewerAssetsFolderName);
                if (Directory.Exists(targetDir))
                    Directory.Delete(targetDir, true);
                Directory.CreateDirectory(targetDir);

                // Keys are source file names and values the names written to the target. A missing
                // source stops the loop partway, leaving the files already copied in place.
                var bundledFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["three.min.js"] = "three.min.js",
                    ["OrbitControls.legacy.js"] = "OrbitControls.js",
                    ["GLTFLoader.legacy.js"] = "GLTFLoader.js",
                    ["viewer-behavior.js"] = "viewer-behavior.js"
                };

                foreach (var item in bundledFiles)
                {
                    var sourcePath = Path.Combine(sourceDir, item.Key);
                    if (!File.Exists(sourcePath))
                    {
                        error = $"Falta un asset del Web Viewer: {item.Key}";
                        return false;
                    }

                    var targetPath = Path.Combine(targetDir, item.Value);
                    File.Copy(sourcePath, targetPath, true);
                }

                return true;
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "WebViewer", nameof(CopyViewerAssets));
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Saves the model through the extension SaveAs call with the .glb path, silently and
        /// without prompts. Success needs a true return, zero errors and the file on disk; warnings
        /// are ignored.
        /// </summary>
        private static bool ExportGlb(ModelDoc2 swModel, string glbPath, out string error)
        {
            error = null;
            try
            {
                // Deleting first makes the File.Exists check below prove that this run produced
                // the file.
                if (File.Exists(glbPath))
                    File.Delete(glbPath);

                var extension = swModel.Extension;

                int errors = 0, warnings = 0;
                bool ok = extension.SaveAs(glbPath, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent | (int)swSaveAsOptions_e.swSaveAsOptions_OverrideSaveEmodel, null, ref errors, ref warnings);
                if (!ok || errors != 0 || !File.Exists(glbPath))
                {
                    error = "SolidWorks no pudo exportar el archivo GLB.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "WebViewer", nameof(ExportGlb));
                Debug.Print("ExportGlb: " + ex.Message);
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Builds the nested dictionary that SimpleJson serializes: model metadata, properties,
        /// statistics and the component list. Statistics count the flattened entries, nested ones
        /// included, by their docType label, so each part entry adds to parts and each assembly
        /// entry adds to subassemblies.
        /// </summary>
        private static Dictionary<string, object> BuildAnnotations(ModelDoc2 swModel)
        {
            var modelPath = swModel.GetPathName();
            var activeConfig = swModel.GetActiveConfiguration() as Configuration;
            // A missing active configuration falls back to the name "Default", which is also used
            // as the configuration property scope below.
            var configName = activeConfig?.Name ?? "Default";
            var docType = swModel.GetType();

            var components = CollectComponentAnnotations(swModel);
            var stats = new Dictionary<string, object>
            {
                ["visibleComponents"] = components.Count,
                ["parts"] = components.Count(c => string.Equals(c["docType"]?.ToString(), "Pieza", StringComparison.OrdinalIgnoreCase)),
                ["subassemblies"] = components.Count(c => string.Equals(c["docType"]?.ToString(), "Subensamblaje", StringComparison.OrdinalIgnoreCase))
            };

            // generatedAt uses local time without a zone offset.
            return new Dictionary<string, object>
            {
                ["model"] = new Dictionary<string, object>
                {
                    ["fileName"] = Path.GetFileName(modelPath),
                    ["fullPath"] = modelPath,
                    ["displayName"] = Path.GetFileNameWithoutExtension(modelPath),
                    ["configuration"] = configName,
                    ["documentType"] = GetDocumentTypeLabel(docType),
                    ["generatedAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    ["exportVersion"] = GetProductVersionText()
                },
                ["properties"] = CollectProperties(swModel, configName),
                ["statistics"] = stats,
                ["components"] = components.Cast<object>().ToList()
            };
        }

        /// <summary>
        /// Global properties are read with an empty scope, configuration properties with the
        /// configuration name; each section is added only when it has at least one non-blank value,
        /// so an empty dictionary is possible.
        /// </summary>
        private static Dictionary<string, object> CollectProperties(ModelDoc2 swModel, string configName)
        {
            var properties = new Dictionary<string, object>();
            var globalProps = ReadCustomProperties(swModel, string.Empty);
            if (globalProps.Count > 0)
                properties["globales"] = globalProps;

            var configProps = ReadCustomProperties(swModel, configName);
            if (configProps.Count > 0)
                properties["configuracion"] = configProps;

            return properties;
        }

        /// <summary>
        /// GetAll3 is used only to obtain the property names; each value is then fetched with Get2,
        /// preferring the resolved value and falling back to the raw text when the resolved one is
        /// blank. Blank results are dropped, an exception on one property skips just that property,
        /// and a failure of the whole manager returns whatever was collected.
        /// </summary>
        private static Dictionary<string, object> ReadCustomProperties(ModelDoc2 swModel, string scope)
        {
            // Keys are case-insensitive, so names differing only in letter case collapse to the
            // last one read.
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var manager = swModel.Extension.get_CustomPropertyManager(scope);
                if (manager == null || manager.Count == 0)
                    return values;

                object names = null, types = null, resolved = null, resolvedType = null, linkFlags = null;
                manager.GetAll3(ref names, ref types, ref resolved, ref resolvedType, ref linkFlags);
                var propertyNames = names as string[];
                if (propertyNames == null)
                    return values;

                foreach (var propertyName in propertyNames)
                {
                    try
                    {
                        manager.Get2(propertyName, out var val, out var resolvedVal);
                        var finalValue = string.IsNullOrWhiteSpace(resolvedVal) ? val : resolvedVal;
                        if (!string.IsNullOrWhiteSpace(finalValue))
                            values[propertyName] = finalValue;
                    }
                    catch
                    {
                        // Continue with the remaining properties.
                    }
                }
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "WebViewer", nameof(ReadCustomProperties));
            }

            return values;
        }

        /// <summary>
        /// Returns an empty list for parts. For assemblies it resolves lightweight components,
        /// builds the component tree and flattens it depth-first, parent before children, with a
        /// running order counter.
        /// </summary>
        private static List<Dictionary<string, object>> CollectComponentAnnotations(ModelDoc2 swModel)
        {
            var list = new List<Dictionary<string, object>>();
            if (swModel == null || swModel.GetType() != (int)swDocumentTypes_e.swDocASSEMBLY)
                return list;

            try
            {
                var asm = swModel as AssemblyDoc;

                // Resolve lightweight components so all visible descendants appear in the annotations tree.
                if (asm != null)
                {
                    // A failure to resolve is ignored and the walk continues with the components
                    // as they are.
                    try { asm.ResolveAllLightWeightComponents(true); } catch { }
                }

                var topNodes = GetTopLevelNodesInTreeOrder(swModel);
                if (topNodes.Count == 0)
                    return list;

                // The counter is shared by reference across the whole traversal, so a top node
                // with two children yields 1, 2, 3 and the next top node starts at 4.
                int order = 1;
                foreach (var node in topNodes)
                {
                    TraverseOrderedNode(node, list, 0, string.Empty, ref order);
                }
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "WebViewer", nameof(CollectComponentAnnotations));
            }

            return list;
        }

        /// <summary>
        /// Adds one entry per node with level counting depth from 0 and parent holding the parent's
        /// instance name. A suppressed component or one without a loaded model is skipped together
        /// with its whole subtree. An exception inside a node is reported and drops that node's
        /// remaining children.
        /// </summary>
        private static void TraverseOrderedNode(ComponentTreeNode node, List<Dictionary<string, object>> list, int level, string parentName, ref int order)
        {
            if (node?.Comp == null) return;
            try
            {
                IComponent2 comp = node.Comp;

                if (comp.IsSuppressed()) return;

                var model = comp.GetModelDoc2() as ModelDoc2;
                if (model == null) return;

                var modelPath = model.GetPathName();
                var originalName = comp.Name2;
                // fileName falls back to the instance name when the model has no path.
                var displayName = string.IsNullOrWhiteSpace(modelPath) ? originalName : Path.GetFileName(modelPath);

                double tx, ty, tz;
                bool hasTx = TryGetComponentTranslation(comp, out tx, out ty, out tz);

                int docType = model.GetType();
                // Anything that is not an assembly is labelled a part.
                string docTypeLabel =
                    docType == (int)swDocumentTypes_e.swDocASSEMBLY ? "Subensamblaje" :
                    "Pieza";

                // The counter is advanced only here, so a node that returns early above does not
                // consume a number.
                var combined = new Dictionary<string, object>
                {
                    ["order"] = order++,
                    ["name"] = originalName,
                    ["fileName"] = displayName,
                    ["fullPath"] = modelPath,
                    ["configuration"] = comp.ReferencedConfiguration ?? string.Empty,
                    ["docType"] = docTypeLabel,
                    ["level"] = level,
                    ["parent"] = parentName ?? string.Empty
                };

                // The entry is added before the translation is attached; it is the same dictionary
                // object, so the later key still appears in the list.
                list.Add(combined);

                if (hasTx)
                {
                    combined["translation"] = new Dictionary<string, object>
                    {
                        ["x"] = tx,
                        ["y"] = ty,
                        ["z"] = tz
                    };
                }

                foreach (var child in node.Children)
                {
                    TraverseOrderedNode(child, list, level + 1, originalName, ref order);
                }
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "WebViewer", nameof(TraverseOrderedNode));
                Debug.Print("TraverseOrderedNode: " + ex.Message);
            }
        }

        /// <summary>
        /// Prefers the tree read from the visible FeatureManager pane; only when that yields no
        /// components does it fall back to walking features and component children.
        /// </summary>
        private static List<ComponentTreeNode> GetTopLevelNodesInTreeOrder(ModelDoc2 doc)
        {
            var topNodes = new List<ComponentTreeNode>();
            if (doc == null) return topNodes;

            if (TryBuildComponentTreeFromVisual(doc, topNodes) && topNodes.Count > 0)
                return topNodes;

            BuildComponentTreeFromFeatureWalk(doc, topNodes);
            return topNodes;
        }

        /// <summary>
        /// Tries the bottom pane root first, then the top pane; exceptions from each call are
        /// swallowed so a missing pane just leaves root null. Returns whether at least one
        /// component node was added.
        /// </summary>
        private static bool TryBuildComponentTreeFromVisual(ModelDoc2 doc, List<ComponentTreeNode> topNodes)
        {
            ITreeControlItem root = null;
            try
            {
                var fm = doc.FeatureManager;
                if (fm != null)
                {
                    try { root = fm.GetFeatureTreeRootItem2((int)swFeatMgrPane_e.swFeatMgrPaneBottom); } catch { }
                    if (root == null)
                    {
                        try { root = fm.GetFeatureTreeRootItem2((int)swFeatMgrPane_e.swFeatMgrPaneTop); } catch { }
                    }
                }
            }
            catch
            {
            }

            if (root == null) return false;

            bool foundAny = false;
            // One visited set for the whole walk keeps an instance with a non-empty key from being
            // added twice anywhere in the tree.
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            TraverseVisualTreeComponents(root, 0, null, topNodes, visited, ref foundAny);
            return foundAny;
        }

        /// <summary>
        /// Walks the siblings under parent with GetFirstChild and GetNext. Component items become
        /// nodes, and their tree children are walked one level deeper with the new node as parent.
        /// At depth 0, non-component items such as folders are entered without changing depth or
        /// parent, so components inside them become top-level nodes; deeper non-component items are
        /// not entered.
        /// </summary>
        private static void TraverseVisualTreeComponents(
            ITreeControlItem parent,
            int depth,
            ComponentTreeNode parentNode,
            List<ComponentTreeNode> topNodes,
            HashSet<string> visited,
            ref bool foundAny)
        {
            ITreeControlItem current = null;
            try
            {
                current = parent.GetFirstChild();
            }
            catch
            {
                current = null;
            }

            while (current != null)
            {
                bool isComponent = false;
                IComponent2 component = null;

                try
                {
                    isComponent = current.ObjectType == (int)swTreeControlItemType_e.swFeatureManagerItem_Component;
                }
                catch
                {
                }

                if (isComponent)
                {
                    try { component = current.Object as IComponent2; } catch { component = null; }
                    if (component != null && !component.IsRoot())
                    {
                        var instanceKey = BuildComponentInstanceKey(component);
                        // An empty key cannot be tracked, so such a component is always added and
                        // may appear more than once; a repeated non-empty key is skipped together
                        // with its subtree.
                        if (string.IsNullOrWhiteSpace(instanceKey) || visited.Add(instanceKey))
                        {
                            var node = new ComponentTreeNode { Comp = component };
                            if (parentNode == null)
                                topNodes.Add(node);
                            else
                                parentNode.Children.Add(node);

                            foundAny = true;

                            TraverseVisualTreeComponents(
                                current,
                                depth + 1,
                                node,
                                topNodes,
                                visited,
                                ref foundAny);
                        }
                    }
                }
                else if (depth == 0 && ShouldTraverseRootNode(current))
                {
                    // ShouldTraverseRootNode keeps named system folders at the top level from
                    // being entered.
                    TraverseVisualTreeComponents(
                        current,
                        depth,
                        parentNode,
                        topNodes,
                        visited,
                        ref foundAny);
                }

                try
                {
                    // A failure moving to the next sibling ends only this level's loop, not the
                    // whole walk.
                    current = current.GetNext();
                }
                catch
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Each top-level feature that resolves to a non-root component becomes a top node, and its
        /// descendants come from the component API recursively. An error on one feature skips it;
        /// an error advancing to the next feature ends the walk.
        /// </summary>
        private static void BuildComponentTreeFromFeatureWalk(ModelDoc2 doc, List<ComponentTreeNode> topNodes)
        {
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var feat = doc.FirstFeature() as Feature;
                while (feat != null)
                {
                    try
                    {
                        var comp = feat.GetSpecificFeature2() as IComponent2;
                        if (comp != null && !comp.IsRoot())
                        {
                            var instanceKey = BuildComponentInstanceKey(comp);
                            if (string.IsNullOrWhiteSpace(instanceKey) || visited.Add(instanceKey))
                            {
                                var node = new ComponentTreeNode { Comp = comp };
                                topNodes.Add(node);
                                BuildChildrenFallback(node, visited);
                            }
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        feat = feat.GetNextFeature() as Feature;
                    }
                    catch
                    {
                        break;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Recursively attaches children from GetChildren, skipping root components and already
        /// visited non-empty keys; a component whose children cannot be read is left as a leaf.
        /// </summary>
        private static void BuildChildrenFallback(ComponentTreeNode parentNode, HashSet<string> visited)
        {
            if (parentNode?.Comp == null) return;
            object[] children = null;
            try
            {
                children = parentNode.Comp.GetChildren() as object[];
            }
            catch
            {
                children = null;
            }

            if (children == null || children.Length == 0)
                return;

            foreach (var item in children)
            {
                var child = item as IComponent2;
                if (child == null || child.IsRoot())
                {
                    continue;
                }

                var instanceKey = BuildComponentInstanceKey(child);
                if (!string.IsNullOrWhiteSpace(instanceKey) && !visited.Add(instanceKey))
                {
                    continue;
                }

                var node = new ComponentTreeNode { Comp = child };
                parentNode.Children.Add(node);
                BuildChildrenFallback(node, visited);
            }
        }

        /// <summary>
        /// Prefers the select-by-ID string and falls back to the instance name; returns empty when
        /// both are blank or throw, and callers treat empty as a key that cannot be deduplicated.
        /// </summary>
        private static string BuildComponentInstanceKey(IComponent2 comp)
        {
            if (comp == null) return string.Empty;

            try
            {
                var idString = comp.GetSelectByIDString();
                if (!string.IsNullOrWhiteSpace(idString))
                    return idString;
            }
            catch
            {
            }

            try
            {
                var instanceName = comp.Name2;
                if (!string.IsNullOrWhiteSpace(instanceName))
                    return instanceName;
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Decides whether a top-level non-component tree item is entered. The text is trimmed and
        /// lowercased, and the item is skipped when it contains any listed word as a substring, so
        /// "Mates1" is skipped; blank or unreadable text is entered.
        /// </summary>
        private static bool ShouldTraverseRootNode(ITreeControlItem node)
        {
            string normalized = "";
            try
            {
                normalized = (node.Text ?? "").Trim().ToLowerInvariant();
            }
            catch
            {
                normalized = "";
            }

            if (string.IsNullOrWhiteSpace(normalized))
                return true;

            string[] ignored =
            {
                "relaciones de posicion",
                "mates",
                "historial",
                "history",
                "sensores",
                "sensors",
                "anotaciones",
                "annotations",
                "origen",
                "origin",
                "ecuaciones",
                "equations",
                "estado de visualizacion",
                "display state",
                "luces",
                "lights",
                "camaras",
                "cameras"
            };

            foreach (var blocked in ignored)
            {
                if (normalized.Contains(blocked))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the translation part of the component transform. A matrix with fewer than 12
        /// values returns false with zeros, and the total-transform attempt below runs only when
        /// reading Transform2 throws.
        /// </summary>
        private static bool TryGetComponentTranslation(IComponent2 comp, out double x, out double y, out double z)
        {
            x = y = z = 0.0;
            if (comp == null) return false;

            try
            {
                var transform = comp.Transform2;
                var data = transform?.ArrayData as double[];
                if (data != null && data.Length >= 12)
                {
                    // [0-8]=rotation, [9-11]=translation (0-based indices)
                    x = data[9];
                    y = data[10];
                    z = data[11];
                    return true;
                }

                return false;
            }
            catch
            {
                // fall through
            }

            // Fallback: accumulated root-to-component transform.
            try
            {
                var totalTransform = comp.GetTotalTransform(true);
                var data = totalTransform?.ArrayData as double[];
                if (data != null && data.Length >= 12)
                {
                    x = data[9];
                    y = data[10];
                    z = data[11];
                    return true;
                }
            }
            catch
            {
                // fall through
            }

            return false;
        }

        /// <summary>
        /// Labels the top-level document; an assembly here is "Ensamblaje", whereas nested
        /// assemblies in component entries are "Subensamblaje".
        /// </summary>
        private static string GetDocumentTypeLabel(int docType)
        {
            switch (docType)
            {
                case (int)swDocumentTypes_e.swDocPART:
                    return "Pieza";
                case (int)swDocumentTypes_e.swDocASSEMBLY:
                    return "Ensamblaje";
                case (int)swDocumentTypes_e.swDocDRAWING:
                    return "Plano";
                default:
                    return "Documento";
            }
        }

        /// <summary>
        /// Prefers the informational version attribute, then the assembly version, and returns the
        /// bare name without a number when both are missing or reflection throws.
        /// </summary>
        private static string GetProductVersionText()
        {
            try
            {
                var asm = typeof(GltfConverter).Assembly;
                var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                if (info != null && !string.IsNullOrWhiteSpace(info.InformationalVersion))
                    return "DranoNor " + info.InformationalVersion.Trim();

                var version = asm.GetName().Version;
                if (version != null)
                    return "DranoNor " + version;
            }
            catch
            {
            }

            return "DranoNor";
        }

        /// <summary>
        /// The title is HTML-encoded, the Base64 text is inserted as is since its alphabet needs no
        /// escaping, and the annotations pass through the script-tag escaping. The template is read
        /// from disk on every call.
        /// </summary>
        private static string BuildViewerHtml(string title, string glbBase64, string annotationsJson, string viewerAssetsRelativePath)
        {
            var safeTitle = WebUtility.HtmlEncode(title ?? "Web Viewer");
            var annotationsEscaped = EscapeJsonForScriptTag(annotationsJson ?? "{}");
            // Backslashes become forward slashes so the relative path works as a URL in the page.
            var assetsPath = (viewerAssetsRelativePath ?? "./_webviewer_assets").Replace("\\", "/");
            var template = LoadViewerTemplateText();

            return template
                .Replace("__TITLE__", safeTitle)
                .Replace("__VIEWER_ASSETS__", assetsPath)
                .Replace("__GLB_BASE64__", glbBase64 ?? string.Empty)
                .Replace("__ANNOTATIONS_JSON__", annotationsEscaped);
        }

        /// <summary>
        /// Throws FileNotFoundException when the template is missing; TryCreateWebViewerBundle
        /// catches it and returns its message as the error.
        /// </summary>
        private static string LoadViewerTemplateText()
        {
            var pluginDir = Path.GetDirectoryName(typeof(GltfConverter).Assembly.Location) ?? string.Empty;
            var templatePath = Path.Combine(pluginDir, "WebViewerAssets", "viewer-template.html");
            if (!File.Exists(templatePath))
                throw new FileNotFoundException("No se encontro la plantilla del Web Viewer junto al plugin.", templatePath);

            return File.ReadAllText(templatePath, Encoding.UTF8);
        }

        private static string EscapeJsonForScriptTag(string json)
        {
            // A null or empty input becomes an empty JSON object.
            if (string.IsNullOrEmpty(json))
                return "{}";

            // Every "</" sequence is escaped, because the JSON is inlined in a script element and
            // a closing script tag in any letter case inside a property value would end that
            // element early. The "<\/" form still parses as the same JSON string.
            return json.Replace("</", "<\\/");
        }

        /// <summary>
        /// Pairs a component with its ordered children; Children is created with the node and never
        /// replaced, so builders add to it directly.
        /// </summary>
        private sealed class ComponentTreeNode
        {
            public IComponent2 Comp { get; set; }
            public List<ComponentTreeNode> Children { get; } = new List<ComponentTreeNode>();
        }
    }
}
