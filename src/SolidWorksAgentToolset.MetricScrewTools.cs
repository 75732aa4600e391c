/*
 * Stores a MetricScrewState as JSON in the document's custom property named
 * MetricScrewStatePropertyName, read and written through the custom property manager for the ""
 * configuration. Loading accepts only schema version 1. Capture and Restore move that state as a
 * string; restoring an empty string deletes the property and clears _lastMetricScrew. Errors are
 * swallowed, so failures show up as null or as no change.
 */
using Newtonsoft.Json;
using SolidWorks.Interop.sldworks;

using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    sealed partial class SolidWorksAgentToolset
    {
        /// <summary>
        /// Prefers the resolved property value over the raw one, and returns null for a missing
        /// model, an empty value, bad JSON or any schema other than 1.
        /// </summary>
        private static MetricScrewState LoadMetricScrewState(ModelDoc2 model)
        {
            if (model == null) return null;
            try
            {
                ICustomPropertyManager mgr = model.Extension.get_CustomPropertyManager("");
                if (mgr == null) return null;
                mgr.Get6(MetricScrewStatePropertyName, false, out string resolved, out string raw, out _, out _);
                string text = string.IsNullOrWhiteSpace(resolved) ? raw : resolved;
                if (string.IsNullOrWhiteSpace(text)) return null;
                MetricScrewState state = JsonConvert.DeserializeObject<MetricScrewState>(text);
                return state != null && state.SchemaVersion == 1 ? state : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Stamps the current title into the state, then replaces any existing value with compact
        /// JSON.
        /// </summary>
        private static void SaveMetricScrewState(ModelDoc2 model, MetricScrewState state)
        {
            if (model == null || state == null) return;
            try
            {
                state.DocumentTitle = model.GetTitle() ?? "";
                ICustomPropertyManager mgr = model.Extension.get_CustomPropertyManager("");
                if (mgr == null) return;
                string json = JsonConvert.SerializeObject(state, Formatting.None);
                mgr.Add3(MetricScrewStatePropertyName, (int)swCustomInfoType_e.swCustomInfoText,
                    json, (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
            }
            catch { }
        }

        /// <summary>
        /// Round-trips through LoadMetricScrewState, so an invalid stored state captures as "".
        /// </summary>
        private static string CaptureMetricScrewStateJson(ModelDoc2 model)
        {
            MetricScrewState state = LoadMetricScrewState(model);
            return state == null ? "" : JsonConvert.SerializeObject(state, Formatting.None);
        }

        /// <summary>
        /// A bad snapshot leaves the cache on the stored state, and an unsupported schema changes
        /// nothing.
        /// </summary>
        private void RestoreMetricScrewStateJson(ModelDoc2 model, string stateJson)
        {
            if (model == null) return;
            if (string.IsNullOrWhiteSpace(stateJson))
            {
                try
                {
                    ICustomPropertyManager mgr = model.Extension.get_CustomPropertyManager("");
                    mgr?.Delete2(MetricScrewStatePropertyName);
                }
                catch { }
                _lastMetricScrew = null;
                return;
            }
            try
            {
                MetricScrewState state = JsonConvert.DeserializeObject<MetricScrewState>(stateJson);
                if (state == null || state.SchemaVersion != 1) return;
                _lastMetricScrew = state;
                SaveMetricScrewState(model, state);
            }
            catch { _lastMetricScrew = LoadMetricScrewState(model); }
        }
    }
}
