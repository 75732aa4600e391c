/*
 * Builds the export list's rows from four sources: the active model and its components, the
 * model's and components' drawings, a folder scan, or the documents open in SolidWorks. Each
 * source filters by document type using the form's radio buttons. Rows are always added through
 * AgregarFila, which fixes a seven-column layout: file, configuration, part number, description,
 * save name, source path and output folder. Other methods read this layout by index, such as the
 * FeatureManager ordering and ObtenerRutaSalida. The save name for each row comes from
 * GenerarNombreGuardado, which applies an advanced token template first, then the naming radio
 * buttons. Two separate format lists, for model rows and for drawing-only mode, are read,
 * persisted as CSV and enabled or disabled together by the plans-only mode switch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    public partial class FormExportTool : Form
    {
        /// <summary>
        /// Gives a row its sort position from orderMap, which is keyed by "path|config" or by path
        /// alone, reading the source path from column 5 and the configuration from column 1. Rows
        /// with no source path, or with no match, get 100000 + fallbackIndex, so they land after
        /// any mapped position below 100000 and keep their relative order. For example, for
        /// C:\p\Base.slddrw with an empty configuration, the method tries "C:\p\Base.slddrw|", then
        /// the bare path, then C:\p\Base.sldasm and C:\p\Base.sldprt.
        /// </summary>
        private int ObtenerOrdenFilaSegunFeatureManager(ListViewItem item, Dictionary<string, int> orderMap, int fallbackIndex)
        {
            // The null-conditional makes the Count test false for a null item, so a null item
            // yields empty strings and the fallback position instead of throwing.
            string srcPath = item?.SubItems.Count > 5 ? item.SubItems[5].Text : string.Empty;
            string configName = item?.SubItems.Count > 1 ? (item.SubItems[1].Text ?? string.Empty) : string.Empty;

            if (string.IsNullOrWhiteSpace(srcPath))
                return 100000 + fallbackIndex;

            // The exact configuration key is tried before the bare path, so a part listed under
            // several configurations keeps each configuration's own position.
            string keyCfg = srcPath + "|" + configName;
            if (orderMap.TryGetValue(keyCfg, out int idxCfg))
                return idxCfg;

            if (orderMap.TryGetValue(srcPath, out int idxPath))
                return idxPath;

            // Las filas de plano usan ruta .slddrw: intentar enlazar con componente del ensamblaje.
            if (string.Equals(Path.GetExtension(srcPath), ".slddrw", StringComparison.OrdinalIgnoreCase))
            {
                string asmSameName = Path.ChangeExtension(srcPath, ".sldasm");
                if (orderMap.TryGetValue(asmSameName, out idxPath))
                    return idxPath;

                string prtSameName = Path.ChangeExtension(srcPath, ".sldprt");
                if (orderMap.TryGetValue(prtSameName, out idxPath))
                    return idxPath;
            }

            return 100000 + fallbackIndex;
        }

        private void CargarPlanosModeloActual(ModelDoc2 model)
        {
            if (model == null)
                return;

            string modelPath = model.GetPathName();
            if (string.IsNullOrWhiteSpace(modelPath))
                return;

            int docType = model.GetType();
            // Collects the drawing paths already added, so a component used many times, or one
            // whose drawing equals the top drawing, gives a single row.
            var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (docType == (int)swDocumentTypes_e.swDocDRAWING)
            {
                // A drawing row gets a null sheet name, so its configuration column stays empty.
                AgregarFilaPlano(modelPath, null);
                return;
            }

            if (docType == (int)swDocumentTypes_e.swDocPART)
            {
                if (!rdnSoloEnsamblajes.Checked)
                    BuscarYAgregarPlano(modelPath, added);
                return;
            }

            if (docType != (int)swDocumentTypes_e.swDocASSEMBLY)
                return;

            // Todo/Solo ensamblajes: incluir plano del principal y de componentes.
            if (rdnTodo.Checked || rdnSoloEnsamblajes.Checked)
                BuscarYAgregarPlano(modelPath, added);

            bool onlyTop = rdnSoloSuperior.Checked;
            foreach (Component2 comp in EnumerarComponentesSegunFeatureManager(model, onlyTop))
            {
                // Virtual components, which have no file of their own, are skipped, as are
                // components whose path is missing on disk or whose document is not loaded.
                if (comp == null || comp.IsVirtual) continue;

                string compPath = comp.GetPathName();
                if (string.IsNullOrWhiteSpace(compPath) || !File.Exists(compPath))
                    continue;

                var doc = comp.GetModelDoc2() as ModelDoc2;
                if (doc == null)
                    continue;

                int cType = doc.GetType();
                bool cIsPart = cType == (int)swDocumentTypes_e.swDocPART;
                bool cIsAssy = cType == (int)swDocumentTypes_e.swDocASSEMBLY;

                // In top-level mode only part components contribute drawings; subassembly drawings
                // at that level are not added.
                if (rdnSoloSuperior.Checked)
                {
                    if (!cIsPart)
                        continue;
                }
                else
                {
                    if (rdnSoloPiezas.Checked && !cIsPart)
                        continue;
                    if (rdnSoloEnsamblajes.Checked && !cIsAssy)
                        continue;
                }

                BuscarYAgregarPlano(compPath, added);
            }
        }

        /// <summary>
        /// Adds one row per configuration name of a part. Each row shares the same file, source
        /// path and output folder but has its own part number, description and save name.
        /// </summary>
        private void CargarPieza(ModelDoc2 model)
        {
            // A null cast result means there is no configuration array, and the method adds
            // nothing.
            var cfgNames = model.GetConfigurationNames() as object[];
            if (cfgNames == null) return;
            foreach (var item in cfgNames)
            {
                string cfgName = item.ToString();
                var cfg = model.GetConfigurationByName(cfgName) as Configuration;
                if (cfg == null) continue;

                string pn = ObtenerNumeroPieza(cfg, model);
                string saveName = GenerarNombreGuardado(model, cfgName, cfg);
                string modelPathPieza = model.GetPathName();
                AgregarFila(Path.GetFileName(modelPathPieza),
                            cfgName, pn, cfg.Description, saveName,
                            modelPathPieza,
                            Path.GetDirectoryName(modelPathPieza));
            }
        }

        /// <summary>
        /// Adds a row for the assembly itself in its active configuration, unless "only parts" is
        /// chosen. It then adds one row per distinct component file and referenced configuration,
        /// taken either from the top level or from all levels, depending on onlyTop.
        /// </summary>
        private void CargarEnsamblaje(ModelDoc2 model)
        {
            bool onlyTop   = rdnSoloSuperior.Checked;
            bool onlyParts = rdnSoloPiezas.Checked;
            bool onlyAssys = rdnSoloEnsamblajes.Checked;

            // 1. Documento principal se incluye en Todo, Solo ensamblajes y Solo nivel superior.
            if (rdnTodo.Checked || onlyAssys || onlyTop)
            {
                var cfgR = model.GetActiveConfiguration() as Configuration;
                // With no active configuration, the row still gets added with empty configuration,
                // part number and description, and the save name comes from the document name.
                string cfg = cfgR?.Name ?? string.Empty;
                string pn  = ObtenerNumeroPieza(cfgR, model);
                string sn  = GenerarNombreGuardado(model, cfg, cfgR);
                AgregarFila(Path.GetFileName(model.GetPathName()),
                            cfg, pn, cfgR?.Description ?? string.Empty, sn,
                            model.GetPathName(),
                            Path.GetDirectoryName(model.GetPathName()));
            }

            var assy = model as AssemblyDoc;
            if (assy == null) return;

            // GetComponents(true) returns only top-level components, and false returns every
            // level, so onlyTop alone decides how deep the list goes.
            var comps = assy.GetComponents(onlyTop) as object[];
            if (comps == null) return;

            var addedFilters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var raw in comps)
            {
                var comp = raw as Component2;
                if (comp == null || comp.IsVirtual) continue;

                string path = comp.GetPathName();
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) continue;

                var doc = comp.GetModelDoc2() as ModelDoc2;
                if (doc == null) continue;

                int type = doc.GetType();
                bool isPart = type == (int)swDocumentTypes_e.swDocPART;
                bool isAssy = type == (int)swDocumentTypes_e.swDocASSEMBLY;

                if (onlyParts && !isPart) continue;
                if (onlyAssys && !isAssy) continue;

                string cfg   = comp.ReferencedConfiguration;
                // The "path|config" key matches the key form that
                // ObtenerOrdenFilaSegunFeatureManager looks up first. Two instances of Bolt.sldprt
                // in configuration "M8" give one row, while "M10" gives a second row.
                string key   = path + "|" + cfg;
                if (!addedFilters.Add(key)) continue;

                try
                {
                    var cfgR      = doc.GetConfigurationByName(cfg) as Configuration;
                    string saveName = GenerarNombreGuardado(doc, cfg, cfgR);
                    string pn     = ObtenerNumeroPieza(cfgR, doc);
                    AgregarFila(Path.GetFileName(path),
                                cfg, pn, cfgR?.Description ?? string.Empty,
                                saveName, path, Path.GetDirectoryName(path));
                }
                catch { }
            }
        }

        /// <summary>
        /// Lists files from the folder in txtCarpeta by extension, optionally including subfolders.
        /// Each file becomes a row with empty configuration, part number and description, a save
        /// name equal to the file name without extension, and an output folder equal to the file's
        /// own folder.
        /// </summary>
        private void CargarCarpeta()
        {
            string folder = txtCarpeta.Text.Trim();
            // An invalid folder, including an empty text box, only sets a status message and
            // leaves the list unchanged.
            if (!System.IO.Directory.Exists(folder)) { SetStatus("Carpeta no valida."); return; }

            var opt        = chkSubcarpetas.Checked ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            bool wantAssemblies = rdnEnsamblajesYPiezasCarpeta.Checked || rdnSoloEnsamblajesCarpeta.Checked;
            bool wantParts = rdnEnsamblajesYPiezasCarpeta.Checked || rdnSoloPiezasCarpeta.Checked;
            bool wantDrawings = rdnSoloDibujosCarpeta != null && rdnSoloDibujosCarpeta.Checked;

            // The case-insensitive set keeps a file from being added twice when the patterns or
            // subfolder scans overlap.
            var filesUnique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (wantParts)
            {
                foreach (var f in EnumerarArchivosSeguros(folder, "*.sldprt", opt))
                    filesUnique.Add(f);
            }

            if (wantAssemblies)
            {
                foreach (var f in EnumerarArchivosSeguros(folder, "*.sldasm", opt))
                    filesUnique.Add(f);
            }

            if (wantDrawings)
            {
                foreach (var f in EnumerarArchivosSeguros(folder, "*.slddrw", opt))
                    filesUnique.Add(f);
            }

            foreach (var f in filesUnique)
                AgregarFila(Path.GetFileName(f), string.Empty, string.Empty, string.Empty,
                            Path.GetFileNameWithoutExtension(f), f,
                            Path.GetDirectoryName(f));
        }

        /// <summary>
        /// Returns the files matching one pattern, minus temporary and hidden files. ToArray runs
        /// the filter inside the try block. With AllDirectories, one inaccessible subfolder makes
        /// GetFiles throw, so the whole pattern returns no files at all.
        /// </summary>
        private IEnumerable<string> EnumerarArchivosSeguros(string carpeta, string patron, SearchOption opt)
        {
            try
            {
                return Directory.GetFiles(carpeta, patron, opt)
                    .Where(p => !EsArchivoTemporalSolidWorks(p))
                    .ToArray();
            }
            catch
            {
                return new string[0];
            }
        }

        /// <summary>
        /// Evita documentos temporales/autorecuperación (SWX, ~$...) en rutas externas.
        /// </summary>
        private bool EsArchivoTemporalSolidWorks(string path)
        {
            // Empty paths count as temporary, so they are dropped rather than listed.
            if (string.IsNullOrWhiteSpace(path)) return true;

            string name = Path.GetFileName(path);
            if (string.IsNullOrWhiteSpace(name)) return true;

            // Lower-casing makes the prefix and substring tests case-insensitive. For example,
            // "SWX0042.SLDPRT" and "~$Base.sldasm" are both rejected.
            string n = name.ToLowerInvariant();

            // Temporales y journals típicos
            if (n.StartsWith("~$") || n.StartsWith("swx") || n.Contains("autorecover") || n.Contains("auto-recover") || n.Contains("swxjrnl"))
                return true;

            // Si está marcado como oculto del sistema, también lo omitimos
            try
            {
                // If the attributes can't be read, the file is kept, because the catch falls
                // through to return false.
                FileAttributes attrs = File.GetAttributes(path);
                if ((attrs & FileAttributes.Hidden) == FileAttributes.Hidden ||
                    (attrs & FileAttributes.System) == FileAttributes.System ||
                    (attrs & FileAttributes.Temporary) == FileAttributes.Temporary)
                {
                    return true;
                }
            }
            catch { }

            return false;
        }

        private void CargarDocumentosAbiertos()
        {
            if (SwApp == null) return;
            var docs = SwApp.GetDocuments() as object[];
            if (docs == null) return;

            foreach (var d in docs)
            {
                var doc = d as ModelDoc2;
                if (doc == null) continue;

                string path = doc.GetPathName();
                // Documents that were never saved have no path and are skipped.
                if (string.IsNullOrEmpty(path)) continue;

                int type  = doc.GetType();
                bool isP  = type == (int)swDocumentTypes_e.swDocPART;
                bool isA  = type == (int)swDocumentTypes_e.swDocASSEMBLY;
                bool isD  = type == (int)swDocumentTypes_e.swDocDRAWING;

                if (rdnTodoDA.Checked && !isP && !isA) continue;
                if (rdnSoloPiezasDA.Checked && !isP) continue;
                if (rdnSoloEnsamblajesDA.Checked && !isA) continue;
                // The null check allows this form to run when the "only drawings" option for open
                // documents does not exist.
                if (rdnSoloPlanosDA != null && rdnSoloPlanosDA.Checked && !isD) continue;

                var cfgR  = doc.GetActiveConfiguration() as Configuration;
                string cfg = cfgR?.Name ?? string.Empty;
                string sn  = GenerarNombreGuardado(doc, cfg, cfgR);
                string pn  = ObtenerNumeroPieza(cfgR, doc);
                AgregarFila(Path.GetFileName(path), cfg, pn,
                            cfgR?.Description ?? string.Empty, sn, path,
                            Path.GetDirectoryName(path));
            }
        }

        /// <summary>
        /// Adds the drawing with the model's base name when it exists on disk, with no duplicate
        /// check.
        /// </summary>
        private void BuscarYAgregarPlano(string modelPath)
        {
            if (string.IsNullOrWhiteSpace(modelPath)) return;
            string drawPath = Path.ChangeExtension(modelPath, ".slddrw");
            if (!File.Exists(drawPath)) return;
            AgregarFilaPlano(drawPath, null);
        }

        /// <summary>
        /// Same as the overload above, but it skips drawings already in the set. A null set
        /// disables that check, and every drawing found is added.
        /// </summary>
        private void BuscarYAgregarPlano(string modelPath, HashSet<string> drawings)
        {
            if (string.IsNullOrWhiteSpace(modelPath)) return;
            string drawPath = Path.ChangeExtension(modelPath, ".slddrw");
            if (!File.Exists(drawPath)) return;
            if (drawings == null || drawings.Add(drawPath))
                AgregarFilaPlano(drawPath, null);
        }

        /// <summary>
        /// Drawing rows have no part number or description. Their save name is the drawing's base
        /// name, and their output folder is the drawing's own folder.
        /// </summary>
        private void AgregarFilaPlano(string drawPath, string sheetName)
        {
            string bn = Path.GetFileNameWithoutExtension(drawPath);
            AgregarFila(Path.GetFileName(drawPath),
                        sheetName ?? string.Empty,
                        string.Empty,
                        string.Empty,
                        bn, drawPath, Path.GetDirectoryName(drawPath));
        }

        /// <summary>
        /// Appends one checked row with the normal colours. The order of the SubItems.Add calls
        /// fixes the column indexes used elsewhere: 5 for the source path and 6 for the output
        /// folder. Null values become empty strings.
        /// </summary>
        private void AgregarFila(string filename, string config, string partnum,
                                  string desc, string saveName,
                                  string srcPath, string savePath)
        {
            var item = new ListViewItem(filename);
            item.SubItems.Add(config   ?? string.Empty);
            item.SubItems.Add(partnum  ?? string.Empty);
            item.SubItems.Add(desc     ?? string.Empty);
            // The save name is sanitized with the file's base name as the fallback.
            item.SubItems.Add(SanitizarNombreArchivo(saveName, Path.GetFileNameWithoutExtension(filename)));
            item.SubItems.Add(srcPath  ?? string.Empty);
            item.SubItems.Add(savePath ?? string.Empty);
            item.Checked = true;
            item.BackColor = RowColorNormal;
            item.ForeColor = RowTextNormal;
            lvExport.Items.Add(item);
        }

        /// <summary>
        /// Computes the part number from the configuration's BOM part-number source. A missing
        /// configuration or model, or any exception from the API, gives an empty string rather than
        /// an error.
        /// </summary>
        private string ObtenerNumeroPieza(Configuration config, ModelDoc2 model)
        {
            if (config == null || model == null) return string.Empty;
            try
            {
                // The cases follow the BOMPartNoSource values: 1 configuration name, 2 document
                // name, 3 parent configuration name, 4 user-specified name. Any other value gives
                // an empty result.
                switch (config.BOMPartNoSource)
                {
                    case 1: return config.Name;
                    case 2: return Path.GetFileNameWithoutExtension(model.GetPathName());
                    case 3: { var p = config.GetParent(); return (p as Configuration)?.Name ?? string.Empty; }
                    case 4: return config.AlternateName ?? string.Empty;
                    default: return string.Empty;
                }
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Chooses a save name in priority order. First comes the advanced template, when it is
        /// enabled and produces text. Then come the naming radio buttons. Last comes the document's
        /// base name. Every result is passed through SanitizarNombreArchivo, with the base name as
        /// its fallback.
        /// </summary>
        private string GenerarNombreGuardado(ModelDoc2 model, string configName, Configuration config)
        {
            // Without a model the name is "export", and no sanitizing is done.
            if (model == null) return "export";

            string baseName = Path.GetFileNameWithoutExtension(model.GetPathName());

            if (_useAdvancedRenameTemplate && !string.IsNullOrWhiteSpace(_advancedRenameTemplate))
            {
                string template = _advancedRenameTemplate;
                string sourcePath = model.GetPathName();
                string cfgName = configName;
                string partNumber = ObtenerNumeroPieza(config, model);
                string description = config?.Description ?? string.Empty;
                string baseFallback = baseName;
                // The base name is passed both as the fallback and as the current save name, so a
                // {SaveName} token here resolves to the document's base name.
                string preview = ResolverPlantillaNombre(template, sourcePath, cfgName, partNumber, description, baseFallback, baseFallback);
                if (!string.IsNullOrWhiteSpace(preview))
                    return SanitizarNombreArchivo(preview, baseName);
            }

            if (rdnNombreDoc.Checked)
                return SanitizarNombreArchivo(baseName, baseName);

            if (rdnNombreDocConfig.Checked)
            {
                // For example, Base.sldprt with configuration "Long" becomes "Base-Long". An empty
                // configuration name gives just "Base".
                string n = string.IsNullOrEmpty(configName) ? baseName : baseName + "-" + configName;
                return SanitizarNombreArchivo(n, baseName);
            }

            if (rdnNumeroPieza.Checked)
            {
                string pn = ObtenerNumeroPieza(config, model);
                // An empty part number falls back to the base name.
                return SanitizarNombreArchivo(string.IsNullOrEmpty(pn) ? baseName : pn, baseName);
            }

            if (rdnPersonalizado.Checked)
            {
                string propName = txtPropiedad.Text.Trim();
                if (!string.IsNullOrEmpty(propName))
                {
                    try
                    {
                        // The configuration's own property manager is used. If the property is
                        // missing or the read fails, the name falls through to the base name
                        // below.
                        var cpm = model.Extension.get_CustomPropertyManager(configName);
                        string resolvedVal = string.Empty, valOut = string.Empty;
                        cpm.Get4(propName, false, out resolvedVal, out valOut);
                        if (!string.IsNullOrEmpty(valOut)) return SanitizarNombreArchivo(valOut, baseName);
                        if (!string.IsNullOrEmpty(resolvedVal)) return SanitizarNombreArchivo(resolvedVal, baseName);
                    }
                    catch { }
                }
            }

            return SanitizarNombreArchivo(baseName, baseName);
        }

        /// <summary>
        /// Expands {token} placeholders from left to right, copying all other characters. For
        /// example, "{FileName}_{ConfigName}_{Date}" with base name "Base" and configuration "Long"
        /// gives "Base_Long_" followed by the current date as yyyyMMdd. A result that is empty
        /// after trimming falls back to the base name.
        /// </summary>
        private string ResolverPlantillaNombre(
            string template,
            string sourcePath,
            string configName,
            string partNumber,
            string description,
            string fallback,
            string currentSaveName)
        {
            if (string.IsNullOrWhiteSpace(template))
                return fallback;

            string baseName = string.IsNullOrWhiteSpace(fallback)
                ? Path.GetFileNameWithoutExtension(sourcePath)
                : fallback;

            var sb = new System.Text.StringBuilder(template.Length + 24);
            for (int i = 0; i < template.Length; i++)
            {
                char c = template[i];
                if (c == '{')
                {
                    // The closing brace must come after at least one character. "{}" and an
                    // unclosed "{" are copied literally, and the loop then copies the following
                    // characters one by one.
                    int end = template.IndexOf('}', i + 1);
                    if (end > i + 1)
                    {
                        string token = template.Substring(i + 1, end - i - 1).Trim();
                        sb.Append(ResolverTokenPlantilla(
                            token,
                            sourcePath,
                            configName,
                            partNumber,
                            description,
                            baseName,
                            currentSaveName));
                        // Jumping the index to the closing brace skips the token text, and the
                        // loop's i++ resumes after it.
                        i = end;
                        continue;
                    }
                }

                sb.Append(c);
            }

            var result = sb.ToString().Trim();
            return string.IsNullOrWhiteSpace(result) ? baseName : result;
        }

        /// <summary>
        /// Maps one token name, matched without regard to case, to its value. Sheet is treated as a
        /// synonym of ConfigName, because drawing rows carry their sheet in the configuration slot.
        /// Ext gives the upper-case extension without a dot, such as "SLDPRT". An unknown token is
        /// returned as its own text, so "{Rev}" becomes "Rev".
        /// </summary>
        private string ResolverTokenPlantilla(
            string token,
            string sourcePath,
            string configName,
            string partNumber,
            string description,
            string baseName,
            string currentSaveName)
        {
            if (string.IsNullOrWhiteSpace(token))
                return string.Empty;

            string t = token.Trim();
            if (string.Equals(t, "FileName", StringComparison.OrdinalIgnoreCase))
                return baseName ?? string.Empty;

            if (string.Equals(t, "ConfigName", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(t, "Sheet", StringComparison.OrdinalIgnoreCase))
                return configName ?? string.Empty;

            if (string.Equals(t, "PartNumber", StringComparison.OrdinalIgnoreCase))
                return partNumber ?? string.Empty;

            if (string.Equals(t, "Description", StringComparison.OrdinalIgnoreCase))
                return description ?? string.Empty;

            if (string.Equals(t, "SaveName", StringComparison.OrdinalIgnoreCase))
                return currentSaveName ?? string.Empty;

            if (string.Equals(t, "Date", StringComparison.OrdinalIgnoreCase))
                return DateTime.Now.ToString("yyyyMMdd");

            if (string.Equals(t, "Time", StringComparison.OrdinalIgnoreCase))
                return DateTime.Now.ToString("HHmmss");

            if (string.Equals(t, "Ext", StringComparison.OrdinalIgnoreCase))
                return (Path.GetExtension(sourcePath) ?? string.Empty).TrimStart('.').ToUpperInvariant();

            if (t.StartsWith("Prop:", StringComparison.OrdinalIgnoreCase))
            {
                // "Prop:" is 5 characters and "CfgProp:" is 8, so these substrings keep only the
                // property name. For example, "Prop: Material" reads "Material".
                string propName = t.Substring(5).Trim();
                return LeerPropiedadPersonalizada(sourcePath, configName, propName, false);
            }

            if (t.StartsWith("CfgProp:", StringComparison.OrdinalIgnoreCase))
            {
                string propName = t.Substring(8).Trim();
                return LeerPropiedadPersonalizada(sourcePath, configName, propName, true);
            }

            // Permite plantillas simples con tokens en formato libre {NombreLibre}
            return t;
        }

        /// <summary>
        /// Reads a custom property from the file at sourcePath, using the document already open
        /// when ObtenerModeloAbierto finds it. Otherwise the file is opened silently and closed
        /// again in the finally block. Only documents opened by this call are closed, so files the
        /// user has open stay open. Any unreadable case gives an empty string.
        /// </summary>
        private string LeerPropiedadPersonalizada(string sourcePath, string configName, string propName, bool forceConfig)
        {
            if (string.IsNullOrWhiteSpace(sourcePath) || string.IsNullOrWhiteSpace(propName) || !System.IO.File.Exists(sourcePath) || SwApp == null)
                return string.Empty;

            ModelDoc2 model = ObtenerModeloAbierto(sourcePath);
            bool openedByUs = false;
            if (model == null)
            {
                int docType = ObtenerTipoDocumentoDesdeRuta(sourcePath);
                // A path whose document type can't be determined is not opened.
                if (docType == (int)swDocumentTypes_e.swDocNONE)
                    return string.Empty;

                int err = 0;
                int warn = 0;
                try
                {
                    model = SwApp.OpenDoc6(sourcePath, docType, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, string.Empty, ref err, ref warn);
                    openedByUs = model != null;
                }
                catch { model = null; }
            }

            if (model == null)
                return string.Empty;

            try
            {
                string value = string.Empty;

                // Modo normal: primero a nivel de documento, luego por configuración.
                // Modo forzado: solo configuración.
                if (!forceConfig)
                {
                    // In normal mode the document-level property wins over the configuration's. An
                    // empty configuration name here selects the document-level property manager.
                    value = LeerValorDePropiedad(model, string.Empty, propName);
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }

                if (!string.IsNullOrWhiteSpace(configName))
                {
                    value = LeerValorDePropiedad(model, configName, propName);
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }

                if (forceConfig)
                    return string.Empty;

                // En modo normal, si no hubo match por config, permitimos caer a propiedades originales.
                return LeerValorDePropiedad(model, string.Empty, propName);
            }
            finally
            {
                if (openedByUs)
                {
                    try { SwApp.CloseDoc(model.GetTitle()); } catch { }
                }
            }
        }

        /// <summary>
        /// Reads one property through the manager for configName, with caching disabled. By Get4's
        /// parameter order, valOut receives the resolved value and resolvedVal receives the raw
        /// text. This means an evaluated value is preferred and the raw expression is the fallback.
        /// Both are trimmed, and missing or failing reads give an empty string.
        /// </summary>
        private string LeerValorDePropiedad(ModelDoc2 model, string configName, string propName)
        {
            try
            {
                var cpm = model.Extension.get_CustomPropertyManager(configName);
                if (cpm == null) return string.Empty;

                string resolvedVal = string.Empty;
                string valOut = string.Empty;
                cpm.Get4(propName, false, out resolvedVal, out valOut);

                if (!string.IsNullOrWhiteSpace(valOut)) return valOut.Trim();
                if (!string.IsNullOrWhiteSpace(resolvedVal)) return resolvedVal.Trim();
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// Chooses the output folder. The custom path is used when that option is selected and the
        /// path is not blank. Otherwise the row's column 6 is used, and then the folder of the
        /// row's source path in column 5. The direct indexing expects rows built by AgregarFila.
        /// </summary>
        private string ObtenerRutaSalida(ListViewItem item)
        {
            if (rdnRutaPersonalizada.Checked)
            {
                string custom = txtRutaSalida.Text.Trim();
                if (!string.IsNullOrWhiteSpace(custom)) return custom;
            }
            string col  = item.SubItems[6].Text;
            if (!string.IsNullOrWhiteSpace(col)) return col;
            return Path.GetDirectoryName(item.SubItems[5].Text);
        }

        /// <summary>
        /// Lists the extensions of the checked model-export boxes, in a fixed order. GLB and GLTF
        /// are null-checked, so they are optional controls.
        /// </summary>
        private List<string> ObtenerFormatos()
        {
            var list = new List<string>();
            if (chkPDF.Checked)      list.Add(".pdf");
            if (chk3DPDF.Checked)    list.Add(".3dpdf");
            if (chkSTEP.Checked)     list.Add(".step");
            if (chkIGES.Checked)     list.Add(".igs");
            if (chkSTL.Checked)      list.Add(".stl");
            if (chk3MF.Checked)      list.Add(".3mf");
            if (chkEDrw.Checked)     list.Add(".e*");
            if (chkParasolid.Checked) list.Add(".x_t");
            if (chkAcis.Checked)     list.Add(".sat");
            if (chkJPEG.Checked)     list.Add(".jpg");
            if (chkBMP.Checked)      list.Add(".bmp");
            if (_chkGLB != null && _chkGLB.Checked)     list.Add(".glb");
            if (_chkGLTF != null && _chkGLTF.Checked)   list.Add(".gltf");
            // Distinct keeps the first occurrence of each extension, so the checkbox order is
            // kept.
            return list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Formatos válidos solo para filas tipo plano (.slddrw).
        /// GLB/GLTF/STEP/STL y similares serían absurdos aquí.
        /// </summary>
        private List<string> ObtenerFormatosSoloPlanos()
        {
            var list = new List<string>();
            if (_chkPlanoPdf != null && _chkPlanoPdf.Checked) list.Add(".pdf");
            if (_chkPlanoEDrw != null && _chkPlanoEDrw.Checked) list.Add(".e*");
            if (_chkPlanoJpg != null && _chkPlanoJpg.Checked) list.Add(".jpg");
            if (_chkPlanoDwg != null && _chkPlanoDwg.Checked) list.Add(".dwg");
            if (_chkPlanoDxf != null && _chkPlanoDxf.Checked) list.Add(".dxf");
            return list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// CSV de formatos solo-planos en formato canónico (sin mayúsculas adicionales),
        /// usado para persistir en colecciones de plantillas ensamblaje/pieza.
        /// </summary>
        private string ObtenerFormatosSoloPlanosCsv()
        {
            // For example, with PDF and DXF checked, the result is ".pdf,.dxf". It is the format
            // that AplicarFormatosSoloPlanosDesdeCsv reads back.
            return string.Join(",", ObtenerFormatosSoloPlanos());
        }

        /// <summary>
        /// Restaura el estado de los checkboxes de la sección plano desde CSV persistido.
        /// </summary>
        private void AplicarFormatosSoloPlanosDesdeCsv(string csv)
        {
            // Entries are trimmed and compared without regard to case, so " .PDF " still checks
            // the PDF box. Unknown entries are ignored.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (!string.IsNullOrWhiteSpace(csv))
            {
                foreach (var part in csv.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries))
                    set.Add(part.Trim());
            }

            // Each box is set from the set, so a null or empty CSV unchecks all five drawing
            // formats.
            if (_chkPlanoPdf != null) _chkPlanoPdf.Checked = set.Contains(".pdf");
            if (_chkPlanoEDrw != null) _chkPlanoEDrw.Checked = set.Contains(".e*");
            if (_chkPlanoJpg != null) _chkPlanoJpg.Checked = set.Contains(".jpg");
            if (_chkPlanoDwg != null) _chkPlanoDwg.Checked = set.Contains(".dwg");
            if (_chkPlanoDxf != null) _chkPlanoDxf.Checked = set.Contains(".dxf");
        }

        /// <summary>
        /// Alterna dependencia entre los paneles de formatos:
        /// - Modo normal: se ve y usa el panel de modelo 3D.
        /// - Modo solo planos: se ve y usa el panel de planos.
        /// El panel no usado queda visible pero deshabilitado (gris).
        /// </summary>
        private void ActualizarVisibilidadFormatosPlano()
        {
            // The model and drawing format panels are mutually exclusive. Both stay visible, and
            // only the one matching the current mode is enabled.
            bool isJustPlans = EstaActivoModoSoloPlanos();

            if (panelFormatosModelo != null)
                panelFormatosModelo.Visible = true;
            if (_panelSoloPlanos != null)
                _panelSoloPlanos.Visible = true;

            if (panelFormatosModelo != null)
                panelFormatosModelo.Enabled = !isJustPlans;
            if (_panelSoloPlanos != null)
                _panelSoloPlanos.Enabled = isJustPlans;

            // Marca explícita: plan solo formatos.
            if (_chkPlanoPdf != null) _chkPlanoPdf.Enabled = isJustPlans;
            if (_chkPlanoEDrw != null) _chkPlanoEDrw.Enabled = isJustPlans;
            if (_chkPlanoJpg != null) _chkPlanoJpg.Enabled = isJustPlans;
            if (_chkPlanoDwg != null) _chkPlanoDwg.Enabled = isJustPlans;
            if (_chkPlanoDxf != null) _chkPlanoDxf.Enabled = isJustPlans;

            HabilitarFormatosGenerales(!isJustPlans);
        }

        /// <summary>
        /// Determina si la sesión está en modo "solo planos" a partir de las opciones activas.
        /// Checkbox grande (chkIncluyePlanos) = fuente de verdad del modo plano.
        /// Patrón que evita confusiones cuando radio de "Todo" está marcado.
        /// </summary>
        private bool EstaActivoModoSoloPlanos()
        {
            // The first selected source decides the mode. For the current model, the
            // include-drawings box decides. For a folder, "only drawings" decides. For open
            // documents, "only drawings" decides. Any other source means normal mode.
            if (rdnModeloActual != null && rdnModeloActual.Checked)
                return chkIncluyePlanos != null && chkIncluyePlanos.Checked;

            if (rdnCarpeta != null && rdnCarpeta.Checked)
                return rdnSoloDibujosCarpeta != null && rdnSoloDibujosCarpeta.Checked;

            if (rdnDocsAbiertos != null && rdnDocsAbiertos.Checked)
                return rdnSoloPlanosDA != null && rdnSoloPlanosDA.Checked;

            return false;
        }

        /// <summary>
        /// Enables or disables the model-export format boxes. GLB and GLTF can be enabled only when
        /// _swMajorVersion is at least 32.
        /// </summary>
        private void HabilitarFormatosGenerales(bool enabled)
        {
            if (chkPDF != null)      chkPDF.Enabled = enabled;
            if (chk3DPDF != null)    chk3DPDF.Enabled = enabled;
            if (chkSTEP != null)     chkSTEP.Enabled = enabled;
            if (chkIGES != null)     chkIGES.Enabled = enabled;
            if (chkSTL != null)      chkSTL.Enabled = enabled;
            if (chk3MF != null)      chk3MF.Enabled = enabled;
            if (chkEDrw != null)     chkEDrw.Enabled = enabled;
            if (chkParasolid != null) chkParasolid.Enabled = enabled;
            if (chkAcis != null)     chkAcis.Enabled = enabled;
            if (chkJPEG != null)     chkJPEG.Enabled = enabled;
            if (chkBMP != null)      chkBMP.Enabled = enabled;
            if (_chkGLB != null)     _chkGLB.Enabled = enabled && _swMajorVersion >= 32;
            if (_chkGLTF != null)    _chkGLTF.Enabled = enabled && _swMajorVersion >= 32;

            // The model panel's DXF and DWG boxes are always unchecked, disabled and hidden,
            // whatever the value of enabled. DXF and DWG can therefore only be chosen through the
            // drawing-format panel.
            if (chkDXF != null)
            {
                chkDXF.Checked = false;
                chkDXF.Enabled = false;
                chkDXF.Visible = false;
            }
            if (chkDWG != null)
            {
                chkDWG.Checked = false;
                chkDWG.Enabled = false;
                chkDWG.Visible = false;
            }
        }
    }
}
