/*
 * Keeps a small JSON record inside an open SolidWorks document, stored as a document-level custom
 * text property, that maps tracked CAD entities to persistent references with name and type
 * fallbacks. Track loads the record, matches the entity by its base64 persistent reference or
 * appends a new entry, caps the list and writes the record back. Resolve reloads the record,
 * checks that the reference carries the same document id and turns it back into a live object.
 * Load and Save are the only paths to the property, and API failures fall back to an empty record
 * or a silent no-op.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    /// <summary>
    /// Metadatos persistentes de identidad de entidades de un documento CAD abierto.
    /// </summary>
    internal sealed class CadDocumentAgentMetadata
    {
        /// <summary>
        /// Serialized with the rest of the record, so the stored JSON carries its format number.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        /// <summary>
        /// A fresh record gets a new random id in "N" format (32 hex digits, no dashes); once Save
        /// has run, deserialization replaces it with the stored id, so references made by Track
        /// stay tied to this document.
        /// </summary>
        public string DocumentId { get; set; } = Guid.NewGuid().ToString("N");
        public List<CadEntityRef> Entities { get; set; } = new List<CadEntityRef>();
    }

    /// <summary>
    /// Infraestructura de identidad estable. Produce referencias persistentes de SolidWorks
    /// cuando están disponibles y conserva nombres como fallback controlado.
    /// </summary>
    internal sealed class CadEntityIdentityStore
    {
        /// <summary>
        /// Load and Save must use this same property name to find the record.
        /// </summary>
        private const string MetadataPropertyName = "AlredexTools.Agent.Metadata";
        /// <summary>
        /// Upper bound on stored entries, enforced in Track after each append.
        /// </summary>
        private const int MaximumTrackedEntities = 64;

        /// <summary>
        /// Returns the stored entry for the entity, creating it on first sight and otherwise
        /// refreshing its fallback name, type and active configuration; the whole record is saved
        /// on every call, and null comes back only for a null model or entity.
        /// </summary>
        public CadEntityRef Track(ModelDoc2 model, object entity, string kind, string fallbackName, string fallbackType)
        {
            if (model == null || entity == null) return null;

            var metadata = Load(model);
            string persistent = GetPersistentReference(model, entity);
            // Matching uses the exact persistent-reference text only; when SolidWorks gives no
            // reference the string is empty, nothing matches, and each such call adds a new entry.
            var existing = metadata.Entities.FirstOrDefault(item =>
                !string.IsNullOrWhiteSpace(persistent) &&
                string.Equals(item.PersistentReferenceBase64, persistent, StringComparison.Ordinal));

            if (existing == null)
            {
                existing = new CadEntityRef
                {
                    DocumentId = metadata.DocumentId,
                    Kind = kind ?? "entity",
                    PersistentReferenceBase64 = persistent,
                    FallbackName = fallbackName ?? "",
                    FallbackType = fallbackType ?? "",
                    Configuration = GetActiveConfiguration(model)
                };
                metadata.Entities.Add(existing);
            }
            else
            {
                // A null fallback keeps the previous value, while an empty string overwrites it.
                existing.FallbackName = fallbackName ?? existing.FallbackName;
                existing.FallbackType = fallbackType ?? existing.FallbackType;
                existing.Configuration = GetActiveConfiguration(model);
            }

            // Past 64 entries, the ones with the latest CreatedAtUtc are kept and the rest
            // dropped; e.g. 65 entries become the 64 newest.
            if (metadata.Entities.Count > MaximumTrackedEntities)
                metadata.Entities = metadata.Entities.OrderByDescending(item => item.CreatedAtUtc).Take(MaximumTrackedEntities).ToList();
            Save(model, metadata);
            return existing;
        }

        /// <summary>
        /// Tries the persistent reference first, then, for kind "feature" only, a case-insensitive
        /// name walk through the feature tree. Returns null when the document ids differ, which
        /// also happens when the document has no stored record, because Load then hands back a
        /// fresh random id.
        /// </summary>
        public object Resolve(ModelDoc2 model, CadEntityRef reference)
        {
            if (model == null || reference == null) return null;
            var metadata = Load(model);
            if (!string.Equals(metadata.DocumentId, reference.DocumentId, StringComparison.OrdinalIgnoreCase)) return null;

            if (reference.HasPersistentReference)
            {
                try
                {
                    // Bad base64 or an API exception lands in the empty catch and falls through to
                    // the name fallback.
                    byte[] bytes = Convert.FromBase64String(reference.PersistentReferenceBase64);
                    int warning;
                    object resolved = model.Extension.GetObjectByPersistReference3(bytes, out warning);
                    if (resolved != null) return resolved;
                }
                catch { }
            }

            if (!string.IsNullOrWhiteSpace(reference.FallbackName) && string.Equals(reference.Kind, "feature", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Feature feature = model.FirstFeature() as Feature;
                    // The guard bounds the walk to 10000 features; the first feature whose name
                    // matches wins.
                    for (int guard = 0; feature != null && guard++ < 10000; feature = feature.GetNextFeature() as Feature)
                    {
                        if (string.Equals(feature.Name, reference.FallbackName, StringComparison.OrdinalIgnoreCase)) return feature;
                    }
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Reads the record from the document-level custom property (empty configuration name); a
        /// missing property, empty text, unparsable JSON or a record without an id all yield a new
        /// default record with a new random id.
        /// </summary>
        public CadDocumentAgentMetadata Load(ModelDoc2 model)
        {
            if (model == null) return new CadDocumentAgentMetadata();
            try
            {
                var manager = model.Extension.get_CustomPropertyManager("");
                if (manager != null)
                {
                    manager.Get6(MetadataPropertyName, false,
                        out string expanded, out string raw, out bool wasResolved, out bool wasDelta);
                    // The evaluated value is preferred; the raw text is used when evaluation
                    // yields nothing.
                    string json = string.IsNullOrWhiteSpace(expanded) ? raw : expanded;
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        var loaded = Newtonsoft.Json.JsonConvert.DeserializeObject<CadDocumentAgentMetadata>(json);
                        if (loaded != null && !string.IsNullOrWhiteSpace(loaded.DocumentId)) return loaded;
                    }
                }
            }
            catch { }
            return new CadDocumentAgentMetadata();
        }

        private static void Save(ModelDoc2 model, CadDocumentAgentMetadata metadata)
        {
            if (model == null || metadata == null) return;
            try
            {
                var manager = model.Extension.get_CustomPropertyManager("");
                if (manager == null) return;
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(metadata, Newtonsoft.Json.Formatting.None);
                // The replace option overwrites the earlier JSON when the property already exists;
                // any failure is swallowed and the stored record stays as it was.
                manager.Add3(MetadataPropertyName, (int)swCustomInfoType_e.swCustomInfoText, json,
                    (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
            }
            catch { }
        }

        /// <summary>
        /// Produces the base64 text of the entity's persistent reference, or an empty string when
        /// the API returns no bytes or throws; Track treats the empty string as having no
        /// reference.
        /// </summary>
        private static string GetPersistentReference(ModelDoc2 model, object entity)
        {
            try
            {
                object raw = model.Extension.GetPersistReference3(entity);
                byte[] bytes = raw as byte[];
                return bytes != null && bytes.Length > 0 ? Convert.ToBase64String(bytes) : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Name of the active configuration, or empty when there is none or the call fails.
        /// </summary>
        private static string GetActiveConfiguration(ModelDoc2 model)
        {
            try { return model.ConfigurationManager.ActiveConfiguration?.Name ?? ""; }
            catch { return ""; }
        }
    }
}
