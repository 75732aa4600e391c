/*
 * Detects the running SOLIDWORKS host's version and derives a capability profile from it. Detect
 * reads the host revision string, parses the text before its first dot as the major version, and
 * turns that into a year. It then fills a case-insensitive capability map in which every entry
 * takes the single IsSupported result. Callers query Supports or Capabilities after Detect has
 * built the profile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SolidWorks.Interop.sldworks;

namespace GarsaLor
{
    /// <summary>
    /// Perfil de capacidades para el rango soportado por la documentacion oficial:
    /// SOLIDWORKS API 2022 o posterior (revision interna 30 o superior).
    /// </summary>
    internal sealed class SolidWorksCompatibilityProfile
    {
        public const int MinimumSupportedYear = 2022;
        public const int MinimumSupportedMajor = 30;

        private readonly Dictionary<string, bool> _capabilities = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public string Revision { get; private set; }
        public int MajorVersion { get; private set; }
        public int SolidWorksYear { get; private set; }
        public bool IsVersionKnown { get; private set; }

        /// <summary>
        /// Si el host no expone revision (instancia temporal/desconocida), no bloqueamos.
        /// </summary>
        public bool IsSupported
        {
            // An unknown version counts as supported; with a known one, major 29 gives false and
            // 30 gives true.
            get { return !IsVersionKnown || MajorVersion >= MinimumSupportedMajor; }
        }

        public IReadOnlyDictionary<string, bool> Capabilities
        {
            get { return _capabilities; }
        }

        public bool Supports(string capability)
        {
            bool enabled;
            // Blank names return false without a lookup, and names match regardless of case
            // because of the map's comparer.
            return !string.IsNullOrWhiteSpace(capability)
                   && _capabilities.TryGetValue(capability, out enabled)
                   && enabled;
        }

        public static SolidWorksCompatibilityProfile Detect(SldWorks sw)
        {
            var profile = new SolidWorksCompatibilityProfile();
            string revision = "";
            try
            {
                // A null host or a throwing call leaves the revision empty, which later makes
                // IsVersionKnown false.
                revision = sw == null ? "" : sw.RevisionNumber() ?? "";
            }
            catch
            {
                // Ignora instancias adjuntas parcialmente inicializadas.
            }

            profile.Revision = revision;
            // For "30.1.0" this yields "30"; a revision with no dot is parsed whole.
            string majorText = string.IsNullOrWhiteSpace(revision) ? "" : revision.Split('.')[0];
            int major;
            profile.IsVersionKnown = int.TryParse(majorText, NumberStyles.Integer, CultureInfo.InvariantCulture, out major);
            profile.MajorVersion = profile.IsVersionKnown ? major : 0;
            // Major 30 maps to 30 + 1992 = 2022.
            profile.SolidWorksYear = profile.IsVersionKnown ? major + 1992 : 0;

            // Every capability shares this one flag, so an undetectable version enables all of
            // them.
            bool base2022Api = profile.IsSupported;
            profile._capabilities["core.modeling"] = base2022Api;
            profile._capabilities["persistent.references"] = base2022Api;
            profile._capabilities["modeled.metric.thread"] = base2022Api;
            profile._capabilities["delete.body.cleanup"] = base2022Api;
            profile._capabilities["surface.modeling"] = base2022Api;
            profile._capabilities["sheet.metal"] = base2022Api;
            profile._capabilities["assemblies"] = base2022Api;
            profile._capabilities["drawings"] = base2022Api;
            return profile;
        }

        public string ToDisplayString()
        {
            // Without a parsed version, the fallback text is shown instead of a year and revision.
            return IsVersionKnown
                ? "SOLIDWORKS " + SolidWorksYear + " (revision " + Revision + ")"
                : "SOLIDWORKS 2022 o posterior (version pendiente de detectar)";
        }
    }
}
