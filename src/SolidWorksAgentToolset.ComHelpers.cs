/*
 * Static helpers that classify feature type names, walk a SolidWorks model's feature tree, and
 * read, set or call COM members by name through late-bound reflection. Each Try helper catches
 * every exception and reports failure through its bool return or a caller-chosen fallback.
 * SanitizeFileName turns arbitrary text into a usable file name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Kernel = SolidWorks.Interop.sldworks;
using Constants = SolidWorks.Interop.swconst;
using IO = System.IO;
using System.Management;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace GarsaLor
{
    internal sealed partial class SolidWorksAgentToolset
    {
        /// <summary>
        /// Case-insensitive substring test: "EdgeFlange" matches on "Flange", and "SMBaseFlange"
        /// matches on its prefix. A null type becomes empty and returns false.
        /// </summary>
        private static bool IsSheetMetalFeatureType(string type)
        {
            string value = type ?? string.Empty;
            return value.IndexOf("SheetMetal", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("Flange", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("FlatPattern", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("OneBend", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("Hem", StringComparison.OrdinalIgnoreCase) >= 0
                || value.StartsWith("SM", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lazily yields each top-level feature, followed directly by its first-level sub-features
        /// but not their children. Each loop stops after 10000 items, which bounds a feature chain
        /// that never ends.
        /// </summary>
        private static IEnumerable<Kernel.Feature> EnumerateFeaturesRecursive(Kernel.ModelDoc2 model)
        {
            Kernel.Feature feature = model == null ? null : model.FirstFeature() as Kernel.Feature;
            int safety = 0;
            while (feature != null && safety++ < 10000)
            {
                yield return feature;
                Kernel.Feature child = null;
                // If the sub-features cannot be read, the children are skipped rather than
                // stopping the walk.
                try { child = ((Kernel.IFeature)feature).GetFirstSubFeature() as Kernel.Feature; } catch { }
                int childSafety = 0;
                while (child != null && childSafety++ < 10000)
                {
                    yield return child;
                    try { child = ((Kernel.IFeature)child).GetNextSubFeature() as Kernel.Feature; }
                    catch { child = null; }
                }
                // This call sits outside any try, so an exception here propagates to whoever is
                // enumerating.
                feature = ((Kernel.IFeature)feature).GetNextFeature() as Kernel.Feature;
            }
        }

        private static bool TryGetComDouble(object target, string property, out double value)
        {
            value = 0;
            if (target == null) return false;
            try
            {
                // Reads the property by name through reflection and passes no arguments.
                object raw = target.GetType().InvokeMember(property, BindingFlags.GetProperty, null, target, new object[0]);
                // The invariant culture makes a string value such as "1.5" parse with a dot
                // decimal separator.
                value = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
                return true;
            }
            catch { return false; }
        }

        private static bool TrySetComProperty(object target, string property, object value)
        {
            if (target == null) return false;
            try
            {
                target.GetType().InvokeMember(property, BindingFlags.SetProperty, null, target, new[] { value });
                return true;
            }
            catch { return false; }
        }

        private static bool TryInvokeCom(object target, string member, object[] arguments, out object result)
        {
            result = null;
            if (target == null) return false;
            try
            {
                // A null argument array becomes an empty one, so the member is invoked with no
                // parameters.
                result = target.GetType().InvokeMember(member, BindingFlags.InvokeMethod, null, target, arguments ?? new object[0]);
                return true;
            }
            catch { return false; }
        }

        private static bool TryInvokeBoolean(object target, string member, object[] arguments, bool fallback)
        {
            object result;
            if (!TryInvokeCom(target, member, arguments, out result)) return fallback;
            // A result that cannot be converted to bool also yields the fallback.
            try { return Convert.ToBoolean(result); }
            catch { return fallback; }
        }

        private static string SanitizeFileName(string value)
        {
            // A null or blank value becomes "export". Each invalid character is replaced with an
            // underscore, so on Windows "a/b" becomes "a_b".
            string safe = string.IsNullOrWhiteSpace(value) ? "export" : value.Trim();
            foreach (char invalid in IO.Path.GetInvalidFileNameChars()) safe = safe.Replace(invalid, '_');
            return safe;
        }
    }
}
