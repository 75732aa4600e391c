/*
 * Exposes the SolidWorks interop object model to a JSON-driven caller through reflection, in two
 * steps: catalog, then invoke. Catalog lists the members of one API type, leaves out names on a
 * blocklist, and records them as single-use evidence under a token that expires after ten minutes.
 * Invoke must present that token, and the member, mode and signature it asks for must be ones the
 * token credits. A target is either a named root resolved against the active document or an opaque
 * handle that PackValue created for a returned object. RefreshContext empties both the handle and
 * token tables whenever the active document's identity string changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;

namespace GarsaLor
{
    /// <summary>
    /// Puente controlado al mundo de un add-in nativo de SolidWorks. Este es el puente /api:
    /// le da al agente casi toda la API expuesta por SolidWorks, pero con invocación por nombre,
    /// conversión tolerante, handles opacos, catálogos acotados y un bloqueo explícito sobre
    /// operaciones permanentemente ambiguas o peligrosas.
    /// </summary>
    internal sealed class SolidWorksApiBridge
    {
        /// <summary>
        /// Called afresh on every operation instead of being cached, so each request sees the
        /// application object the host currently supplies. A null result is reported as "not
        /// connected" when a target is resolved.
        /// </summary>
        private readonly Func<SolidWorks.Interop.sldworks.SldWorks> _swProvider;
        /// <summary>
        /// Keys are ids such as "h1" or "h2", compared case-insensitively, so "handle:H2" finds the
        /// same entry as "handle:h2".
        /// </summary>
        private readonly Dictionary<string, ApiHandle> _handles = new Dictionary<string, ApiHandle>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps each catalog token to the members it credits. Entries are removed when used, when
        /// they expire, when the document context changes, or when the table is full and a new
        /// token needs room.
        /// </summary>
        private readonly Dictionary<string, ApiCatalogEvidence> _catalogEvidence = new Dictionary<string, ApiCatalogEvidence>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Evidence older than this is purged by RefreshContext and rejected by
        /// TryResolveCatalogEvidence. Catalog also reports creation time plus this value as the
        /// expiry sent to the caller.
        /// </summary>
        private static readonly TimeSpan CatalogEvidenceLifetime = TimeSpan.FromMinutes(10);
        /// <summary>
        /// These are the only expected_effect values Invoke accepts, and an empty or unknown value
        /// is rejected. Beyond the mode rules in Invoke, the value is only echoed back in the
        /// result.
        /// </summary>
        private static readonly HashSet<string> SupportedExpectedEffects = new HashSet<string>(new[]
        {
            "none", "document", "sketch", "selection", "feature", "body"
        }, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts empty, so the first RefreshContext always sees a different identity and stores
        /// the real one.
        /// </summary>
        private string _contextIdentity = "";
        /// <summary>
        /// Pre-incremented, so the first handle is "h1". It is not reset when the context changes,
        /// so an id is never handed out twice during the bridge's lifetime.
        /// </summary>
        private int _nextHandleId;
        /// <summary>
        /// Same numbering scheme as handle ids, used as the "cN" part of each catalog token.
        /// </summary>
        private int _nextCatalogEvidenceId;

        // Assembly que contiene SldWorks y sus dependencias COM/interop.
        private static readonly Assembly SldWorksAssembly = typeof(SolidWorks.Interop.sldworks.SldWorks).Assembly;
        private static readonly Assembly SwConstAssembly = typeof(SolidWorks.Interop.swconst.swDocumentTypes_e).Assembly;
        /// <summary>
        /// May be null when the file is not found. ApiAssemblies then yields only the two other
        /// assemblies.
        /// </summary>
        private static readonly Assembly SwCommandsAssembly = LoadOptionalAssembly("SolidWorks.Interop.swcommands.dll");
        /// <summary>
        /// Keys are the static target names listed by GetTargets. Values are also consulted first
        /// by ResolveBestApiType when it picks an API type for a returned object. TryResolveTarget
        /// maps the same names through its own switch, so a new root must be added in both places.
        /// </summary>
        private static readonly Dictionary<string, Type> RootInterfaceTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "sw", typeof(SolidWorks.Interop.sldworks.ISldWorks) },
            { "app", typeof(SolidWorks.Interop.sldworks.ISldWorks) },
            { "activeDoc", typeof(SolidWorks.Interop.sldworks.IModelDoc2) },
            { "model", typeof(SolidWorks.Interop.sldworks.IModelDoc2) },
            { "extension", typeof(SolidWorks.Interop.sldworks.IModelDocExtension) },
            { "featureManager", typeof(SolidWorks.Interop.sldworks.IFeatureManager) },
            { "sketchManager", typeof(SolidWorks.Interop.sldworks.ISketchManager) },
            { "selectionManager", typeof(SolidWorks.Interop.sldworks.ISelectionMgr) },
            { "part", typeof(SolidWorks.Interop.sldworks.IPartDoc) },
            { "assembly", typeof(SolidWorks.Interop.sldworks.IAssemblyDoc) },
            { "drawing", typeof(SolidWorks.Interop.sldworks.IDrawingDoc) }
        };

        /// <summary>
        /// A member whose name starts with any of these, ignoring case, is blocked. For example,
        /// every member beginning with "Save" is blocked, whatever follows.
        /// </summary>
        private static readonly string[] DangerousMemberPrefixes = new[]
        {
            "RunMacro", "RunAttachedMacro", "RunJournal", "RunCommand",
            "ExitApp", "CloseAllDocuments", "CloseDoc", "QuitDoc",
            "Delete", "Save", "OpenDoc", "LoadFile", "NewDocument",
            "CreateNewDocument", "LoadAddIn", "UnloadAddIn", "ReplaceReferencedDocument",
            "ReplaceComponent", "AddComponent", "CopyDocument", "PackAndGo", "ClearUndoList",
            "EditUndo", "EditRedo", "FileReload", "ReloadOrReplace", "SetUserPreference",
            "SetSystemOption", "SetCurrentWorkingDirectory", "SetComponentSuppression",
            "DraftXpertRemove", "Suppress", "Unsuppress", "Remove"
        };

        /// <summary>
        /// Blocked only on an exact, case-insensitive match, so a longer name like "Closed…" is not
        /// caught by this set. Prefixed names like "CloseDoc" are caught by the prefix list
        /// instead.
        /// </summary>
        private static readonly HashSet<string> DangerousMemberNames = new HashSet<string>(new[] { "Close", "Quit", "Undo", "Redo" }, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Matched anywhere in the name, ignoring case. A name like "XDeleteY" is blocked even
        /// though it neither starts with nor equals a listed word.
        /// </summary>
        private static readonly string[] DangerousMemberFragments = new[]
        {
            "Delete", "Undo", "Redo", "Reload", "Dissolve", "Remove", "Suppress", "Replace",
            "Save", "RunMacro", "FromFile", "CurveFile", "DwgOrDxfFile", "Download", "Upload", "Import"
        };

        public SolidWorksApiBridge(Func<SolidWorks.Interop.sldworks.SldWorks> swProvider)
        {
            // The provider is required up front. Every later resolution calls it, so a null
            // provider would fail on first use.
            _swProvider = swProvider ?? throw new ArgumentNullException(nameof(swProvider));
        }

        public object GetTargets()
        {
            // Refreshing first means the handles listed below belong to the current document; a
            // document switch has already cleared any stale ones.
            RefreshContext();
            var sw = _swProvider();
            // A missing application or a non-model active document both yield null here, which is
            // reported as active_doc = null.
            var model = sw?.ActiveDoc as SolidWorks.Interop.sldworks.ModelDoc2;
            return Ok(new
            {
                static_targets = RootInterfaceTypes.Keys.ToArray(),
                active_doc = model == null ? null : new
                {
                    title = Safe(() => model.GetTitle()),
                    path = Safe(() => model.GetPathName()),
                    model_type = Safe(() => model.GetType())
                },
                handles = _handles.Select(kv => new { handle = kv.Key, api_type = kv.Value.ApiType.FullName, summary = kv.Value.Summary }).ToArray()
            });
        }

        public object Catalog(JObject args)
        {
            RefreshContext();
            // S may return null for a JSON null value, so "?? \"\"" keeps Trim from throwing.
            string query = (S(args, "query", "") ?? "").Trim();
            string exactType = (S(args, "type", "") ?? "").Trim();
            string kind = (S(args, "kind", "") ?? "").Trim().ToLowerInvariant();
            // Clamps the requested limit to 1..80, defaulting to 30. For example, limit 0 becomes
            // 1, limit 200 becomes 80, and a missing limit gives 30.
            int limit = Math.Max(1, Math.Min(80, I(args, "limit", 30)));
            // Both an exact type name and a query are mandatory; an empty query, which Matches
            // would treat as "everything", is refused here.
            if (string.IsNullOrWhiteSpace(exactType) || string.IsNullOrWhiteSpace(query))
                return Error("sw_api_catalog requiere type y query exactos.");
            // Singular and plural spellings are both accepted; GetMembers understands either.
            if (kind != "method" && kind != "methods" && kind != "property" && kind != "properties")
                return Error("sw_api_catalog requiere kind=methods o kind=properties.");

            if (!string.IsNullOrWhiteSpace(exactType))
            {
                // FindApiType also accepts a short name and tries an "I" prefix, so the type
                // reported back may be named differently from what was asked.
                var t = FindApiType(exactType);
                if (t == null) return Error("No se encontro el tipo API: " + exactType);
                var members = GetMembers(t, query, kind, limit).ToArray();
                // Evidence is stored only when members were found. For an enum type, the value
                // descriptors lack kind and signature, so StoreCatalogEvidence returns null and
                // chainable is false.
                var evidence = members.Length == 0 ? null : StoreCatalogEvidence(t, members);
                return Ok(new
                {
                    type = t.FullName,
                    members,
                    catalog_token = evidence?.Token,
                    catalog_expires_utc = evidence?.CreatedAtUtc.Add(CatalogEvidenceLifetime),
                    chainable = evidence != null
                });
            }

            var q = query;
            var items = GetApiTypes()
                .Where(t => Matches(t.FullName, q) || Matches(t.Name, q))
                .OrderBy(t => t.FullName)
                .Take(limit)
                .Select(t => new
                {
                    type = t.FullName,
                    kind = t.IsEnum ? "enum" : (t.IsInterface ? "interface" : "class"),
                    members = t.IsEnum ? null : GetMembers(t, "", kind, 8).ToArray(),
                    enum_values = t.IsEnum ? GetEnumValues(t, 20).ToArray() : null
                })
                .ToArray();
            return Ok(new { query = query, items = items });
        }

        public object Invoke(JObject args)
        {
            RefreshContext();
            string target = (S(args, "target", "") ?? "").Trim();
            string member = (S(args, "member", "") ?? "").Trim();
            string mode = (S(args, "mode", "method") ?? "method").Trim().ToLowerInvariant();
            string expectedEffect = (S(args, "expected_effect", "") ?? "").Trim().ToLowerInvariant();
            // Not trimmed here. TryResolveCatalogEvidence trims it before the lookup.
            string catalogToken = S(args, "catalog_token", "");
            string requestedSignature = (S(args, "signature", "") ?? "").Trim();
            // A null args object is tolerated here; each S call already falls back when args is
            // null.
            JToken argumentToken = args == null ? null : args["args"];
            JToken namedArgumentToken = args == null ? null : args["named_args"];
            if (argumentToken != null && !(argumentToken is JArray))
                return Error("Argumento 'args' invalido: debe ser un array JSON.");
            if (namedArgumentToken != null && !(namedArgumentToken is JObject))
                return Error("Argumento 'named_args' invalido: debe ser un objeto JSON.");
            // Missing "args" is treated as an empty positional list, so later count checks need no
            // null test.
            JArray values = argumentToken as JArray ?? new JArray();
            JObject namedValues = namedArgumentToken as JObject;
            // An empty named_args object ({}) counts as no named arguments, so it can coexist with
            // positional args.
            bool useNamedArguments = namedValues != null && namedValues.Properties().Any();

            // Aliases are normalised before validation so the rest of the method only sees method,
            // get or set.
            if (mode == "property_get") mode = "get";
            if (mode == "property_set") mode = "set";
            if (string.IsNullOrWhiteSpace(target)) return Error("Argumento 'target' obligatorio. Ej: model, sw, extension, featureManager, sketchManager, selectionManager o handle:h1.");
            if (string.IsNullOrWhiteSpace(member)) return Error("Argumento 'member' obligatorio. Ej: ViewZoomtofit2, InsertSketch, CreateLine.");
            if (mode != "method" && mode != "get" && mode != "set")
                return Error("Modo no soportado: " + mode + ". Usa method, get o set.");
            if (!SupportedExpectedEffects.Contains(expectedEffect))
                return Error("Argumento 'expected_effect' obligatorio. Usa none, document, sketch, selection, feature o body.");
            // Mixing positional and named arguments is refused up front. TryBuildArguments would
            // otherwise silently use only the named ones.
            if (values.Count > 0 && useNamedArguments)
                return Error("Usa args posicionales o named_args, pero no ambos en la misma llamada.");
            if (mode == "get" && (values.Count > 0 || useNamedArguments))
                return Error("Una lectura de propiedad no admite argumentos.");
            // Reads must declare none and writes must not. This keeps the declared effect
            // consistent with the mode.
            if (mode == "get" && !string.Equals(expectedEffect, "none", StringComparison.OrdinalIgnoreCase))
                return Error("Una lectura de propiedad debe declarar expected_effect=none.");
            if (mode == "set")
            {
                // A write needs exactly one value, either args:[v] or named_args:{value:v} with
                // "value" as the only key. For example, named_args:{value:1, x:2} fails because it
                // has two properties.
                bool positional = values.Count == 1 && !useNamedArguments;
                bool named = values.Count == 0 && useNamedArguments && namedValues.Properties().Count() == 1 &&
                             namedValues.GetValue("value", StringComparison.OrdinalIgnoreCase) != null;
                if (!positional && !named)
                    return Error("Para setear una propiedad usa exactamente args:[valor] o named_args:{value:valor}.");
                if (string.Equals(expectedEffect, "none", StringComparison.OrdinalIgnoreCase))
                    return Error("Una escritura de propiedad no puede declarar expected_effect=none.");
            }
            // A method declared without effect must have a query-looking name. For example,
            // GetTitle passes, while InsertSketch with expected_effect none is refused.
            if (mode == "method" && string.Equals(expectedEffect, "none", StringComparison.OrdinalIgnoreCase) && !IsReadOnlyMethod(member))
                return Error("Un metodo declarado sin efecto debe pertenecer a la lista de consultas acreditadas. Usa un expected_effect mutante o una herramienta tipada.");

            bool rootTargeted = string.Equals(target, "sw", StringComparison.OrdinalIgnoreCase) || string.Equals(target, "app", StringComparison.OrdinalIgnoreCase);
            bool targetedHandle = target.StartsWith("handle:", StringComparison.OrdinalIgnoreCase);
            // Anything other than a property read on the application object is refused, whatever
            // effect is declared.
            if (rootTargeted && mode != "get")
                return Error("El puente generico solo permite lecturas de propiedad sobre sw/app. Usa una herramienta tipada para mutar el estado global.");
            // On a handle, only property reads, or methods that both declare none and pass the
            // read-only name test, are allowed. Handle property writes are therefore always
            // refused.
            if (targetedHandle && mode != "get" && (!string.Equals(expectedEffect, "none", StringComparison.OrdinalIgnoreCase) || !IsReadOnlyHandleMember(member)))
                return Error("Los handles solo admiten propiedades y metodos de consulta sin efecto documental. Usa una herramienta tipada para mutarlos.");
            // This repeats the catalog blocklist at call time, so a blocked name is refused even
            // when its token would otherwise match.
            if (IsDangerous(member)) return Error("La llamada '" + member + "' esta bloqueada de forma permanente en el puente generico. Usa la herramienta especifica y transaccional del agente.");

            if (!TryResolveTarget(target, out object targetObj, out Type apiType, out string error)) return Error(error);
            // TryResolveTarget can succeed with a null object. For example, "part" when the active
            // document is an assembly, or "model" with no document open.
            if (targetObj == null) return Error("El target '" + target + "' no esta disponible en el contexto actual.");
            // The token check comes after target resolution because it needs the concrete apiType
            // to compare against the type the token was issued for.
            if (!TryResolveCatalogEvidence(catalogToken, apiType, member, mode, requestedSignature, out var evidence, out var memberEvidence, out error))
                return Error(error);

            try
            {
                // Dispatch by mode. Each path does its own member lookup limited to the signatures
                // the token credits.
                if (mode == "get") return GetProperty(targetObj, apiType, target, member, evidence, memberEvidence, expectedEffect);
                if (mode == "set") return SetProperty(targetObj, apiType, target, member, values, namedValues, evidence, memberEvidence, expectedEffect);
                return InvokeMethod(targetObj, apiType, target, member, values, namedValues, evidence, memberEvidence, requestedSignature, expectedEffect);
            }
            catch (TargetInvocationException tie)
            {
                // Reflection wraps the real COM or API exception, so its inner message is surfaced
                // when present.
                return Error(tie.InnerException?.Message ?? tie.Message);
            }
            catch (Exception ex)
            {
                return Error(ex.Message);
            }
        }

        private object InvokeMethod(object target, Type apiType, string requestedTarget, string member, JArray values, JObject namedValues, ApiCatalogEvidence evidence, ApiCatalogMemberEvidence memberEvidence, string requestedSignature, string expectedEffect)
        {
            // Keeps only overloads whose name matches, ignoring case, and whose signature text the
            // token credits. It then collapses entries with identical signature text, so
            // duplicates are not later treated as an ambiguity.
            var methods = apiType.GetMethods()
                .Where(m => string.Equals(m.Name, member, StringComparison.OrdinalIgnoreCase))
                .Where(m => memberEvidence.Signatures.Contains(Signature(m)))
                .GroupBy(Signature, StringComparer.Ordinal)
                .Select(group => group.First())
                .ToArray();
            if (methods.Length == 0)
                return Error("La evidencia de catalogo no acredita una firma ejecutable de '" + member + "' en " + apiType.FullName + ".");

            // Runs before the token is consumed, so a binding or ambiguity error leaves the token
            // usable for a corrected retry.
            if (!TrySelectUniqueMethod(methods, values, namedValues, requestedSignature, out var method, out var converted, out var convertError))
                return Error(convertError);

            // Consumed before the call, so the token is spent even if the invocation then throws.
            ConsumeCatalogEvidence(evidence);
            try
            {
                // Reflection writes ref and out results back into converted, which is what
                // PackByRef reports.
                var result = method.Invoke(target, converted);
                return Ok(new
                {
                    target = requestedTarget,
                    apiType = apiType.FullName,
                    member = method.Name,
                    actionKind = "method",
                    signature = Signature(method),
                    result = PackValue(result),
                    byRefArgs = PackByRef(method.GetParameters(), converted),
                    catalog_token = evidence.Token,
                    catalog_confirmed = true,
                    expected_effect = expectedEffect,
                    effect_applied = true
                });
            }
            catch (TargetInvocationException tie)
            {
                return Error("No se pudo invocar '" + member + "' con " + Signature(method) + ": " + (tie.InnerException?.Message ?? tie.Message));
            }
            catch (Exception ex)
            {
                return Error("No se pudo invocar '" + member + "' con " + Signature(method) + ": " + ex.Message);
            }
        }

        private object GetProperty(object target, Type apiType, string requestedTarget, string member, ApiCatalogEvidence evidence, ApiCatalogMemberEvidence memberEvidence, string expectedEffect)
        {
            // Only a property whose signature text the token credits is considered. A same-named
            // property with a different type text would not be found.
            var prop = apiType.GetProperties().FirstOrDefault(p => string.Equals(p.Name, member, StringComparison.OrdinalIgnoreCase) && memberEvidence.Signatures.Contains(PropertySignature(p)));
            if (prop == null || !prop.CanRead)
                return Error("No existe la propiedad legible acreditada '" + member + "' en " + apiType.FullName + ".");
            // The token is consumed before the getter runs, so a getter that throws still spends
            // it.
            ConsumeCatalogEvidence(evidence);
            return Ok(new
            {
                target = requestedTarget,
                apiType = apiType.FullName,
                member = prop.Name,
                actionKind = "get",
                signature = PropertySignature(prop),
                result = PackValue(prop.GetValue(target, null)),
                catalog_token = evidence.Token,
                catalog_confirmed = true,
                expected_effect = expectedEffect,
                effect_applied = true
            });
        }

        private object SetProperty(object target, Type apiType, string requestedTarget, string member, JArray values, JObject namedValues, ApiCatalogEvidence evidence, ApiCatalogMemberEvidence memberEvidence, string expectedEffect)
        {
            var prop = apiType.GetProperties().FirstOrDefault(p => string.Equals(p.Name, member, StringComparison.OrdinalIgnoreCase) && memberEvidence.Signatures.Contains(PropertySignature(p)));
            if (prop == null || !prop.CanWrite)
                return Error("No existe la propiedad escribible acreditada '" + member + "' en " + apiType.FullName + ".");
            // Invoke has already guaranteed exactly one of the two forms. This re-check covers a
            // null JSON token passed through named_args.
            JToken token = values.Count > 0 ? values[0] : namedValues?.GetValue("value", StringComparison.OrdinalIgnoreCase);
            if (token == null) return Error("Para setear una propiedad debes pasar args:[valor] o named_args:{value:valor}.");
            // Conversion failures return before the token is consumed, so the caller can retry
            // with a corrected value.
            if (!TryConvert(token, prop.PropertyType, out var converted, out var convertError)) return Error(convertError);
            ConsumeCatalogEvidence(evidence);
            prop.SetValue(target, converted, null);
            return Ok(new
            {
                target = requestedTarget,
                apiType = apiType.FullName,
                member = prop.Name,
                actionKind = "set",
                signature = PropertySignature(prop),
                value = PackValue(converted),
                catalog_token = evidence.Token,
                catalog_confirmed = true,
                expected_effect = expectedEffect,
                effect_applied = true
            });
        }

        private void RefreshContext()
        {
            // Builds the identity string from the live active document on every call.
            string nextIdentity = BuildContextIdentity();
            // Any change of document, path, title, configuration or COM object identity drops all
            // handles and tokens. Objects from the previous document can then no longer be
            // addressed.
            if (!string.Equals(nextIdentity, _contextIdentity, StringComparison.Ordinal))
            {
                _handles.Clear();
                _catalogEvidence.Clear();
                _contextIdentity = nextIdentity;
            }

            // Expiry purge runs on every entry point, independently of a context change. A token
            // created more than ten minutes ago is removed here.
            var obsolete = _catalogEvidence
                .Where(item => item.Value.CreatedAtUtc < DateTime.UtcNow.Subtract(CatalogEvidenceLifetime))
                .Select(item => item.Key)
                .ToArray();
            foreach (string token in obsolete) _catalogEvidence.Remove(token);
        }

        private string BuildContextIdentity()
        {
            var sw = _swProvider();
            var model = sw?.ActiveDoc as SolidWorks.Interop.sldworks.ModelDoc2;
            // All "no document" states share one identity, so closing one document and ending up
            // with none still counts as a change.
            if (model == null) return "no-document";
            string title = Safe(() => model.GetTitle()) ?? "";
            string path = Safe(() => model.GetPathName()) ?? "";
            // This is the int document-type code, not a CLR Type. A failure yields 0.
            int modelType = Safe(() => model.GetType());
            // An unavailable configuration manager or a failure while reading it collapses to "",
            // so the identity stays buildable.
            string config = Safe(() =>
            {
                var configuration = model.ConfigurationManager?.ActiveConfiguration;
                return configuration?.Name ?? "";
            }) ?? "";
            string identity = StableComIdentity(model);
            // For example, it yields "type|path|title|config|comid", with each field as read
            // above. A renamed configuration alone is enough to change it.
            return modelType.ToString(CultureInfo.InvariantCulture) + "|" + path + "|" + title + "|" + config + "|" + identity;
        }

        /// <summary>
        /// Gives a string that stays the same for the same COM object. Under COM rules, the
        /// IUnknown pointer of one object is the same through any of its interfaces.
        /// </summary>
        internal static string StableComIdentity(object value)
        {
            if (value == null) return "null";
            IntPtr unknown = IntPtr.Zero;
            try
            {
                unknown = Marshal.GetIUnknownForObject(value);
                // Formats the pointer as 16 hex digits. For example, 0x1A2B becomes
                // "0000000000001A2B".
                return unknown.ToInt64().ToString("X16", CultureInfo.InvariantCulture);
            }
            catch
            {
                // Objects that are not COM-callable fall back to the runtime identity hash. That
                // value is stable for the object but may coincide for different objects.
                return "managed:" + RuntimeHelpers.GetHashCode(value).ToString(CultureInfo.InvariantCulture);
            }
            finally
            {
                // GetIUnknownForObject adds a reference, and this release balances it on both the
                // success and the exception path.
                if (unknown != IntPtr.Zero) Marshal.Release(unknown);
            }
        }

        /// <summary>
        /// Reads the anonymous descriptors produced by GetMembers through reflection. It reads
        /// their kind, name, signature and, when present, canWrite properties.
        /// </summary>
        private ApiCatalogEvidence StoreCatalogEvidence(Type apiType, IEnumerable<object> members)
        {
            var entries = new List<ApiCatalogMemberEvidence>();
            foreach (var item in members ?? Enumerable.Empty<object>())
            {
                if (item == null) continue;
                var itemType = item.GetType();
                string kind = ReadDescriptorString(item, itemType, "kind");
                string name = ReadDescriptorString(item, itemType, "name");
                string signature = ReadDescriptorString(item, itemType, "signature");
                var canWriteProperty = itemType.GetProperty("canWrite", BindingFlags.Public | BindingFlags.Instance);
                // Method descriptors have no canWrite property, so they always record false. Only
                // property descriptors can carry true.
                bool canWrite = canWriteProperty != null && (canWriteProperty.GetValue(item, null) as bool? ?? false);
                // Descriptors lacking any of the three strings are dropped. Enum value
                // descriptors, which only have name and value, are always dropped this way.
                if (string.IsNullOrWhiteSpace(kind) || string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(signature))
                    continue;
                entries.Add(new ApiCatalogMemberEvidence
                {
                    Kind = kind,
                    Name = name,
                    CanWrite = canWrite,
                    Signatures = new HashSet<string>(new[] { signature }, StringComparer.Ordinal)
                });
            }
            // Returns null rather than storing an empty token, so Catalog reports chainable =
            // false.
            if (entries.Count == 0) return null;
            // Merges overloads under one "kind|name" entry. For example, three overloads of one
            // method become a single entry with three signature strings.
            entries = entries
                .GroupBy(item => item.Kind + "|" + item.Name, StringComparer.OrdinalIgnoreCase)
                .Select(group => new ApiCatalogMemberEvidence
                {
                    Kind = group.First().Kind,
                    Name = group.First().Name,
                    CanWrite = group.Any(item => item.CanWrite),
                    Signatures = new HashSet<string>(group.SelectMany(item => item.Signatures), StringComparer.Ordinal)
                })
                .ToList();

            // Caps the table at 40 tokens. When full, the one with the earliest creation time is
            // evicted before the new one is added.
            if (_catalogEvidence.Count >= 40)
            {
                string oldest = _catalogEvidence
                    .OrderBy(item => item.Value.CreatedAtUtc)
                    .Select(item => item.Key)
                    .FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(oldest)) _catalogEvidence.Remove(oldest);
            }
            // Produces, for example, "c3_" followed by the first 10 hex characters of a new GUID.
            // The counter keeps tokens distinct and the GUID part makes them hard to predict.
            string token = "c" + (++_nextCatalogEvidenceId).ToString(CultureInfo.InvariantCulture) + "_" +
                           Guid.NewGuid().ToString("N").Substring(0, 10);
            var evidence = new ApiCatalogEvidence
            {
                Token = token,
                ApiTypeName = apiType.FullName,
                Members = entries,
                ContextIdentity = _contextIdentity,
                CreatedAtUtc = DateTime.UtcNow
            };
            _catalogEvidence[token] = evidence;
            return evidence;
        }

        private bool TryResolveCatalogEvidence(string requestedToken, Type apiType, string member, string mode, string requestedSignature, out ApiCatalogEvidence evidence, out ApiCatalogMemberEvidence memberEvidence, out string error)
        {
            evidence = null;
            memberEvidence = null;
            error = null;
            // Every Invoke must carry a token, so there is no way to call a member without first
            // cataloguing it.
            if (string.IsNullOrWhiteSpace(requestedToken))
            {
                error = "Argumento 'catalog_token' obligatorio. Debe proceder del paso sw_api_catalog dependiente.";
                return false;
            }
            // Used, evicted, expired and cleared tokens all end here with the same message,
            // because removal is how all four are represented.
            if (!_catalogEvidence.TryGetValue(requestedToken.Trim(), out evidence))
            {
                error = "El catalog_token no existe, ya fue usado, expiro o pertenece a otro documento. Consulta sw_api_catalog de nuevo.";
                return false;
            }
            if (!string.Equals(evidence.ContextIdentity, _contextIdentity, StringComparison.Ordinal))
            {
                error = "El catalog_token pertenece a un contexto de documento anterior. Consulta el catalogo de nuevo.";
                return false;
            }
            // Catches a token that expired after the last RefreshContext purge. It is also removed
            // here so it cannot be retried.
            if (DateTime.UtcNow - evidence.CreatedAtUtc > CatalogEvidenceLifetime)
            {
                _catalogEvidence.Remove(evidence.Token);
                error = "El catalog_token expiro. Consulta sw_api_catalog de nuevo.";
                return false;
            }
            // The type check is case-insensitive on the full name. A token for IModelDoc2 cannot
            // be used against a target that resolves to IFeatureManager.
            if (!string.Equals(evidence.ApiTypeName, apiType.FullName, StringComparison.OrdinalIgnoreCase))
            {
                error = "El catalog_token no acredita el miembro '" + member + "' para " + apiType.FullName + ".";
                return false;
            }

            // Both get and set look for a "property" entry; only "method" mode looks for a
            // "method" entry.
            string expectedKind = string.Equals(mode, "method", StringComparison.OrdinalIgnoreCase) ? "method" : "property";
            memberEvidence = (evidence.Members ?? new List<ApiCatalogMemberEvidence>())
                .FirstOrDefault(item => string.Equals(item.Kind, expectedKind, StringComparison.OrdinalIgnoreCase) &&
                                        string.Equals(item.Name, member, StringComparison.OrdinalIgnoreCase));
            if (memberEvidence == null)
            {
                error = "El catalog_token no acredita '" + member + "' como " + expectedKind + ".";
                return false;
            }
            // canWrite comes from the catalog descriptor, so a property listed as read-only cannot
            // be written even if the live type allows it.
            if (string.Equals(mode, "set", StringComparison.OrdinalIgnoreCase) && !memberEvidence.CanWrite)
            {
                error = "El catalog_token acredita una propiedad de solo lectura: '" + member + "'.";
                return false;
            }
            // An explicit signature must be one the token credits. Without one, InvokeMethod later
            // tries every credited overload.
            if (!string.IsNullOrWhiteSpace(requestedSignature) && !memberEvidence.Signatures.Contains(requestedSignature))
            {
                error = "El catalog_token no acredita la firma solicitada: " + requestedSignature + ".";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Single-use enforcement: removing the token makes any reuse fail in
        /// TryResolveCatalogEvidence.
        /// </summary>
        private void ConsumeCatalogEvidence(ApiCatalogEvidence evidence)
        {
            if (evidence != null && !string.IsNullOrWhiteSpace(evidence.Token))
                _catalogEvidence.Remove(evidence.Token);
        }

        private static string ReadDescriptorString(object descriptor, Type descriptorType, string propertyName)
        {
            var property = descriptorType.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            // A missing property or a non-string value both give null, which StoreCatalogEvidence
            // treats as an incomplete descriptor.
            return property == null ? null : property.GetValue(descriptor, null) as string;
        }

        private bool TryResolveTarget(string targetName, out object target, out Type apiType, out string error)
        {
            target = null;
            apiType = null;
            error = null;

            if (targetName.StartsWith("handle:", StringComparison.OrdinalIgnoreCase))
            {
                // For example, "handle:h3" yields id "h3", looked up case-insensitively. Handles
                // carry the API type recorded when they were stored, not one recomputed now.
                string id = targetName.Substring("handle:".Length);
                if (_handles.TryGetValue(id, out var handle)) { target = handle.Value; apiType = handle.ApiType; return true; }
                error = "Handle no encontrado: " + id + ".";
                return false;
            }

            // Named roots are always re-read from the live application. They are never cached, so
            // they follow the currently active document.
            var sw = _swProvider();
            if (sw == null) { error = "SolidWorks no esta conectado."; return false; }
            // A non-model active document leaves model null. Every document-based target below
            // then resolves to null while still returning true.
            var model = sw.ActiveDoc as SolidWorks.Interop.sldworks.ModelDoc2;
            switch (targetName.Trim().ToLowerInvariant())
            {
                case "sw":
                case "app": target = sw; apiType = typeof(SolidWorks.Interop.sldworks.ISldWorks); return true;
                case "activedoc":
                case "model": target = model; apiType = typeof(SolidWorks.Interop.sldworks.IModelDoc2); return true;
                case "extension": target = model?.Extension; apiType = typeof(SolidWorks.Interop.sldworks.IModelDocExtension); return true;
                case "featuremanager": target = model?.FeatureManager; apiType = typeof(SolidWorks.Interop.sldworks.IFeatureManager); return true;
                case "sketchmanager": target = model?.SketchManager; apiType = typeof(SolidWorks.Interop.sldworks.ISketchManager); return true;
                case "selectionmanager": target = model?.SelectionManager; apiType = typeof(SolidWorks.Interop.sldworks.ISelectionMgr); return true;
                // The as-casts yield null when the document is of another kind. Invoke reports
                // that as "not available" rather than as an unknown target.
                case "part": target = model as SolidWorks.Interop.sldworks.PartDoc; apiType = typeof(SolidWorks.Interop.sldworks.IPartDoc); return true;
                case "assembly": target = model as SolidWorks.Interop.sldworks.AssemblyDoc; apiType = typeof(SolidWorks.Interop.sldworks.IAssemblyDoc); return true;
                case "drawing": target = model as SolidWorks.Interop.sldworks.DrawingDoc; apiType = typeof(SolidWorks.Interop.sldworks.IDrawingDoc); return true;
                default: error = "Target desconocido: " + targetName + ". Usa sw_api_targets para ver opciones."; return false;
            }
        }

        /// <summary>
        /// Binds the arguments to every candidate and succeeds only when exactly one candidate
        /// accepts them. An explicit signature limits the candidates to that exact text.
        /// </summary>
        internal bool TrySelectUniqueMethod(IEnumerable<MethodInfo> candidates, JArray values, JObject namedValues, string requestedSignature, out MethodInfo method, out object[] converted, out string error)
        {
            method = null;
            converted = null;
            error = null;
            var exact = new List<Tuple<MethodInfo, object[]>>();
            var errors = new List<string>();
            foreach (var candidate in candidates ?? Enumerable.Empty<MethodInfo>())
            {
                string signature = Signature(candidate);
                // Requested signatures are compared ordinally, so they must be copied character
                // for character from the catalog output.
                if (!string.IsNullOrWhiteSpace(requestedSignature) &&
                    !string.Equals(signature, requestedSignature, StringComparison.Ordinal))
                    continue;
                // Each failed candidate records why it failed. At most five reasons are included
                // in the final error to keep it readable.
                if (!TryBuildArguments(candidate.GetParameters(), values, namedValues, out var args, out var argumentError))
                { errors.Add(signature + " -> " + argumentError); continue; }
                exact.Add(Tuple.Create(candidate, args));
            }
            if (exact.Count == 0)
            {
                error = !string.IsNullOrWhiteSpace(requestedSignature)
                    ? "No se pudo enlazar la firma acreditada '" + requestedSignature + "'. " + string.Join(" | ", errors.Take(5))
                    : "Ninguna firma acreditada acepta los argumentos. " + string.Join(" | ", errors.Take(5));
                return false;
            }
            // When several overloads accept the same JSON, nothing is invoked. The caller must
            // resend with one of the listed signatures.
            if (exact.Count > 1)
            {
                error = "Los argumentos coinciden con varias firmas. Indica 'signature' exactamente como la devolvio sw_api_catalog: " + string.Join(" | ", exact.Select(item => Signature(item.Item1)).Take(5));
                return false;
            }
            method = exact[0].Item1;
            converted = exact[0].Item2;
            return true;
        }

        internal bool TryBuildArguments(ParameterInfo[] parameters, JArray values, JObject namedValues, out object[] converted, out string error)
        {
            // Null inputs are normalised, so a parameterless method with no args binds to an empty
            // array.
            parameters = parameters ?? new ParameterInfo[0];
            values = values ?? new JArray();
            converted = new object[parameters.Length];
            error = null;
            bool useNamed = namedValues != null && namedValues.Properties().Any();
            if (useNamed)
            {
                // Named arguments may only use names of parameters that take input. Naming an
                // out-only parameter, or a misspelt one, fails before any conversion.
                var known = new HashSet<string>(parameters.Where(parameter => !IsOutputOnly(parameter)).Select(parameter => parameter.Name), StringComparer.OrdinalIgnoreCase);
                string unknown = namedValues.Properties().Select(property => property.Name).FirstOrDefault(name => !known.Contains(name));
                if (!string.IsNullOrWhiteSpace(unknown)) { error = "Argumento nombrado desconocido: " + unknown + "."; return false; }
            }
            int valueIndex = 0;
            for (int i = 0; i < parameters.Length; i++)
            {
                var parameter = parameters[i];
                var type = parameter.ParameterType;
                bool byRef = type.IsByRef;
                if (byRef) type = type.GetElementType();
                // Out-only parameters consume no input value. They get a placeholder default that
                // the call overwrites.
                if (IsOutputOnly(parameter)) { converted[i] = GetDefault(type); continue; }

                // In positional mode, valueIndex only advances for parameters that took input. In
                // a (int a, out double b, string c) list, args [5, "x"] bind 5 to a and "x" to c.
                JToken token = useNamed ? namedValues.GetValue(parameter.Name, StringComparison.OrdinalIgnoreCase) :
                               (valueIndex < values.Count ? values[valueIndex] : null);
                if (token == null)
                {
                    // A missing value is tried as a declared default, then as Type.Missing for COM
                    // optional parameters, then as a default for [In, Out] ref parameters.
                    // Anything else is an error.
                    if (parameter.HasDefaultValue) { converted[i] = parameter.DefaultValue; continue; }
                    if (parameter.IsOptional) { converted[i] = Type.Missing; continue; }
                    if (byRef && parameter.IsIn && parameter.IsOut) { converted[i] = GetDefault(type); continue; }
                    error = "Faltan argumentos para " + parameter.Name + ".";
                    return false;
                }
                if (!TryConvert(token, type, out object value, out error)) return false;
                converted[i] = value;
                if (!useNamed) valueIndex++;
            }
            // Surplus positional values are rejected. For example, three values for two input
            // parameters yields "se esperaban 2 y llegaron 3".
            if (!useNamed && valueIndex < values.Count)
            {
                error = "Sobran argumentos: se esperaban " + valueIndex + " y llegaron " + values.Count + ".";
                return false;
            }
            return true;
        }

        /// <summary>
        /// True only for pure out parameters. An [In, Out] ref parameter counts as input.
        /// </summary>
        private static bool IsOutputOnly(ParameterInfo parameter)
        {
            return parameter != null && parameter.IsOut && !parameter.IsIn;
        }

        private bool TryConvert(JToken token, Type targetType, out object value, out string error)
        {
            value = null; error = null;
            // An untyped object parameter, common in COM variants, takes ConvertUntyped's best
            // guess, including handle and enum objects.
            if (targetType == null || targetType == typeof(object)) { value = ConvertUntyped(token); return true; }
            // JSON null becomes the type's default. For example, null for an int parameter gives
            // 0, and for a string it gives null.
            if (token == null || token.Type == JTokenType.Null) { value = targetType.IsValueType ? GetDefault(targetType) : null; return true; }

            // {"handle":"h1"} or {"handle":"handle:h1"} passes the stored object.
            // {"enum":"Type.Value"} passes the parsed enum value. Both return before the
            // type-specific conversions below.
            if (token is JObject handleObj)
            {
                string id = S(handleObj, "handle", "");
                if (!string.IsNullOrWhiteSpace(id))
                {
                    if (id.StartsWith("handle:", StringComparison.OrdinalIgnoreCase)) id = id.Substring("handle:".Length);
                    if (!_handles.TryGetValue(id, out var handle)) { error = "Handle no encontrado: " + id; return false; }
                    value = handle.Value; return true;
                }
                string enumExpr = S(handleObj, "enum", "");
                if (!string.IsNullOrWhiteSpace(enumExpr)) { if (!TryResolveEnum(enumExpr, out value, out error)) return false; return true; }
            }

            // An int? target is converted as int. A JSON null was already handled above.
            var nullable = Nullable.GetUnderlyingType(targetType);
            if (nullable != null) targetType = nullable;
            try
            {
                if (targetType.IsEnum)
                {
                    // Enums accept either an integer value or a name, matched ignoring case. For
                    // example, 1 and the matching member name give the same value.
                    if (token.Type == JTokenType.Integer) value = Enum.ToObject(targetType, token.Value<int>());
                    else value = Enum.Parse(targetType, token.Value<string>(), true);
                    return true;
                }
                if (targetType == typeof(string)) { value = token.Value<string>(); return true; }
                if (targetType == typeof(bool)) { value = token.Value<bool>(); return true; }
                if (targetType == typeof(int)) { value = token.Value<int>(); return true; }
                if (targetType == typeof(short)) { value = token.Value<short>(); return true; }
                if (targetType == typeof(long)) { value = token.Value<long>(); return true; }
                if (targetType == typeof(double)) { value = token.Value<double>(); return true; }
                if (targetType == typeof(float)) { value = token.Value<float>(); return true; }
                if (targetType == typeof(decimal)) { value = token.Value<decimal>(); return true; }
                // Arrays are converted element by element with the same rules. The first failing
                // element aborts the whole conversion with its error.
                if (targetType.IsArray)
                {
                    if (!(token is JArray arr)) { error = "Se esperaba array para " + targetType.FullName + "."; return false; }
                    var et = targetType.GetElementType();
                    var outArr = Array.CreateInstance(et, arr.Count);
                    for (int i = 0; i < arr.Count; i++) { if (!TryConvert(arr[i], et, out object item, out error)) return false; outArr.SetValue(item, i); }
                    value = outArr;
                    return true;
                }
                // This is the fallback for other types. It succeeds only if the untyped value
                // already is an instance of the target, such as a handle object of a compatible
                // interface.
                object converted = ConvertUntyped(token);
                if (converted == null || targetType.IsInstanceOfType(converted)) { value = converted; return true; }
            }
            catch (Exception ex) { error = "No se pudo convertir '" + (token?.ToString() ?? "") + "' a " + targetType.Name + ": " + ex.Message; return false; }
            // Reached when the fallback produced a value of the wrong type, for example a JSON
            // number for a COM interface parameter.
            error = "Conversion no soportada hacia " + targetType.FullName + ". Usa handles para objetos COM o valores simples."; return false;
        }

        private object ConvertUntyped(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return null;
            if (token.Type == JTokenType.Boolean) return token.Value<bool>();
            // Integers become int and other numbers become double. Value<int> performs the
            // conversion from the JSON number.
            if (token.Type == JTokenType.Integer) return token.Value<int>();
            if (token.Type == JTokenType.Float) return token.Value<double>();
            if (token.Type == JTokenType.String) return token.Value<string>();
            // Nested arrays become object[] with each element converted by the same rules.
            if (token is JArray arr) return arr.Select(ConvertUntyped).ToArray();
            // An object with an unknown handle or an unparsable enum does not fail here. It falls
            // through to its JSON text.
            if (token is JObject obj)
            {
                string id = S(obj, "handle", "");
                if (!string.IsNullOrWhiteSpace(id)) { if (id.StartsWith("handle:", StringComparison.OrdinalIgnoreCase)) id = id.Substring("handle:".Length); if (_handles.TryGetValue(id, out var h)) return h.Value; }
                string en = S(obj, "enum", "");
                if (!string.IsNullOrWhiteSpace(en) && TryResolveEnum(en, out object e, out string ignore)) return e;
            }
            return token.ToString();
        }

        private object PackValue(object value)
        {
            if (value == null) return null;
            var type = value.GetType();
            // Primitives, enums, strings, decimal and DateTime are returned unchanged for JSON
            // serialisation.
            if (IsSimple(type)) return value;
            if (value is IEnumerable enumerable && !(value is string))
            {
                var list = new List<object>();
                int count = 0;
                // Collections are cut at 30 items, and count reports the packed length. A
                // 100-element array comes back with count 30.
                foreach (var item in enumerable) { if (count++ >= 30) break; list.Add(PackValue(item)); }
                return new { __type = "array", count = list.Count, items = list.ToArray() };
            }
            // Any other object, typically a COM interface, becomes a handle, so the caller
            // receives an id instead of the object.
            string id = StoreHandle(value);
            return new { __type = "object", handle = "handle:" + id, actualType = type.FullName, apiType = ResolveBestApiType(value)?.FullName ?? type.FullName, summary = _handles[id].Summary };
        }

        private object PackByRef(ParameterInfo[] parameters, object[] values)
        {
            var list = new List<object>();
            // Only by-reference parameters are reported, each with the value the call left in the
            // argument array.
            for (int i = 0; i < parameters.Length; i++) if (parameters[i].ParameterType.IsByRef) list.Add(new { name = parameters[i].Name, value = PackValue(values[i]) });
            return list.ToArray();
        }

        private string StoreHandle(object value)
        {
            // Reuses the id when the same object reference is already stored, so repeated reads of
            // one object do not create new handles.
            foreach (var kv in _handles) if (object.ReferenceEquals(kv.Value.Value, value)) return kv.Key;
            // Once the table holds more than 80 handles, one existing entry is removed before
            // adding. That id then stops resolving.
            if (_handles.Count > 80) { var old = _handles.Keys.FirstOrDefault(); if (old != null) _handles.Remove(old); }
            string id = "h" + (++_nextHandleId).ToString(CultureInfo.InvariantCulture);
            // The API type recorded here is what TryResolveTarget later uses to look up members on
            // this handle.
            var apiType = ResolveBestApiType(value) ?? value.GetType();
            _handles[id] = new ApiHandle { Value = value, ApiType = apiType, Summary = BuildSummary(value, apiType) };
            return id;
        }

        /// <summary>
        /// Picks the type used for catalog matching and member lookup on a returned object.
        /// </summary>
        private Type ResolveBestApiType(object value)
        {
            if (value == null) return null;
            var actual = value.GetType();
            // A root interface the object implements wins first. For example, an object
            // implementing IModelDoc2 is typed as IModelDoc2, even if it also implements more
            // specific interfaces.
            foreach (var kv in RootInterfaceTypes)
                if (kv.Value.IsInstanceOfType(value)) return kv.Value;
            var interfaces = actual.GetInterfaces();
            if (interfaces != null && interfaces.Length > 0)
            {
                // Otherwise it prefers a SolidWorks interop interface whose name starts with "I",
                // then any interface from that namespace. Without either, it falls back to the
                // runtime type.
                var preferred = interfaces.FirstOrDefault(i => i.Namespace == "SolidWorks.Interop.sldworks" && i.Name.StartsWith("I", StringComparison.Ordinal))
                    ?? interfaces.FirstOrDefault(i => i.Namespace == "SolidWorks.Interop.sldworks")
                    ?? actual;
                return preferred;
            }
            return actual;
        }

        /// <summary>
        /// Gives a short label for handle listings. Failures while reading a name or title fall
        /// back to the type name.
        /// </summary>
        private static string BuildSummary(object value, Type apiType)
        {
            if (value == null) return "";
            try
            {
                if (value is SolidWorks.Interop.sldworks.Feature fe) return "Feature: " + fe.Name;
                if (value is SolidWorks.Interop.sldworks.ModelDoc2 dm) return "Model: " + dm.GetTitle();
                return apiType.Name;
            }
            catch { return apiType.Name; }
        }

        private static IEnumerable<object> GetMembers(Type t, string query, string kind, int limit)
        {
            // For enums, the query filters value names and kind is ignored.
            if (t.IsEnum) return GetEnumValues(t, limit, query);
            var list = new List<object>();
            // Blocked names are filtered out here, so a token can never credit a member on the
            // blocklist.
            if (kind == "all" || kind == "method" || kind == "methods")
                list.AddRange(t.GetMethods().Where(m => !m.IsSpecialName && !IsDangerous(m.Name) && (string.IsNullOrWhiteSpace(query) || Matches(m.Name, query))).OrderBy(m => m.Name).Take(limit).Select(m => new { kind = "method", name = m.Name, signature = Signature(m) }));
            // Indexed properties are skipped because get and set pass no index arguments.
            if (kind == "all" || kind == "property" || kind == "properties")
                list.AddRange(t.GetProperties().Where(p => p.GetIndexParameters().Length == 0 && !IsDangerous(p.Name) && (string.IsNullOrWhiteSpace(query) || Matches(p.Name, query))).OrderBy(p => p.Name).Take(limit).Select(p => new { kind = "property", name = p.Name, signature = PropertySignature(p), type = FriendlyTypeName(p.PropertyType), canWrite = p.CanWrite }));
            // Each kind is limited separately and the combined list is limited again. With "all"
            // and limit 8, up to 8 methods leave no room for properties.
            return list.Take(limit).ToArray();
        }

        private static IEnumerable<object> GetEnumValues(Type t, int limit, string query = "")
        {
            // Enum values are reported as name plus integer. Convert.ToInt32 assumes the
            // underlying value fits in an int.
            return Enum.GetValues(t).Cast<object>().Where(v => string.IsNullOrWhiteSpace(query) || Matches(v.ToString(), query)).Take(limit).Select(v => new { name = v.ToString(), value = Convert.ToInt32(v, CultureInfo.InvariantCulture) });
        }

        private static Type FindApiType(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            foreach (var asm in ApiAssemblies())
            {
                // Tries the exact full name, ignoring case, and then a match on short name or full
                // name. For a name like "Foo" without a leading I, it also tries "IFoo".
                var direct = asm.GetType(name, false, true);
                if (direct != null) return direct;
                var found = asm.GetTypes().FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(t.FullName, name, StringComparison.OrdinalIgnoreCase));
                if (found != null) return found;
                // The leading-I test ignores case, so a name starting with a lowercase "i" never
                // gets the extra prefix.
                if (!name.StartsWith("I", StringComparison.OrdinalIgnoreCase))
                {
                    string iName = "I" + name;
                    found = asm.GetTypes().FirstOrDefault(t => string.Equals(t.Name, iName, StringComparison.OrdinalIgnoreCase));
                    if (found != null) return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Limited to public types in the three SolidWorks interop namespaces. The first assembly's
        /// types are listed before the others.
        /// </summary>
        private static IEnumerable<Type> GetApiTypes()
        {
            return SldWorksAssembly.GetTypes()
                .Concat(ApiAssemblies().Where(a => a != SldWorksAssembly).SelectMany(a => a.GetTypes()))
                .Where(t => t.IsPublic && (t.Namespace == "SolidWorks.Interop.sldworks" || t.Namespace == "SolidWorks.Interop.swconst" || t.Namespace == "SolidWorks.Interop.swcommands"));
        }

        private static IEnumerable<Assembly> ApiAssemblies()
        {
            // Assemblies are searched in this order, so a name present in more than one resolves
            // to the SldWorks assembly.
            yield return SldWorksAssembly;
            yield return SwConstAssembly;
            if (SwCommandsAssembly != null) yield return SwCommandsAssembly;
        }

        // Interop.swcommands es opcional en algunas instalaciones. Se busca en disco y
        // nunca arroja una excepción durante la inicialización estática del plugin.
        private static Assembly LoadOptionalAssembly(string fileName)
        {
            try
            {
                // Looks beside the application base directory and beside this assembly. Distinct
                // avoids probing the same folder twice when both are equal.
                var roots = new[] { AppDomain.CurrentDomain.BaseDirectory, Path.GetDirectoryName(typeof(SolidWorksApiBridge).Assembly.Location) };
                foreach (var r in roots.Where(d => !string.IsNullOrWhiteSpace(d)).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    string p = Path.Combine(r, fileName);
                    if (File.Exists(p)) return Assembly.LoadFrom(p);
                    // Each root is checked directly and then in its "dll" subfolder.
                    p = Path.Combine(r, "dll", fileName);
                    if (File.Exists(p)) return Assembly.LoadFrom(p);
                }
            }
            catch { }
            return null;
        }

        private static bool TryResolveEnum(string enumExpression, out object value, out string error)
        {
            value = null; error = null;
            // Splits at the last dot into type and value. Text with no dot, or a dot at the start
            // or end, is rejected.
            int dot = enumExpression.LastIndexOf('.');
            if (dot <= 0 || dot >= enumExpression.Length - 1) { error = "Enum invalido. Usa formato completo, ej: SolidWorks.Interop.swconst.swDocumentTypes_e.swDocPART"; return false; }
            string enumName = enumExpression.Substring(0, dot);
            string valueName = enumExpression.Substring(dot + 1);
            // The type part may be a full or short name, because FindApiType accepts both. For
            // example, "swDocumentTypes_e.swDocPART" resolves the same as the full form.
            var type = FindApiType(enumName);
            if (type == null || !type.IsEnum) { error = "Tipo enum no encontrado: " + enumName; return false; }
            // Value names are matched ignoring case. An unknown name or a numeric string is
            // handled by Enum.Parse.
            try { value = Enum.Parse(type, valueName, true); return true; }
            catch (Exception ex) { error = "Valor enum no valido: " + enumExpression + ". " + ex.Message; return false; }
        }

        /// <summary>
        /// Used both to filter catalog results and as a call-time check. A name that matches any
        /// list is blocked regardless of target type.
        /// </summary>
        internal static bool IsDangerous(string member)
        {
            var m = (member ?? "").Trim();
            // Surrounding whitespace is trimmed before matching. The exact-name set ignores case
            // because of its comparer.
            bool blacklisted = DangerousMemberNames.Contains(m) ||
                DangerousMemberPrefixes.Any(p => m.StartsWith(p, StringComparison.OrdinalIgnoreCase)) ||
                DangerousMemberFragments.Any(fragment => m.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0) ||
                m.StartsWith("EditCut", StringComparison.OrdinalIgnoreCase) ||
                m.StartsWith("EditClearAll", StringComparison.OrdinalIgnoreCase);
            return blacklisted ||
                   m.StartsWith("BreakAllExternalReferences", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsReadOnlyMethod(string member)
        {
            var m = (member ?? "").Trim();
            // The "Is" prefix is checked case-sensitively. A name starting with "IS…" or "is…"
            // does not match this check.
            if (m.StartsWith("Is", StringComparison.Ordinal)) return true;
            // Every other reader prefix is matched ignoring case. For example, "GetTitle" and
            // "getTitle" both qualify, while "InsertSketch" does not.
            string[] readerPrefixes = { "Get", "IGet", "Has", "Can", "Count", "Check", "Find", "Enum", "Evaluate", "FeatureByName", "Parameter", "MakeIsoCurve" };
            return readerPrefixes.Any(prefix => m.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Handle methods use the same name-based test as methods declared with expected_effect
        /// none.
        /// </summary>
        internal static bool IsReadOnlyHandleMember(string member) => IsReadOnlyMethod(member);


        private static bool Matches(string text, string query)
        {
            // An empty query matches everything. Otherwise the query is a case-insensitive
            // substring test.
            if (string.IsNullOrWhiteSpace(query)) return true;
            return (text ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        private static bool IsSimple(Type t)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            // Nullable types are unwrapped first, so int? and DateTime? count as simple.
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime);
        }
        /// <summary>
        /// Value types get their zero value and reference types get null. This is used for out
        /// placeholders and null JSON.
        /// </summary>
        private static object GetDefault(Type t) => t != null && t.IsValueType ? Activator.CreateInstance(t) : null;
        /// <summary>
        /// Produces the text that catalog tokens store and compare ordinally. For example, "bool
        /// Foo(int a, ref double b, out string c)". Any change to this format would break the
        /// signatures tokens have already stored.
        /// </summary>
        internal static string Signature(MethodInfo m)
        {
            return FriendlyTypeName(m.ReturnType) + " " + m.Name + "(" + string.Join(", ", m.GetParameters().Select(p => {
                // Out-only parameters are marked out and other by-reference ones ref. The element
                // type is shown without the trailing &.
                var prefix = IsOutputOnly(p) ? "out " : p.ParameterType.IsByRef ? "ref " : "";
                var t = p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType;
                return prefix + FriendlyTypeName(t) + " " + p.Name;
            }).ToArray()) + ")";
        }
        /// <summary>
        /// For example, a string property named Name gives "string Name".
        /// </summary>
        private static string PropertySignature(PropertyInfo p) => FriendlyTypeName(p == null ? null : p.PropertyType) + " " + (p == null ? "" : p.Name);
        private static string FriendlyTypeName(Type t)
        {
            if (t == null) return "void"; if (t.IsByRef) t = t.GetElementType(); if (t == typeof(void)) return "void";
            if (t == typeof(string)) return "string"; if (t == typeof(int)) return "int"; if (t == typeof(double)) return "double"; if (t == typeof(bool)) return "bool";
            // Only string, int, double and bool get short aliases. Other types keep their CLR
            // name, such as "Int16" or "Object", and arrays add "[]".
            if (t.IsArray) return FriendlyTypeName(t.GetElementType()) + "[]"; return t.Name;
        }
        /// <summary>
        /// A missing key or a JSON null falls back. For example, limit:null behaves like no limit
        /// at all.
        /// </summary>
        private static int I(JObject args, string key, int fallback) { return args != null && args.TryGetValue(key, out var t) && t != null ? t.Value<int?>() ?? fallback : fallback; }
        private static bool B(JObject args, string key, bool fallback) { return args != null && args.TryGetValue(key, out var t) && t != null ? t.Value<bool?>() ?? fallback : fallback; }
        /// <summary>
        /// A present JSON null also yields the fallback, because Value&lt;string&gt; returns null
        /// for it.
        /// </summary>
        private static string S(JObject args, string key, string fallback) { return args != null && args.TryGetValue(key, out var t) && t != null ? t.Value<string>() ?? fallback : fallback; }
        /// <summary>
        /// These two envelopes are the only result shapes the public methods return.
        /// </summary>
        private static object Error(string msg) { return new { ok = false, error = msg }; }
        private static object Ok(object data) { return new { ok = true, data = data }; }
        /// <summary>
        /// Swallows every exception and returns default(T), for example 0 for the document-type
        /// code or null for a title.
        /// </summary>
        private static T Safe<T>(Func<T> func) { try { return func(); } catch { return default(T); } }
        /// <summary>
        /// A stored object together with the API type used for member lookup on it and its display
        /// summary.
        /// </summary>
        private sealed class ApiHandle
        {
            public object Value;
            public Type ApiType;
            public string Summary;
        }
        /// <summary>
        /// One catalog response: which type it covers, the members it credits, the context it was
        /// issued in, and when it was issued.
        /// </summary>
        private sealed class ApiCatalogEvidence
        {
            public string Token;
            public string ApiTypeName;
            public List<ApiCatalogMemberEvidence> Members;
            public string ContextIdentity;
            public DateTime CreatedAtUtc;
        }
        /// <summary>
        /// One member name of one kind, with every credited signature text. CanWrite is true if any
        /// merged descriptor was writable.
        /// </summary>
        private sealed class ApiCatalogMemberEvidence
        {
            public string Kind;
            public string Name;
            public bool CanWrite;
            /// <summary>
            /// Compared ordinally, matching how Signature and PropertySignature text is checked
            /// everywhere else.
            /// </summary>
            public HashSet<string> Signatures = new HashSet<string>(StringComparer.Ordinal);
        }
    }
}
