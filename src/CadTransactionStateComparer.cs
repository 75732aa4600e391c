/*
 * Reduces a CAD session snapshot to a pipe-delimited text signature so two snapshots can be
 * compared with one ordinal string test. CreateSignature covers geometry, sheet-metal settings and
 * the feature list in a fixed order. CreateTaskSignature prefixes document identity, the dirty
 * flag and revision details, then embeds that geometric signature. The AreEquivalent methods
 * compare the signatures of an expected and an actual state, and the Append overloads write every
 * value culture-invariantly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GarsaLor
{
    internal static class CadTransactionStateComparer
    {
        public static string CreateSignature(CadSessionState state)
        {
            // A null state and one without an active document yield the same sentinel, so any two
            // such states compare as equivalent.
            if (state == null || !state.HasActiveDocument) return "no_document";
            StringBuilder signature = new StringBuilder(512);
            Append(signature, state.DocumentTitle);
            Append(signature, state.DocumentType);
            Append(signature, state.BodyCount);
            Append(signature, state.FaceCount);
            Append(signature, state.EdgeCount);
            Append(signature, state.FeatureCount);
            Append(signature, state.Volume);
            Append(signature, state.SurfaceArea);
            Append(signature, state.SizeX);
            Append(signature, state.SizeY);
            Append(signature, state.SizeZ);
            Append(signature, state.IsSheetMetal ? 1 : 0);
            Append(signature, state.HasFlatPattern ? 1 : 0);
            Append(signature, state.IsSheetMetalFlattened ? 1 : 0);
            Append(signature, state.SheetMetalThickness);
            Append(signature, state.SheetMetalBendRadius);
            Append(signature, state.SheetMetalKFactor);
            Append(signature, state.SheetMetalKFactorVerified ? 1 : 0);
            Append(signature, state.SheetMetalBendAllowanceType);
            Append(signature, state.SheetMetalBendAllowance);
            Append(signature, state.SheetMetalBendDeduction);
            Append(signature, state.SheetMetalBendTableFile);
            Append(signature, state.SheetMetalUsesMaterialParameters ? 1 : 0);
            Append(signature, state.SheetMetalHasBendParameterOverride ? 1 : 0);
            Append(signature, state.SheetMetalOverridesBendParameters ? 1 : 0);
            // Features are appended in list order, so reordering them changes the signature. A
            // null entry still adds two empty fields and a 0, keeping later features at the same
            // positions, and a null list counts as empty.
            foreach (CadFeatureState feature in state.Features ?? new List<CadFeatureState>())
            {
                Append(signature, feature == null ? "" : feature.Name);
                Append(signature, feature == null ? "" : feature.Type);
                Append(signature, feature != null && feature.IsSuppressed ? 1 : 0);
            }
            return signature.ToString();
        }

        public static string CreateTaskSignature(CadSessionState state)
        {
            if (state == null || !state.HasActiveDocument) return "no_document";
            StringBuilder signature = new StringBuilder(640);
            // Path and configuration name are upper-cased, so they compare without regard to case.
            Append(signature, (state.DocumentPath ?? "").ToUpperInvariant());
            Append(signature, state.IsDirty ? 1 : 0);
            CadDocumentRevisionToken documentRevision = state.DocumentRevision;
            Append(signature, documentRevision != null && documentRevision.Available ? 1 : 0);
            Append(signature, documentRevision == null ? 0 : documentRevision.DocumentType);
            Append(signature, documentRevision == null ? "" : (documentRevision.ConfigurationName ?? "").ToUpperInvariant());
            // The geometric signature is appended as one field, so task equivalence also requires
            // geometric equivalence.
            Append(signature, CreateSignature(state));
            return signature.ToString();
        }

        public static bool AreEquivalent(CadSessionState expected, CadSessionState actual)
        {
            return string.Equals(CreateSignature(expected), CreateSignature(actual), StringComparison.Ordinal);
        }

        public static bool AreEquivalentForTask(CadSessionState expected, CadSessionState actual)
        {
            return string.Equals(
                CreateTaskSignature(expected),
                CreateTaskSignature(actual),
                StringComparison.Ordinal);
        }

        private static void Append(StringBuilder target, string value)
        {
            target.Append(value ?? "").Append('|');
        }

        private static void Append(StringBuilder target, int value)
        {
            target.Append(value.ToString(CultureInfo.InvariantCulture)).Append('|');
        }

        private static void Append(StringBuilder target, double value)
        {
            // Rounding to 12 decimals hides floating-point noise before the round-trip "R" format:
            // 0.1 + 0.2 gives 0.30000000000000004, which rounds to 0.3 and prints as "0.3".
            target.Append(Math.Round(value, 12).ToString("R", CultureInfo.InvariantCulture)).Append('|');
        }
    }
}
