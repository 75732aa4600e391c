/*
 * Decides whether a CAD task, or one tool call inside it, really did what was asked, by comparing
 * the plan, session-state snapshots and the JSON payloads that tools return. Verify judges a whole
 * task. It gates on the plan and the final state, and handles inspect-only plans on their own
 * path. Otherwise it checks required steps against step status and journal records, then runs
 * narrow checks that each return silently unless the plan has their shape. VerifyMutation judges a
 * single call by its metadata effect, then picks a tool-specific checker by tool name that reads
 * the result's data object. Every check only appends to Errors or Warnings, and Finish derives
 * Success and Summary from Errors; the terminal sheet-metal audit links both paths by re-running
 * VerifyMutation on the last journal record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarsaLor
{
    /// <summary>
    /// The class has no fields. Every check reads only its parameters, so one instance can serve
    /// any number of verifications in any order.
    /// </summary>
    internal sealed class CadVerificationService
    {
        /// <summary>
        /// Returns a result whose Success is true only if no error was added. A null plan or state
        /// stops at once with a single error. Inspect plans return before the document, rebuild,
        /// sketch and step checks below. Other plans gather every problem found rather than
        /// stopping at the first, except when no active document exists.
        /// </summary>
        public CadVerificationResult Verify(CadTaskPlan plan, CadSessionState state,
            CadExecutionJournal journal)
        {
            var result = new CadVerificationResult();

            // The plan must be checked first because every later branch reads its mode, steps,
            // constraints or request.
            if (plan == null)
            {
                result.Errors.Add("No existe un plan estructurado para verificar la tarea.");
                return Finish(result);
            }

            if (state == null)
            {
                result.Errors.Add("No se pudo capturar el estado final de SolidWorks.");
                return Finish(result);
            }

            // Inspect plans are judged only by journal evidence per required step. An inspect plan
            // with no required steps therefore adds no error and finishes successfully.
            if (plan.OperationMode == CadTaskOperationMode.Inspect)
            {
                // Failed, rolled-back, or partial tool attempts are evidence, not proof.
                // Inspection completion therefore requires an ordered successful consultation.
                foreach (var step in plan.Steps.Where(value => value.Required))
                {
                    // Takes the earliest journal record for the step's preferred tool that
                    // succeeded and was not rolled back, so later repeats of the same tool are not
                    // consulted. A step with a blank PreferredTool can never match, and a null
                    // journal gives null evidence for every step; both end in an error.
                    var evidence = journal == null ? null :
                        journal.Records.FirstOrDefault(record =>
                        record != null && record.Success && !record.RolledBack &&
                        !string.IsNullOrWhiteSpace(step.PreferredTool) &&
                        string.Equals(record.ToolName, step.PreferredTool,
                            StringComparison.OrdinalIgnoreCase));
                    JObject evidenceResult = null;
                    if (evidence != null)
                    {
                        // A null ResultJson becomes an empty string, which JObject.Parse rejects
                        // with a JsonException, so a missing payload and malformed JSON both leave
                        // evidenceResult null.
                        try { evidenceResult = JObject.Parse(evidence.ResultJson ?? ""); }
                        catch (JsonException) { evidenceResult = null; }
                    }

                    // A successful consultation of a different active document is not evidence
                    // that the requested part was inspected.
                    var identityMatches = true;
                    if (evidenceResult != null && evidence != null &&
                        string.Equals(evidence.ToolName, "get_active_doc_info",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        // The tool's own hasActiveDoc flag must be present and agree with the
                        // After snapshot. For example, a payload reporting true while After shows
                        // no active document sets identityMatches to false and yields an error for
                        // the step.
                        var data = evidenceResult["data"] as JObject;
                        var reportedActive = data?.Value<bool?>("hasActiveDoc");
                        identityMatches = reportedActive.HasValue &&
                            evidence.After != null &&
                            reportedActive.Value == evidence.After.HasActiveDocument;
                    }

                    // If evidenceResult is null the first operand is false, so the negated
                    // condition is true and an error is added. This short-circuit also guarantees
                    // evidence is non-null before TransactionId and the snapshots are read. The
                    // record must have an empty transaction id, no geometric progress, and Before,
                    // After and the final state must all pass the read-only equivalence check.
                    if (!((evidenceResult?.Value<bool?>("ok") == true) && identityMatches &&
                        evidence.TransactionId == Guid.Empty &&
                        !evidence.HasGeometricProgress &&
                        evidence.Before != null && evidence.After != null &&
                        CadGeometryProgress.AreEquivalentForReadOnly(
                            evidence.Before, evidence.After) &&
                        CadGeometryProgress.AreEquivalentForReadOnly(evidence.After, state)))
                    {
                        // The message falls back from Description to Id to a fixed text, so a step
                        // with neither still produces a readable error.
                        result.Errors.Add("La consulta no tiene evidencia real para el paso requerido: " +
                            (step.Description ?? step.Id ?? "sin descripcion"));
                    }
                }

                return Finish(result);
            }

            // Without an active document the remaining checks would read properties of a session
            // with nothing open, so a single error is returned here.
            if (!state.HasActiveDocument)
            {
                result.Errors.Add("No hay un documento activo al finalizar.");
                return Finish(result);
            }

            // This check and the open-sketch check below add errors without returning, so a
            // rebuild failure and a leftover sketch are reported together.
            if (!state.RebuildSucceeded)
                result.Errors.Add("SolidWorks no pudo reconstruir completamente el documento.");

            if (state.HasActiveSketch)
                result.Errors.Add("Quedo un croquis abierto al finalizar la tarea.");

            // A part plan with at least one geometry-capability step must end with a body. For
            // example, a sketch plus extrusion plan ending with BodyCount 0 fails. A plan whose
            // steps are all 'verify' capability skips this check even with no body.
            if (string.Equals(plan.DocumentType, "part", StringComparison.OrdinalIgnoreCase) &&
                plan.Steps.Any(s => IsGeometryCapability(s.Capability)) &&
                (state.BodyCount <= 0))
            {
                result.Errors.Add("La pieza no contiene ningun cuerpo solido.");
            }

            // Each required step is accepted by the first rule that holds: the plan already marks
            // it Completed, the final state alone proves an inspection, it is a 'verify' step and
            // the rebuild succeeded, or the journal shows matching success. Only a step that fails
            // every rule adds a pending-step error.
            foreach (var step in plan.Steps.Where(s => s.Required))
            {
                if (step.Status == CadPlanStepStatus.Completed)
                    continue;

                // A successful final read-only inspection can prove requests about the
                // already-created body (e.g. three bounding dimensions after a rebuild).
                if (CadTaskPlan.CanCompleteInspectionFromState(step, state))
                    continue;

                // A 'verify' capability step needs no journal record; a successful final rebuild
                // is taken as its proof.
                if (string.Equals(step.Capability, "verify", StringComparison.OrdinalIgnoreCase) &&
                    state.RebuildSucceeded)
                    continue;

                // A preferred tool may legitimately be needed more than once when a long
                // pattern cannot be created in one validated operation. Accepting either the
                // same tool or a successful operation for the capability avoids a false
                // "incomplete" result after a genuinely multi-pass task.
                if (journal != null)
                {
                    // A step that names a preferred tool can only be satisfied by that exact tool.
                    // Capability-level evidence is consulted only when the step names no tool, so
                    // a named-tool step is never accepted because some other tool of the same
                    // capability succeeded.
                    var exactTool = !string.IsNullOrWhiteSpace(step.PreferredTool) &&
                        journal.HasSuccessfulTool(step.PreferredTool);
                    // Capability evidence first asks the journal directly, then falls back to the
                    // broader grouping in CapabilitySatisfiedByJournal, where 'model', 'feature'
                    // and 'geometry' accept any successful geometry record.
                    var capabilityEvidence = string.IsNullOrWhiteSpace(step.PreferredTool) &&
                        (journal.HasSuccessfulCapability(step.Capability) ||
                            CapabilitySatisfiedByJournal(step.Capability, journal));
                    if (exactTool || capabilityEvidence)
                        continue;
                }

                result.Errors.Add("Paso requerido pendiente: " +
                    (step.Description ?? step.Id ?? "sin descripcion"));
            }

            // These journal-level errors are independent of the step loop, so a plan whose steps
            // were all marked Completed still fails when no record exists or none succeeded.
            if (journal == null || journal.Records.Count == 0)
            {
                result.Errors.Add("No existe evidencia de ejecucion de herramientas para la tarea.");
            }
            else if (!journal.Records.Any(r => r.Success))
            {
                result.Errors.Add("Ninguna herramienta termino correctamente.");
            }

            // Each of these checks inspects the plan itself and returns without touching the
            // result when the plan does not fit its pattern, so calling all four is harmless for
            // unrelated tasks.
            VerifyBasicCircularExtrusionEnvelope(plan, state, journal, result);
            VerifyExplicitRevolvedRectangleProfile(plan, journal, result);
            VerifyRebuildInspectionResult(plan, state, journal, result);
            VerifyTerminalStatePreservingAudit(plan, state, journal, result);

            // A multi-body part only adds a warning, which Finish ignores when setting Success.
            // This comparison of DocumentType is ordinal and case-sensitive, unlike the
            // case-insensitive plan check above.
            if (state.DocumentType == "part" && state.BodyCount > 1)
                result.Warnings.Add("La pieza contiene varios cuerpos; verifica que sea intencional.");

            return Finish(result);
        }
        /// <summary>
        /// Applies only to requests that CadRequestSemantics classifies as rebuild inspections. It
        /// demands that the last body inspection proves one healthy solid, that measured dimensions
        /// match any three explicit width, height and depth constraints, and, when asked, that the
        /// tree holds a native revolved cut. The final state must also show one rebuilt body.
        /// </summary>
        private static void VerifyRebuildInspectionResult(CadTaskPlan plan,
            CadSessionState state, CadExecutionJournal journal,
            CadVerificationResult verification)
        {
            if (plan == null || state == null || journal == null ||
                !CadRequestSemantics.IsRebuildInspectionRequest(plan.Request)) return;

            // LastOrDefault takes the most recent successful, non-rolled-back body inspection, so
            // an earlier inspection before later edits is not what is judged.
            var inspection = journal.Records.LastOrDefault(record =>
                record != null && record.Success && !record.RolledBack &&
                string.Equals(record.ToolName, "inspect_part_bodies",
                    StringComparison.OrdinalIgnoreCase));
            var data = ParseRecordData(inspection);
            var bodies = data == null ? null : data["bodies"] as JArray;
            // Exactly one solid, zero surfaces and one body entry are required. The method returns
            // on failure because the checks below index bodies[0].
            if (data == null || data.Value<int?>("solid_count") != 1 ||
                data.Value<int?>("surface_count") != 0 || bodies == null ||
                bodies.Count != 1)
            {
                verification.Errors.Add(
                    "La inspeccion no acredito exactamente un cuerpo solido.");
                return;
            }

            // If bodies[0] is not an object, body is null, the first operand is already true and
            // body.Value is never reached. Otherwise the body must report integrity_checked true
            // and a fault_count of exactly 0.
            var body = bodies[0] as JObject;
            if (body?.Value<bool?>("integrity_checked") != true ||
                body.Value<int?>("fault_count") != 0)
            {
                verification.Errors.Add("Body2.Check3 no acredito un cuerpo solido sano.");
            }

            // Collects SI values of width, height and depth constraints and sorts them ascending.
            // Repeated names are kept, so a plan with four such constraints has four values and
            // skips the dimension comparison below.
            var expected = (plan.Constraints ?? new List<CadPlanConstraint>())
                .Where(constraint =>
                    constraint != null && constraint.SiValue.HasValue &&
                    (string.Equals(constraint.Name, "width", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(constraint.Name, "height", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(constraint.Name, "depth", StringComparison.OrdinalIgnoreCase)))
                .Select(constraint => constraint.SiValue.Value)
                .OrderBy(value => value).ToList();
            // Both lists are sorted, so values are matched by rank rather than by axis. For
            // example, requested 0.01, 0.02 and 0.03 match a body reporting [0.03, 0.01, 0.02]
            // because both sort to the same order.
            var measuredDimensions = body?["dimensions"] is JArray dimensions
                ? dimensions.Values<double>().OrderBy(value => value).ToList()
                : new List<double>();
            // The comparison runs only when exactly three values are expected. A measured count
            // other than three short-circuits before measuredDimensions is indexed; otherwise each
            // pair must agree within MatchesExplicitLength's tight tolerance.
            if (expected.Count == 3 && (measuredDimensions.Count != 3 ||
                expected.Where((expectedValue, index) =>
                    !MatchesExplicitLength(measuredDimensions[index], expectedValue)).Any()))
            {
                verification.Errors.Add(
                    "La envolvente BREP medida no coincide con las tres dimensiones solicitadas.");
            }

            // The revolved-cut check is added only when the request text mentions both a cut and a
            // revolution.
            if (RequestsNativeRevolvedCut(plan.Request))
            {
                var treeRecord = journal.Records.LastOrDefault(record =>
                    record != null && record.Success && !record.RolledBack &&
                    string.Equals(record.ToolName, "list_features",
                        StringComparison.OrdinalIgnoreCase));
                var treeData = ParseRecordData(treeRecord);
                var features = treeData?["features"] as JArray;
                var hasNativeRevolvedCut = features != null && features.OfType<JObject>().Any(feature =>
                {
                    // Feature types are lowercased and stripped of underscores, then any type
                    // containing both 'rev' and 'cut' counts. For example, a type 'REV_CUT'
                    // becomes 'revcut' and passes.
                    var name = (feature.Value<string>("type") ?? "")
                        .Replace("_", "").ToLowerInvariant();
                    return name.Contains("rev") && name.Contains("cut");
                });
                if (!hasNativeRevolvedCut)
                {
                    verification.Errors.Add(
                        "El arbol no acredito un corte por revolucion nativo.");
                }
            }

            // This final-state check still runs after the dimension or tree errors above, but not
            // after the early return for a missing single solid.
            if (state.BodyCount != 1 || !state.RebuildSucceeded)
            {
                verification.Errors.Add(
                    "El estado final reconstruido no conserva exactamente un cuerpo solido sano.");
            }
        }


        /// <summary>
        /// Returns the data object of a record's result JSON, or null for a null record, blank or
        /// malformed JSON, or a 'data' member that is not an object. Unlike ResultData it does not
        /// look at the 'ok' flag.
        /// </summary>
        private static JObject ParseRecordData(CadExecutionRecord record)
        {
            if (record == null || string.IsNullOrWhiteSpace(record.ResultJson)) return null;
            try { return JObject.Parse(record.ResultJson)["data"] as JObject; }
            catch (JsonException) { return null; }
        }

        /// <summary>
        /// Both patterns must match the lowercased request. Each anchors the word start, so 'corte
        /// por revolución' matches both, while 'undercut' does not match the cut pattern because no
        /// word boundary precedes 'cut'. The trailing \w* lets forms like 'cuts' or 'revolved'
        /// match.
        /// </summary>
        private static bool RequestsNativeRevolvedCut(string request)
        {
            var text = (request ?? "").ToLowerInvariant();
            return Regex.IsMatch(text, @"\b(corte|cut)\w*\b") &&
                Regex.IsMatch(text, @"\b(revoluci[oó]n|revolved|revolve)\w*\b");
        }
        /// <summary>
        /// Checks the simplest circle-then-extrude plan: the last circle record must prove the
        /// explicit radius natively, and the final single body's bounding sizes must equal
        /// diameter, diameter and depth in some order.
        /// </summary>
        private static void VerifyBasicCircularExtrusionEnvelope(CadTaskPlan plan,
            CadSessionState state, CadExecutionJournal journal,
            CadVerificationResult verification)
        {
            if (plan == null || state == null || journal == null) return;

            // Rebuild-only and other broader generated plans may legitimately contain
            // tools outside this specific primitive contract. The
            // profile/envelope comparison belongs only to plans made entirely from
            // executable circle and extrusion tools, and must not veto unrelated plans.
            var supportedTools = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "get_active_doc_info", "create_new_part", "create_new_sketch",
                "create_sketch_circle", "sketch_circle", "add_sketch_dimension",
                "add_sketch_relation", "fully_define_active_sketch", "exit_sketch",
                "create_extrusion", "extrude_boss", "inspect_part_bodies",
                "get_textual_feature_tree", "rebuild_model"
            };
            if ((plan.Steps ?? new List<CadPlanStep>()).Any(step =>
                step != null && step.Required && !string.IsNullOrWhiteSpace(step.PreferredTool) &&
                !supportedTools.Contains(step.PreferredTool))) return;

            // Circle and extrusion steps are counted separately because the envelope is only
            // defined for exactly one of each.
            var circleSteps = plan.Steps.Where(step => step != null && step.Required &&
                (string.Equals(step.PreferredTool, "create_sketch_circle",
                    StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(step.PreferredTool, "sketch_circle",
                    StringComparison.OrdinalIgnoreCase))).ToList();
            var extrusionSteps = plan.Steps.Where(step => step != null && step.Required &&
                (string.Equals(step.PreferredTool, "create_extrusion",
                    StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(step.PreferredTool, "extrude_boss",
                    StringComparison.OrdinalIgnoreCase))).ToList();
            // Only explicit, positive diameter and depth constraints count; inferred or zero
            // values are excluded, and more than one of either skips the check.
            var diameters = (plan.Constraints ?? new List<CadPlanConstraint>())
                .Where(value => value != null &&
                    string.Equals(value.Name, "diameter", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(value.Source, "explicit", StringComparison.OrdinalIgnoreCase) &&
                    value.SiValue.HasValue && value.SiValue.Value > 0)
                .Select(value => value.SiValue.Value).ToList();
            var depths = (plan.Constraints ?? new List<CadPlanConstraint>())
                .Where(value => value != null &&
                    string.Equals(value.Name, "depth", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(value.Source, "explicit", StringComparison.OrdinalIgnoreCase) &&
                    value.SiValue.HasValue && value.SiValue.Value > 0)
                .Select(value => value.SiValue.Value).ToList();

            // Verify this exact envelope only when the plan contains one explicit
            // circle plus one linear extrusion.
            if (circleSteps.Count != 1 || extrusionSteps.Count != 1 ||
                diameters.Count != 1 || depths.Count != 1) return;

            // Uses the most recent successful, non-rolled-back circle record, so an earlier failed
            // or replaced circle is not used as proof.
            var circleEvidence = journal.Records.LastOrDefault(record =>
                record != null && record.Success && !record.RolledBack &&
                (string.Equals(record.ToolName, "create_sketch_circle",
                    StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(record.ToolName, "sketch_circle",
                    StringComparison.OrdinalIgnoreCase)));
            JObject circleData = null;
            try
            {
                var result = circleEvidence == null ? null :
                    JObject.Parse(circleEvidence.ResultJson ?? "");
                circleData = result?["data"] as JObject;
            }
            catch (JsonException) { circleData = null; }

            // Radius is half the explicit diameter. For diameter 0.02 the expected radius is 0.01
            // and the relative tolerance 1e-10 is raised to the 1e-9 floor.
            var expectedRadius = diameters[0] / 2.0;
            var tolerance = Math.Max(1e-9, expectedRadius * 1e-8);
            // A missing payload, an unverified geometry flag, a missing radius or a radius off by
            // more than the tolerance all give the same error. The method does not return here, so
            // the envelope is still checked.
            if (circleData == null ||
                circleData.Value<bool?>("geometry_verified") != true ||
                circleData.Value<double?>("actual_radius") == null ||
                Math.Abs(circleData.Value<double>("actual_radius") - expectedRadius) > tolerance)
            {
                verification.Errors.Add(
                    "El circulo final no acredita el diametro explicito mediante geometria nativa.");
            }

            // The envelope comparison reads whole-model sizes, so it is only meaningful for
            // exactly one body; any other count adds an error and stops.
            if (state.BodyCount != 1)
            {
                verification.Errors.Add(
                    "La extrusion circular basica debe terminar como un unico cuerpo solido.");
                return;
            }

            // Absolute sizes are sorted and compared with the sorted expected triple. For diameter
            // 0.02 and depth 0.05, sizes X 0.05, Y 0.02, Z 0.02 sort to [0.02, 0.02, 0.05] and
            // match whichever axis was extruded along.
            var measured = new[]
            {
                Math.Abs(state.SizeX), Math.Abs(state.SizeY), Math.Abs(state.SizeZ)
            };
            var expected = new[] { diameters[0], diameters[0], depths[0] };
            Array.Sort(measured);
            Array.Sort(expected);
            for (var i = 0; i < measured.Length; i++)
            {
                // Per-axis tolerance is 1e-5 relative with a 1e-7 floor. For 0.02 that gives 2e-7,
                // and for 0.05 it gives 5e-7.
                var axisTolerance = Math.Max(1e-7, Math.Abs(expected[i]) * 1e-5);
                if (Math.Abs(measured[i] - expected[i]) <= axisTolerance) continue;

                verification.Errors.Add(
                    "La envolvente medida del cuerpo no coincide con el diametro y la profundidad explicitos.");
                // Break so that one mismatch adds a single envelope error rather than one per
                // axis.
                break;
            }
        }

        /// <summary>
        /// Runs only when CadToolArgumentNormalizer resolves an explicit revolved rectangle from
        /// the plan. That call supplies the revolution axis orientation, expectedAxiality, inner
        /// and outer radii and the axial interval, which are compared with the last native
        /// rectangle's bounds.
        /// </summary>
        private static void VerifyExplicitRevolvedRectangleProfile(CadTaskPlan plan,
            CadExecutionJournal journal, CadVerificationResult verification)
        {
            if (plan == null || journal == null ||
                !CadToolArgumentNormalizer.TryResolveExplicitRevolvedRectangleProfile(
                    plan, out var revolveAroundY, out var expectedAxiality,
                    out var expectedInner, out var expectedOuter,
                    out var expectedMinimum, out var expectedMaximum))
                return;

            // The most recent successful, non-rolled-back rectangle record is taken as the profile
            // that was revolved.
            var rectangleEvidence = journal.Records.LastOrDefault(record =>
                record != null && record.Success && !record.RolledBack &&
                string.Equals(record.ToolName, "create_sketch_rectangle", StringComparison.OrdinalIgnoreCase));
            JObject rectangleData = null;
            try
            {
                var result = rectangleEvidence == null ? null :
                    JObject.Parse(rectangleEvidence.ResultJson ?? "");
                rectangleData = result?["data"] as JObject;
            }
            catch (JsonException) { rectangleData = null; }

            var minimumX = rectangleData?.Value<double?>("actual_min_x");
            var minimumY = rectangleData?.Value<double?>("actual_min_y");
            var maximumX = rectangleData?.Value<double?>("actual_max_x");
            var maximumY = rectangleData?.Value<double?>("actual_max_y");
            // All four bounds, a verified geometry flag and exactly four segments are required;
            // otherwise the radius and interval comparisons below would have nothing to read.
            if (rectangleData == null || rectangleData.Value<bool?>("geometry_verified") != true ||
                rectangleData.Value<int?>("segment_count") != 4 ||
                minimumX == null || minimumY == null || maximumX == null || maximumY == null)
            {
                verification.Errors.Add(
                    "El perfil rectangular del corte por revolucion no tiene evidencia geometrica nativa suficiente.");
                return;
            }

            // When revolving around Y, X coordinates measure radial distance from expectedAxiality
            // and Y gives the axial interval; otherwise the roles swap. For example, around Y with
            // expectedAxiality 0 and X bounds 0.01 and 0.03, the distances are 0.01 and 0.03.
            var firstRadialDistance = revolveAroundY
                ? Math.Abs(minimumX.Value - expectedAxiality)
                : Math.Abs(minimumY.Value - expectedAxiality);
            var secondRadialDistance = revolveAroundY
                ? Math.Abs(maximumX.Value - expectedAxiality)
                : Math.Abs(maximumY.Value - expectedAxiality);
            // Taking min and max of the two distances makes the result independent of which corner
            // is which.
            var actualInner = Math.Min(firstRadialDistance, secondRadialDistance);
            var actualOuter = Math.Max(firstRadialDistance, secondRadialDistance);
            var actualMinimum = revolveAroundY ? minimumY.Value : minimumX.Value;
            var actualMaximum = revolveAroundY ? maximumY.Value : maximumX.Value;
            // Radii and the axial interval are reported as separate errors, so both can appear for
            // one profile.
            if (!MatchesExplicitLength(actualInner, expectedInner) ||
                !MatchesExplicitLength(actualOuter, expectedOuter))
            {
                verification.Errors.Add(
                    "El perfil rectangular nativo no respeta los radios interior y exterior explicitos.");
            }
            if (!MatchesExplicitLength(actualMinimum, expectedMinimum) ||
                !MatchesExplicitLength(actualMaximum, expectedMaximum))
            {
                verification.Errors.Add(
                    "El perfil rectangular nativo no respeta el intervalo axial explicito.");
            }
        }
        /// <summary>
        /// Rejects NaN and infinities, then allows 1e-8 relative error with a 1e-9 floor. For
        /// expected 0.05 the relative value 5e-10 is below the floor, so 1e-9 applies; for expected
        /// 1.0 it is 1e-8.
        /// </summary>
        private static bool MatchesExplicitLength(double actual, double expected)
        {
            if (double.IsNaN(actual) || double.IsInfinity(actual)) return false;
            var tolerance = Math.Max(1e-9, Math.Abs(expected) * 1e-8);
            return Math.Abs(actual - expected) <= tolerance;
        }
        /// <summary>
        /// Applies only when the last required step uses the sheet-metal container audit. Each
        /// stage returns after its first error: the step must be completed by that tool and be the
        /// last journal record, and it must leave Before, After and the final state unchanged. Its
        /// arguments must match the plan exactly, and the tool's own checker is re-run on the
        /// recorded evidence.
        /// </summary>
        private void VerifyTerminalStatePreservingAudit(CadTaskPlan plan, CadSessionState state,
            CadExecutionJournal journal, CadVerificationResult verification)
        {
            var lastStep = plan != null && plan.Steps != null
                ? plan.Steps.LastOrDefault(step => step != null && step.Required) : null;
            if (lastStep == null || !string.Equals(
                lastStep.PreferredTool, "verify_sheet_metal_container",
                StringComparison.OrdinalIgnoreCase)) return;

            // The plan must show the step completed by its own preferred tool; completion credited
            // to any other tool fails here.
            if (lastStep.Status != CadPlanStepStatus.Completed ||
                !string.Equals(lastStep.CompletedByTool, lastStep.PreferredTool,
                    StringComparison.OrdinalIgnoreCase))
            {
                verification.Errors.Add(
                    "La auditoria terminal de chapa no figura como completada por su herramienta certificada.");
                return;
            }

            // Only the very last record is considered, so any record after the audit, even a
            // successful read, makes this fail.
            var evidence = journal?.Records.LastOrDefault();
            if (evidence == null || !evidence.Success || evidence.RolledBack ||
                !string.Equals(evidence.ToolName, lastStep.PreferredTool,
                    StringComparison.OrdinalIgnoreCase))
            {
                verification.Errors.Add(
                    "La auditoria terminal de chapa no es la ultima evidencia ejecutada con exito.");
                return;
            }

            // Before must carry a DocumentRevision that IsSameAs the After revision, and the two
            // snapshots must pass the read-only equivalence check. A null Before revision is
            // rejected before IsSameAs is called.
            if (evidence.Before == null || evidence.After == null ||
                evidence.Before.DocumentRevision == null ||
                !evidence.Before.DocumentRevision.IsSameAs(
                    evidence.After.DocumentRevision) ||
                !CadGeometryProgress.AreEquivalentForReadOnly(
                    evidence.Before, evidence.After))
            {
                verification.Errors.Add(
                    "La auditoria terminal de chapa modifico el estado observable del documento original.");
                return;
            }

            // The final captured state must still match the audit's After snapshot, so nothing may
            // have changed the document after the audit ran.
            if (!CadGeometryProgress.AreEquivalentForReadOnly(evidence.After, state))
            {
                verification.Errors.Add(
                    "El estado final ya no coincide con la evidencia de la auditoria terminal de chapa.");
                return;
            }

            JObject arguments;
            JObject data;
            try
            {
                // Null JSON becomes an empty string, which fails to parse, so a record lacking
                // either arguments or result JSON takes the error path.
                arguments = JObject.Parse(evidence.ArgumentsJson ?? "");
                data = JObject.Parse(evidence.ResultJson ?? "");
            }
            catch (JsonException)
            {
                verification.Errors.Add(
                    "La auditoria terminal de chapa no conserva argumentos y evidencia JSON validos.");
                return;
            }

            // Re-run the same semantic checker for the exact arguments and result. This
            // rejects a valid-looking certificate for a different plane/tolerance and any
            // method/field drift in the final atomic auditor.
            if (!TerminalAuditArgumentsMatchPlan(lastStep, evidence))
            {
                verification.Errors.Add(
                    "La auditoria terminal de chapa no ejecuto exactamente el contrato inmutable del paso planificado.");
                return;
            }
            // A minimal tool definition with the step's name and Mutating set lets CadToolMetadata
            // derive metadata the same way as for a live call, so VerifyMutation dispatches to the
            // same container checker.
            var auditorDefinition = new AgentTool
            {
                Name = lastStep.PreferredTool,
                Mutating = true
            };
            auditorDefinition.Metadata = CadToolMetadata.FromTool(auditorDefinition);
            // By this point TerminalAuditArgumentsMatchPlan has found the plan arguments
            // DeepEquals to a parsed JObject, so the cast holds. The clone gives VerifyMutation
            // its own copy. The whole parsed result is passed, and ResultData unwraps its 'ok' and
            // 'data' members.
            var nested = VerifyMutation(auditorDefinition, evidence.Before,
                evidence.After, data, (JObject)lastStep.Arguments.DeepClone());
            // Nested errors are prefixed so they can be told apart from task-level errors in the
            // joined summary.
            foreach (var nestedError in nested.Errors)
            {
                verification.Errors.Add(
                    "Auditoria terminal de chapa: " + nestedError);
            }
        }

        /// <summary>
        /// Returns false for null inputs or unparsable recorded arguments. Otherwise every link
        /// must agree: the record is the terminal commit gate for this step id, and both request
        /// and receipt name the step's tool under one non-empty request id. The receipt's success,
        /// rollback and progress flags must mirror the record, there is no geometric progress, and
        /// the arguments are identical in the plan, the record and the request.
        /// </summary>
        internal static bool TerminalAuditArgumentsMatchPlan(
            CadPlanStep terminalStep, CadExecutionRecord evidence)
        {
            if (terminalStep == null || terminalStep.Arguments == null || evidence == null)
                return false;
            try
            {
                // A null ArgumentsJson becomes an empty string, which throws a JsonException and
                // is turned into false by the catch below.
                JObject recordedArguments = JObject.Parse(
                    evidence.ArgumentsJson ?? "");
                // JToken.DeepEquals ignores object property order. Neither the plan argument
                // object nor the terminal execution record may be replaced or expanded.
                return evidence.IsTerminalCommitGate &&
                    string.Equals(evidence.TerminalPlanStepId,
                        terminalStep.Id, StringComparison.OrdinalIgnoreCase) &&
                    evidence.Request != null && evidence.Receipt != null &&
                    string.Equals(evidence.Request.ToolName,
                        terminalStep.PreferredTool, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(evidence.Receipt.ToolName,
                        terminalStep.PreferredTool, StringComparison.OrdinalIgnoreCase) &&
                    evidence.Request.RequestId != Guid.Empty &&
                    evidence.Receipt.RequestId == evidence.Request.RequestId &&
                    evidence.Receipt.Success == evidence.Success &&
                    evidence.Receipt.RolledBack == evidence.RolledBack &&
                    evidence.Receipt.HasGeometricProgress == evidence.HasGeometricProgress &&
                    !evidence.HasGeometricProgress &&
                    JToken.DeepEquals(terminalStep.Arguments, recordedArguments) &&
                    JToken.DeepEquals(recordedArguments, evidence.Request.Arguments);
            }
            catch (JsonException) { return false; }
        }
        /// <summary>
        /// Judges one tool call from its before and after snapshots. A null tool or metadata
        /// returns a result with no errors, so Success is true. The early returns for API, document
        /// and close effects skip every later check.
        /// </summary>
        public CadVerificationResult VerifyMutation(AgentTool tool,
            CadSessionState before, CadSessionState after, object executionResult = null,
            JObject arguments = null)
        {
            var result = new CadVerificationResult();
            // Metadata is derived on first use and stored back on the tool, so later calls with
            // the same tool object reuse it.
            var metadata = tool != null
                ? (tool.Metadata ?? (tool.Metadata = CadToolMetadata.FromTool(tool)))
                : null;
            if (tool == null || metadata == null)
                return Finish(result);

            // The API fallback is a canonical bridge for typed generated tools. It is therefore
            // verified by native API evidence (hash, invocation, minimum state change) rather
            // than by a hand-written specialization for each member it can execute.
            if (string.Equals(tool.Name, "sw_api_invoke", StringComparison.OrdinalIgnoreCase))
            {
                // The generic API bridge is judged entirely by its declared effect and evidence;
                // none of the metadata-driven checks below apply to it.
                VerifyApiInvocation(arguments, executionResult, before, after, result);
                return Finish(result);
            }

            // Both conditions are needed: the metadata must permit a verified no-op, and the
            // result must report ok with data.unchanged true. Only then are the feature-count and
            // volume-change requirements relaxed.
            var idempotentNoOp = metadata.AllowsVerifiedIdempotentNoOp &&
                ReportsSuccessfulIdempotentNoOp(executionResult);

            // Document-effect tools only need to leave an active document; rebuild, sketch and
            // body checks are not applied to them.
            if (metadata.Effect == CadMutationEffect.Document)
            {
                if (after == null || !after.HasActiveDocument)
                    result.Errors.Add("La operacion no dejo un documento activo.");

                return Finish(result);
            }

            // The name comparison here is ordinal and case-sensitive, unlike the tool dispatch
            // below. A close is accepted when no document remains active, including when after is
            // null.
            if (metadata.Effect == CadMutationEffect.File &&
                string.Equals(tool.Name, "close_active_doc", StringComparison.Ordinal))
            {
                // No document is required after close; success of the close operation is
                // the relevant native evidence. Do not report a missing document.
                if (after != null && after.HasActiveDocument)
                {
                    result.Errors.Add("El documento continuo abierto despues de solicitar su cierre.");
                }
                return Finish(result);
            }

            // Every remaining check reads properties of after, so a missing or inactive document
            // ends the verification here.
            if (after == null || !after.HasActiveDocument)
            {
                result.Errors.Add("El documento desaparecio durante la operacion.");
                return Finish(result);
            }

            // A tool marked mutating whose metadata declares no effect is still held to leaving
            // the observable state unchanged.
            if (tool.Mutating && metadata.Effect == CadMutationEffect.None &&
                !CadGeometryProgress.AreEquivalentForReadOnly(before, after))
            {
                result.Errors.Add(
                    "La operacion declarada sin efecto modifico el estado observable de SolidWorks.");
            }

            // Any declared effect requires a successful rebuild afterwards; tools with effect None
            // are exempt.
            if (metadata.Effect != CadMutationEffect.None && !after.RebuildSucceeded)
                result.Errors.Add("La operacion produjo un error de reconstruccion.");

            // Sketch rules follow the metadata flags. For example, a tool that requires an active
            // sketch and also closes it is only checked by the ClosesSketch rule, because the
            // RequiresActiveSketch rule excludes closing tools.
            if (metadata.OpensSketch && !after.HasActiveSketch)
                result.Errors.Add("La herramienta no dejo abierto el croquis solicitado.");

            if (metadata.RequiresActiveSketch && !metadata.ClosesSketch && !after.HasActiveSketch)
                result.Errors.Add("La herramienta perdio el croquis activo durante la operacion.");

            if (metadata.ClosesSketch && after.HasActiveSketch)
                result.Errors.Add("La herramienta no salio del modo croquis.");

            if (metadata.Effect == CadMutationEffect.Body && after.BodyCount <= 0)
                result.Errors.Add("La operacion no produjo un cuerpo solido.");

            // A body tool must raise the feature count unless it is a verified no-op or its
            // metadata allows a stable count with a measurable geometry change. For example, 5
            // features before and after with changed volume passes only when
            // AllowsStableFeatureCountWithGeometryChange is set; without that flag it fails even
            // though geometry moved.
            if (metadata.Effect == CadMutationEffect.Body &&
                before != null && after.FeatureCount <= before.FeatureCount &&
                !idempotentNoOp && (!metadata.AllowsStableFeatureCountWithGeometryChange ||
                    !HasMeasurableGeometryChange(before, after)))
            {
                result.Errors.Add(
                    "La herramienta devolvio exito pero no creo features ni produjo un cambio geometrico medible.");
            }

            // The volume direction check needs an active document before and positive volumes on
            // both sides, so the first body in an empty part is not held to it.
            if (before != null && before.HasActiveDocument && before.Volume > 0 &&
                after.Volume > 0)
            {
                // The minimum change is 1e-7 of the prior volume with a 1e-12 floor. For a prior
                // volume of 2e-4 it is 2e-11.
                var minimumVolumeChange = Math.Max(1e-12, before.Volume * 1e-7);

                // Cut tools are recognized by name or capability, boss tools only by name. A name
                // containing both markers is held to both rules, which cannot both pass.
                var isCut = tool.Name.IndexOf("cut", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    string.Equals(metadata.Capability, "cut", StringComparison.OrdinalIgnoreCase);
                var isBoss = tool.Name.IndexOf("boss", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    tool.Name.IndexOf("annular_disc", StringComparison.OrdinalIgnoreCase) >= 0;

                if (!idempotentNoOp && isCut && after.Volume >= before.Volume - minimumVolumeChange)
                {
                    result.Errors.Add(
                        "La herramienta devolvio exito pero no elimino volumen del solido.");
                }

                if (!idempotentNoOp && isBoss && after.Volume <= before.Volume + minimumVolumeChange)
                {
                    result.Errors.Add(
                        "La herramienta devolvio exito pero no agrego volumen al solido.");
                }
            }

            // Only the first matching tool name runs its specific checker. Tools not listed are
            // judged only by the generic checks above.
            if (string.Equals(tool.Name, "create_metric_screw", StringComparison.OrdinalIgnoreCase))
                VerifyMetricScrewCreation(arguments, executionResult, after, result);
            else if (string.Equals(tool.Name, "convert_metric_screw_head",
                StringComparison.OrdinalIgnoreCase))
                VerifyMetricScrewHeadConversion(arguments, executionResult, after, result);
            else if (string.Equals(tool.Name, "sheet_metal_base_flange",
                StringComparison.OrdinalIgnoreCase))
                VerifySheetMetalBaseFlange(arguments, executionResult, after, result);
            else if (string.Equals(tool.Name, "add_sheet_metal_edge_flange",
                StringComparison.OrdinalIgnoreCase))
                VerifySheetMetalEdgeFlange(arguments, executionResult, after, result);
            else if (string.Equals(tool.Name, "set_sheet_metal_parameters",
                StringComparison.OrdinalIgnoreCase))
                VerifySheetMetalParameters(arguments, executionResult, after, result);
            else if (string.Equals(tool.Name, "set_sheet_metal_flattened",
                StringComparison.OrdinalIgnoreCase))
                VerifySheetMetalFlattened(arguments, executionResult, after, result);
            else if (string.Equals(tool.Name, "verify_sheet_metal_container",
                StringComparison.OrdinalIgnoreCase))
                VerifySheetMetalContainer(arguments, executionResult, after, result);
            else if (string.Equals(tool.Name, "create_extrusion",
                StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(tool.Name, "extrude_boss",
                StringComparison.OrdinalIgnoreCase))
                VerifyBasicExtrusion(arguments, executionResult, result);
            else if (string.Equals(tool.Name, "create_sketch_circle",
                StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(tool.Name, "sketch_circle",
                StringComparison.OrdinalIgnoreCase))
                VerifyBasicSketchCircle(arguments, executionResult, result);
            else if (string.Equals(tool.Name, "create_sketch_rectangle",
                StringComparison.OrdinalIgnoreCase))
                VerifyBasicSketchRectangle(arguments, executionResult, result);
            else if (string.Equals(tool.Name, "set_named_dimension",
                StringComparison.OrdinalIgnoreCase))
                VerifyNamedDimension(arguments, executionResult, before, after, result);

            return Finish(result);
        }

        /// <summary>
        /// Requires the executed dimension's name to match the request and its rebuilt SI value to
        /// match the requested value. It also requires the previous value to be kept and the body
        /// geometry to change measurably.
        /// </summary>
        private static void VerifyNamedDimension(JObject arguments, object executionResult,
            CadSessionState before, CadSessionState after, CadVerificationResult verification)
        {
            var data = ResultData(executionResult);
            // The requested name comes from dimension_name, or from name when that is absent.
            var requestedName = arguments?.Value<string>("dimension_name") ??
                arguments?.Value<string>("name") ?? "";
            var actualName = data?.Value<string>("dimension_name") ?? "";
            // Once this check passes, data is non-null: a non-blank requested name cannot equal
            // the empty string used when data is missing, so the later data.Value calls are
            // reached only with a payload.
            if (string.IsNullOrWhiteSpace(requestedName) ||
                !string.Equals(requestedName.Trim(), actualName.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                verification.Errors.Add("La modificacion no acredito el nombre exacto de la cota conductora ejecutada.");
                return;
            }
            if (data.Value<bool?>("rebuild_succeeded") != true)
                verification.Errors.Add("La cota modificada no acredito una reconstruccion correcta.");
            // Degrees take priority and are converted to radians; otherwise the raw value is used,
            // and missing arguments give 0, which then fails the positive check. For example,
            // value_degrees 30 becomes about 0.5236, with a tolerance of about 5.2e-9 against
            // value_si.
            var requestedValue = arguments?["value_degrees"] != null
                ? arguments.Value<double>("value_degrees") * Math.PI / 180.0
                : arguments == null ? 0 : arguments.Value<double>("value");
            var actualValue = data.Value<double?>("value_si");
            var tolerance = Math.Max(1e-9, Math.Abs(requestedValue) * 1e-8);
            if (requestedValue <= 0 || actualValue == null || Math.Abs(actualValue.Value - requestedValue) > tolerance)
                verification.Errors.Add("El valor nativo reconstruido de la cota no coincide con el valor solicitado.");
            if (data.Value<double?>("previous_value_si") == null)
                verification.Errors.Add("La modificacion no conservo el valor anterior necesario para una recuperacion verificable.");
            // A correct value alone is not enough: the dimension must also change the body's
            // counts, volume, area or size beyond HasMeasurableGeometryChange's tolerances.
            if (!HasMeasurableGeometryChange(before, after))
                verification.Errors.Add("La cota cambio, pero no produjo un cambio geometrico medible en el cuerpo.");
        }

        /// <summary>
        /// The native geometry flag and exactly four segments are required before the bounds are
        /// compared, and a failure returns so no bound errors are added on top.
        /// </summary>
        private static void VerifyBasicSketchRectangle(JObject arguments,
            object executionResult, CadVerificationResult verification)
        {
            var data = ResultData(executionResult);
            if (data == null || data.Value<bool?>("geometry_verified") != true ||
                data.Value<int?>("segment_count") != 4)
            {
                verification.Errors.Add(
                    "El rectangulo no acredito sus cuatro segmentos mediante geometria nativa de SolidWorks.");
                return;
            }

            CompareRectangleBounds(arguments, data, "corner1X", "corner2X",
                "actual_min_x", "actual_max_x", verification);
            CompareRectangleBounds(arguments, data, "corner1Y", "corner2Y",
                "actual_min_y", "actual_max_y", verification);
        }

        /// <summary>
        /// Compares one axis of the executed rectangle with the native bounds. Corner order does
        /// not matter: corner1X 0.04 and corner2X -0.01 expect a native minimum of -0.01 and
        /// maximum of 0.04. Missing corner arguments or missing native bounds are errors.
        /// </summary>
        private static void CompareRectangleBounds(JObject arguments, JObject data,
            string firstArgument, string secondArgument,
            string actualMinimumName, string actualMaximumName,
            CadVerificationResult verification)
        {
            if (arguments == null || arguments[firstArgument] == null ||
                arguments[secondArgument] == null)
            {
                verification.Errors.Add(
                    "El rectangulo ejecutado no conserva sus dos esquinas explicitas.");
                return;
            }

            var first = arguments.Value<double>(firstArgument);
            var second = arguments.Value<double>(secondArgument);
            var actualMinimum = data.Value<double?>(actualMinimumName);
            var actualMaximum = data.Value<double?>(actualMaximumName);
            if (actualMinimum == null || actualMaximum == null ||
                !MatchesExplicitLength(actualMinimum.Value, Math.Min(first, second)) ||
                !MatchesExplicitLength(actualMaximum.Value, Math.Max(first, second)))
            {
                verification.Errors.Add(
                    "El contorno nativo del rectangulo contradice las esquinas ejecutadas.");
            }
        }

        /// <summary>
        /// A missing payload stops the check, but an unverified geometry flag does not, so radius
        /// and center mismatches are still reported alongside it.
        /// </summary>
        private static void VerifyBasicSketchCircle(JObject arguments,
            object executionResult, CadVerificationResult verification)
        {
            var data = ResultData(executionResult);
            if (data == null)
            {
                verification.Errors.Add(
                    "El circulo no devolvio evidencia estructurada de su geometria nativa.");
                return;
            }

            if (data.Value<bool?>("geometry_verified") != true)
            {
                verification.Errors.Add(
                    "El circulo no acredito su radio y centro mediante la entidad nativa de SolidWorks.");
            }

            // The radius is compared only when the executed arguments include radius; a circle
            // specified another way skips this comparison.
            CompareExplicitLengthAny(arguments, data, "actual_radius",
                verification, "El radio nativo del circulo contradice el argumento ejecutado.", "radius");
            // X and Y accept the short names cx and cy as fallbacks; Z has no fallback.
            CompareCircleCoordinate(arguments, data, "centerX", "cx", "actual_center_x", verification);
            CompareCircleCoordinate(arguments, data, "centerY", "cy", "actual_center_y", verification);
            CompareCircleCoordinate(arguments, data, "centerZ", null, "actual_center_z", verification);
        }

        /// <summary>
        /// An absent coordinate is expected to be 0, so a circle executed without a center must
        /// report its native center at the origin. For example, no centerX or cx with
        /// actual_center_x 0.005 is an error. The tolerance is 1e-8 relative with a 1e-9 floor.
        /// </summary>
        private static void CompareCircleCoordinate(JObject arguments, JObject data,
            string primaryName, string fallbackName, string actualName,
            CadVerificationResult verification)
        {
            if (arguments == null || data == null) return;
            double? expected = arguments.Value<double?>(primaryName);
            if (expected == null && !string.IsNullOrWhiteSpace(fallbackName))
                expected = arguments.Value<double?>(fallbackName);
            if (expected == null) expected = 0;
            var actual = data.Value<double?>(actualName);
            var tolerance = Math.Max(1e-9, Math.Abs(expected.Value) * 1e-8);
            if (actual == null || Math.Abs(actual.Value - expected.Value) > tolerance)
            {
                verification.Errors.Add(
                    "El centro nativo del circulo contradice el argumento ejecutado en " +
                    primaryName + ".");
            }
        }

        /// <summary>
        /// A missing payload stops the check; after that, depth, midplane flag and end condition
        /// are each compared and can all add errors together.
        /// </summary>
        private static void VerifyBasicExtrusion(JObject arguments, object executionResult,
            CadVerificationResult verification)
        {
            var data = ResultData(executionResult);
            if (data == null)
            {
                verification.Errors.Add(
                    "La extrusion no devolvio evidencia estructurada de su definicion nativa.");
                return;
            }

            if (data.Value<bool?>("definition_verified") != true)
            {
                verification.Errors.Add(
                    "La extrusion no acredito su profundidad mediante la definicion nativa de SolidWorks.");
            }

            if (data.Value<bool?>("end_condition_verified") != true)
            {
                verification.Errors.Add(
                    "La extrusion no acredito su condicion final nativa.");
            }

            // The depth argument is taken from distance when present, otherwise from depth, and
            // compared with actual_depth within 0.1 percent.
            CompareExplicitLengthAny(arguments, data, "actual_depth",
                verification, "La profundidad nativa de la extrusion contradice el argumento ejecutado.", "distance", "depth");

            // Midplane is requested when endCondition contains 'mid' in any case, or when midplane
            // is true. For example, 'MidPlane' counts.
            var requestedMidplane = arguments != null &&
                ((arguments.Value<string>("endCondition") ?? "")
                    .IndexOf("mid", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 arguments.Value<bool?>("midplane") == true);
            var reportedMidplane = data.Value<bool?>("midplane");
            // reportedMidplane is nullable, so a payload without a midplane field differs from
            // either false or true and is an error.
            if (reportedMidplane != requestedMidplane)
            {
                verification.Errors.Add(
                    "La condicion de plano medio devuelta no coincide con la solicitada.");
            }

            var actualEndCondition = data.Value<string>("end_condition") ?? "";
            // Only two end conditions are accepted: 'midplane' when midplane was requested and
            // 'blind' otherwise. Any other reported value is a mismatch.
            var expectedEndCondition = requestedMidplane ? "midplane" : "blind";
            if (!string.Equals(actualEndCondition, expectedEndCondition,
                StringComparison.OrdinalIgnoreCase))
            {
                verification.Errors.Add(
                    "La condicion final medida de la extrusion no coincide con la solicitada.");
            }
        }
        /// <summary>
        /// Demands named head, shaft and thread operations with persistent ids, one body, no open
        /// sketch, three validated thread flags and a recognized thread kind. Measured pitches must
        /// match the declared pitch, explicit request values must match, and the head style must
        /// carry its matching drive features.
        /// </summary>
        private static void VerifyMetricScrewCreation(JObject arguments, object executionResult,
            CadSessionState after, CadVerificationResult verification)
        {
            var data = ResultData(executionResult);
            if (data == null)
            {
                verification.Errors.Add("El tornillo no devolvio evidencia estructurada de su geometria.");
                return;
            }

            // Each RequireText adds its own error, so every missing reference is listed rather
            // than only the first.
            RequireText(data, "head", "No se identifico la operacion de la cabeza.", verification);
            RequireText(data, "shaft", "No se identifico la operacion de la cana.", verification);
            RequireText(data, "thread", "No se identifico la operacion de rosca.", verification);
            RequireText(data, "head_entity_id", "La cabeza no tiene una referencia persistente.", verification);
            RequireText(data, "thread_entity_id", "La rosca no tiene una referencia persistente.", verification);
            if (after == null || after.BodyCount != 1)
                verification.Errors.Add("El tornillo debe terminar como un unico cuerpo solido.");
            if (after != null && after.HasActiveSketch)
                verification.Errors.Add("El tornillo dejo un croquis abierto.");
            if (data.Value<bool?>("thread_geometry_validated") != true)
                verification.Errors.Add("La rosca no acredito una validacion geometrica completa.");
            if (data.Value<bool?>("thread_profile_matches_pitch") != true)
                verification.Errors.Add("El perfil de rosca no corresponde al paso solicitado.");
            if (data.Value<bool?>("thread_helix_starts_at_tip") != true)
                verification.Errors.Add("La helice no acredita que comienza en la punta del tornillo.");
            // The thread kind must be one of exactly two values. The extra sketch-measurement flag
            // is demanded only for the helical one.
            var threadKind = data.Value<string>("threadKind") ?? "";
            var modeledThread = string.Equals(threadKind,
                "solidworks_modeled_metric_thread", StringComparison.OrdinalIgnoreCase);
            var validatedHelicalThread = string.Equals(threadKind,
                "validated_helical_v_thread", StringComparison.OrdinalIgnoreCase);
            if (!modeledThread && !validatedHelicalThread)
                verification.Errors.Add("La operacion de rosca no pertenece a una ruta geometrica certificable.");
            if (validatedHelicalThread && data.Value<bool?>("thread_profile_measured_from_sketch") != true)
                verification.Errors.Add("El barrido helicoidal no acredito las cotas reales de su perfil.");

            // Measured pitches arrive in millimetres and are divided by 1000, so they match only
            // when the declared pitch is a thousandth of the millimetre figure. For example, pitch
            // 0.0015 matches pitch_actual_mm 1.5. A non-positive value adds its own error and
            // skips the comparison.
            var pitch = Positive(data, "pitch", verification,
                "El resultado no declara un paso valido.");
            var actualPitch = PositiveMillimeters(data, "pitch_actual_mm", verification,
                "No se pudo medir el paso real de la rosca.");
            var actualAxialPitch = PositiveMillimeters(data, "axial_pitch_actual_mm", verification,
                "No se pudo medir el avance axial real de la rosca.");
            if (pitch > 0 && actualPitch > 0 && !NearlyEqual(pitch, actualPitch))
                verification.Errors.Add("El paso real de la rosca no coincide con el paso solicitado.");
            if (pitch > 0 && actualAxialPitch > 0 && !NearlyEqual(pitch, actualAxialPitch))
                verification.Errors.Add("El avance axial de la helice no coincide con el paso solicitado.");

            // Explicit request values are compared only when present in the arguments. Each
            // accepts a list of synonyms, and the first one present is used.
            CompareExplicitLength(arguments, data, "pitch", "pitch",
                verification, "El paso devuelto contradice el valor explicito de la peticion.");
            CompareExplicitLengthAny(arguments, data, "length_under_head",
                verification, "La longitud bajo cabeza contradice la peticion.",
                "length", "length_under_head", "longitud", "longitud_bajo_cabeza");
            CompareExplicitLengthAny(arguments, data, "diameter",
                verification, "El diametro nominal contradice la peticion.", "diameter", "nominal_diameter", "thread_diameter");
            CompareExplicitLengthAny(arguments, data, "thread_length",
                verification, "La longitud roscada contradice la peticion.", "thread_length", "threaded_length", "length_threaded", "longitud_roscada");

            // Sizes are compared after trimming, removing spaces and uppercasing, so 'm 8' matches
            // 'M8'. No requested size means no check.
            var requestedSize = arguments?.Value<string>("size") ?? "";
            var actualSize = data.Value<string>("size") ?? "";
            if (!string.IsNullOrWhiteSpace(requestedSize) &&
                !string.Equals(NormalizeSize(requestedSize), NormalizeSize(actualSize),
                    StringComparison.OrdinalIgnoreCase))
                verification.Errors.Add("El tamano nominal del tornillo contradice la peticion.");

            var requestedHead = arguments?.Value<string>("head_style") ?? "";
            var actualHead = data.Value<string>("head_style") ?? "";
            // Only the requested style is canonicalized; the reported style must already be a
            // canonical name. For example, 'Allen' becomes 'socket_cap'.
            if (!string.IsNullOrWhiteSpace(requestedHead) &&
                !string.Equals(CanonicalHeadStyle(requestedHead), actualHead, StringComparison.OrdinalIgnoreCase))
                verification.Errors.Add("El tipo de cabeza creado contradice la peticion.");
            if (string.Equals(actualHead, "hex_head", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(data.Value<string>("drive"), "external_hex",
                    StringComparison.OrdinalIgnoreCase))
                verification.Errors.Add("La cabeza hexagonal no acredito su accionamiento exterior.");
            if ((string.Equals(actualHead, "socket_cap", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(actualHead, "flat_socket", StringComparison.OrdinalIgnoreCase)) &&
                string.IsNullOrWhiteSpace(data.Value<string>("socket")))
                verification.Errors.Add("La cabeza Allen no contiene un alojamiento hexagonal verificable.");
            // A positive tip chamfer must come with a named tip operation; a missing chamfer value
            // is read as 0 and needs none.
            var tipChamfer = data.Value<double?>("tip_chamfer") ?? 0;
            if (tipChamfer > 0 && string.IsNullOrWhiteSpace(data.Value<string>("tip")))
                verification.Errors.Add("Se declaro un bisel de punta, pero no existe su operacion.");
        }

        /// <summary>
        /// Checks that converting a screw head keeps one body, the validated thread, its reference
        /// and its pitch. The resulting head must be the requested style with the drive and socket
        /// measurements that style implies, and explicit head measurements must match.
        /// </summary>
        private static void VerifyMetricScrewHeadConversion(JObject arguments,
            object executionResult, CadSessionState after, CadVerificationResult verification)
        {
            var data = ResultData(executionResult);
            if (data == null)
            {
                verification.Errors.Add("La conversion de cabeza no devolvio evidencia estructurada.");
                return;
            }
            if (after == null || after.BodyCount != 1)
                verification.Errors.Add("La conversion debe conservar un unico cuerpo solido.");
            if (after != null && after.HasActiveSketch)
                verification.Errors.Add("La conversion dejo un croquis abierto.");
            if (data.Value<bool?>("thread_geometry_validated") != true)
                verification.Errors.Add("La conversion no demostro que conserva la rosca.");
            if (data.Value<bool?>("thread_profile_matches_pitch") != true)
                verification.Errors.Add("La conversion no demostro que el perfil conserva el paso.");
            RequireText(data, "thread", "La conversion perdio la referencia de la rosca.", verification);
            RequireText(data, "thread_entity_id", "La conversion perdio la identidad persistente de la rosca.", verification);
            RequireText(data, "thread_validation_source", "La conversion no identifica la fuente de validacion de la rosca.", verification);
            // The reported pitch and both measured pitches must agree within 0.1 percent, after
            // converting the millimetre readings, so that a conversion cannot alter the thread.
            var originalPitch = Positive(data, "pitch", verification, "La conversion no conserva un paso valido.");
            var actualPitch = PositiveMillimeters(data, "pitch_actual_mm", verification, "La conversion no midio el paso real.");
            var actualAxialPitch = PositiveMillimeters(data, "axial_pitch_actual_mm", verification, "La conversion no midio el avance axial.");
            if (originalPitch > 0 && actualPitch > 0 && !NearlyEqual(originalPitch, actualPitch))
                verification.Errors.Add("La conversion altero el paso real de la rosca.");
            if (originalPitch > 0 && actualAxialPitch > 0 && !NearlyEqual(originalPitch, actualAxialPitch))
                verification.Errors.Add("La conversion altero el avance axial de la rosca.");

            // target_head_style takes priority over head_style; with neither, the style is not
            // compared, although drive checks still apply to whatever style is reported.
            var requested = arguments?.Value<string>("target_head_style") ??
                arguments?.Value<string>("head_style") ?? "";
            var actual = data.Value<string>("head_style") ?? "";
            if (!string.IsNullOrWhiteSpace(requested) &&
                !string.Equals(CanonicalHeadStyle(requested), actual, StringComparison.OrdinalIgnoreCase))
                verification.Errors.Add("La cabeza resultante no coincide con la conversion solicitada.");
            if (string.Equals(actual, "hex_head", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.Equals(data.Value<string>("drive"), "external_hex",
                    StringComparison.OrdinalIgnoreCase))
                    verification.Errors.Add("La cabeza restaurada no acredita accionamiento hexagonal exterior.");
            }
            else if (string.Equals(actual, "socket_cap", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(actual, "flat_socket", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.Equals(data.Value<string>("drive"), "internal_hex",
                    StringComparison.OrdinalIgnoreCase))
                    verification.Errors.Add("La cabeza Allen no acredita un accionamiento hexagonal interior.");
                // Both socket measurements must be positive; a missing field is read as 0 and
                // fails.
                if ((data.Value<double?>("socket_across_flats") ?? 0) <= 0 ||
                    (data.Value<double?>("socket_depth") ?? 0) <= 0)
                    verification.Errors.Add("La cabeza Allen no acredita medidas validas de alojamiento.");
            }

            CompareExplicitLength(arguments, data, "head_diameter", "head_diameter",
                verification, "El diametro de cabeza contradice la peticion.");
            CompareExplicitLength(arguments, data, "head_height", "head_height",
                verification, "La altura de cabeza contradice la peticion.");
            CompareExplicitLength(arguments, data, "socket_across_flats", "socket_across_flats",
                verification, "La medida Allen contradice la peticion.");
            CompareExplicitLength(arguments, data, "socket_depth", "socket_depth",
                verification, "La profundidad Allen contradice la peticion.");
        }
        /// <summary>
        /// Each check needs both the tool's own flag and the captured state to agree, so a payload
        /// claiming sheet metal is rejected if the state disagrees. Explicit dimensions are
        /// compared against the payload, and thickness and bend radius also against the state.
        /// </summary>
        private static void VerifySheetMetalBaseFlange(JObject arguments,
            object executionResult, CadSessionState after, CadVerificationResult verification)
        {
            var data = ResultData(executionResult);
            if (data == null)
            {
                verification.Errors.Add("La base de chapa no devolvio evidencia estructurada.");
                return;
            }
            if (data.Value<bool?>("is_sheet_metal") != true || after == null || !after.IsSheetMetal)
                verification.Errors.Add("La base no acredito una definicion nativa de chapa.");
            if (data.Value<bool?>("has_flat_pattern") != true || after == null || !after.HasFlatPattern)
                verification.Errors.Add("La base no acredito un patron plano nativo.");
            if (data.Value<int?>("body_count") != 1 || after == null || after.BodyCount != 1)
                verification.Errors.Add("La base de chapa debe terminar como un unico cuerpo.");

            CompareExplicitLength(arguments, data, "width", "width", verification,
                "El ancho real de la base contradice la peticion.");
            CompareExplicitLength(arguments, data, "height", "height", verification,
                "El fondo real de la base contradice la peticion.");
            CompareExplicitLength(arguments, data, "thickness", "thickness", verification,
                "El espesor real de la base contradice la peticion.");
            // The argument is bend_radius but the payload field is bendRadius, so the two names
            // differ on purpose here.
            CompareExplicitLength(arguments, data, "bend_radius", "bendRadius", verification,
                "El radio real de la base contradice la peticion.");
            CompareStateLength(arguments, after, "thickness",
                after == null ? 0 : after.SheetMetalThickness, verification,
                "El estado de SolidWorks no conserva el espesor solicitado.");
            CompareStateLength(arguments, after, "bend_radius",
                after == null ? 0 : after.SheetMetalBendRadius, verification,
                "El estado de SolidWorks no conserva el radio solicitado.");
        }

        /// <summary>
        /// Checks an edge flange from its nested details. It requires one atomic native feature, a
        /// rebuild with no errors or warnings, and measured walls of uniform height on one side.
        /// Wall heights and surfaces must fit the requested length and angle, the dimension origin
        /// must match the request, and any required corner relief must be present.
        /// </summary>
        private static void VerifySheetMetalEdgeFlange(JObject arguments,
            object executionResult, CadSessionState after, CadVerificationResult verification)
        {
            var data = ResultData(executionResult);
            // Both the data object and its details object are required; everything else below
            // reads details.
            var details = data == null ? null : data["details"] as JObject;
            if (data == null || details == null)
            {
                verification.Errors.Add("La pestana de borde no devolvio evidencia geometrica estructurada.");
                return;
            }
            if (data.Value<bool?>("is_sheet_metal") != true || after == null || !after.IsSheetMetal)
                verification.Errors.Add("La pestana no conservo la definicion nativa de chapa.");
            if (data.Value<int?>("solid_body_count") != 1 || after == null || after.BodyCount != 1)
                verification.Errors.Add("La pestana debe conservar un unico cuerpo solido.");

            // Missing counts become 0, which fails both acceptable patterns below.
            var measuredEdgeCount = details.Value<int?>("edge_count") ?? 0;
            var featureCount = details.Value<int?>("feature_count") ?? 0;
            var strategy = details.Value<string>("execution_strategy") ?? "";
            // A native multi-edge Edge-Flange command is one native transaction and one
            // native feature. This is allowed only when that native command explicitly
            // supports all selected edges and the geometry audit checks every selected
            // edge. Otherwise a joint selection must remain a per-edge native sequence.
            var singleNativeEdges = string.Equals(strategy,
                    "single_native_multi_edge_feature", StringComparison.OrdinalIgnoreCase) &&
                measuredEdgeCount > 1 && featureCount == 1;
            // Without the explicit multi-edge strategy, exactly one edge must produce exactly one
            // feature. For example, 3 edges with 1 feature pass only under
            // 'single_native_multi_edge_feature', and 3 edges with 3 features fail both patterns.
            var perEdgeNative = measuredEdgeCount == 1 && featureCount == 1;
            if (!singleNativeEdges && !perEdgeNative)
                verification.Errors.Add(
                    "La pestana no acredita una feature nativa atomica para todas las aristas seleccionadas.");
            // feature_has_warning must be explicitly false; an absent field is treated as a
            // warning.
            if (details.Value<bool?>("geometry_validated") != true ||
                details.Value<int?>("feature_error_code") != 0 ||
                details.Value<bool?>("feature_has_warning") != false)
                verification.Errors.Add("La pestana no acredita una reconstruccion limpia y sin advertencias de auto-interseccion.");
            var measurementMode = details.Value<string>("geometry_validation_mode") ?? "";
            var measuredWallCount = details.Value<int?>("measured_wall_count") ?? 0;
            var wallRises = details["wall_rises"] as JArray;
            // One measured wall and one rise are required per edge, all uniform and folded to the
            // same side, measured from wall planes.
            var uniformMultiEdge = string.Equals(measurementMode,
                    "measured_wall_planes", StringComparison.OrdinalIgnoreCase) &&
                measuredEdgeCount > 0 && measuredWallCount == measuredEdgeCount &&
                wallRises != null && wallRises.Count == measuredEdgeCount &&
                details.Value<bool?>("uniform_wall_rise") == true &&
                details.Value<bool?>("common_fold_side") == true;
            if (!uniformMultiEdge)
                verification.Errors.Add("La pestana no acredita una pared 3D uniforme y del mismo lado por cada arista seleccionada.");

            // Without a positive flange_length the height and surface checks are skipped; the
            // angle defaults to 90 degrees.
            var requestedLength = arguments == null ? 0 :
                arguments.Value<double?>("flange_length") ?? 0;
            var requestedAngle = arguments == null ? 90 :
                arguments.Value<double?>("angle_degrees") ?? 90;
            if (requestedLength > 0 && wallRises != null && wallRises.Count > 0)
            {
                // Wall height is length times the absolute sine of the angle. For example, length
                // 0.02 at 90 degrees gives 0.02, and at 30 degrees 0.01.
                var expectedHeight = requestedLength * Math.Abs(Math.Sin(requestedAngle * Math.PI / 180.0));
                // Thickness and bend radius come from the captured state rather than the
                // arguments, clamped at 0.
                var requestedThickness = after == null ? 0 : Math.Max(0.0, after.SheetMetalThickness);
                var requestedBendRadius = after == null ? 0 : Math.Max(0.0, after.SheetMetalBendRadius);
                if (details.Value<bool?>("wall_topology_validated") != true ||
                    details.Value<bool?>("wall_outer_loops_validated") != true ||
                    details.Value<bool?>("wall_surface_symmetry_validated") != true)
                    verification.Errors.Add(
                        "La pestana no acredito topologia, contornos exteriores y simetria superficial de sus paredes.");
                // Symmetry pairing is demanded only for four edges, where the walls form two
                // opposite pairs.
                VerifySheetMetalWallSurfaceEvidence(details, "wall_surface_checks",
                    measuredEdgeCount, expectedHeight, requestedThickness, requestedBendRadius,
                    details.Value<double?>("corner_gap") ?? 0, measuredEdgeCount == 4, verification);
                // The height tolerance is the largest of 1 mm, 6 percent of the height, or
                // thickness plus bend radius. With height 0.02, thickness 0.002 and radius 0.001
                // that is max(0.001, 0.0012, 0.003) = 0.003.
                var tolerance = Math.Max(0.001, Math.Max(expectedHeight * 0.06,
                    requestedThickness + requestedBendRadius));
                // The first out-of-range or non-positive rise adds one error and stops the loop.
                foreach (var value in wallRises)
                {
                    var measured = value.Value<double>();
                    if (measured <= 0 || Math.Abs(measured - expectedHeight) > tolerance)
                    {
                        verification.Errors.Add("Una pared real no alcanza la altura solicitada dentro de la tolerancia geometrica.");
                        break;
                    }
                }
                // Spread between lowest and highest rise must stay within a smaller tolerance.
                // With the numbers above it is max(0.0005, 0.0004, 0.001, 0.00025) = 0.001.
                // Missing extremes read as 0 and fail.
                var fold = details.Value<double?>("minimum_wall_rise") ?? 0;
                var maximumFold = details.Value<double?>("maximum_wall_rise") ?? 0;
                var fleetTolerance = Math.Max(0.0005, Math.Max(expectedHeight * 0.02,
                    Math.Max(requestedThickness * 0.5, requestedBendRadius * 0.25)));
                if (fold <= 0 || maximumFold <= 0 || maximumFold - fold > fleetTolerance)
                    verification.Errors.Add("Las alturas medidas de las paredes no son uniformes.");
            }

            if (details.Value<bool?>("dimension_origin_verified") != true)
                verification.Errors.Add("La pestana no acredita el origen real de su cota de altura.");
            var requestedDimensionOrigin = arguments?.Value<string>("dimension_origin") ?? "";
            // The requested origin text, possibly empty, must resolve to an expected name and
            // type, and the reported name and type must both match. A missing reported type reads
            // as -1.
            if (!SolidWorksAgentToolset.TryResolveEdgeFlangeDimensionOrigin(requestedDimensionOrigin,
                out var expectedOriginType, out var expectedOrigin) ||
                !string.Equals(details.Value<string>("dimension_origin") ?? "",
                    expectedOrigin, StringComparison.OrdinalIgnoreCase) ||
                (details.Value<int?>("dimension_origin_type") ?? -1) != expectedOriginType)
                verification.Errors.Add("El origen de cota real de la pestana contradice el contrato solicitado.");
            // The relief rules apply only when the tool itself says a corner gap was required.
            if (details.Value<bool?>("corner_gap_required") == true)
            {
                if (details.Value<bool?>("corner_gap_verified") != true ||
                    (details.Value<double?>("corner_gap") ?? 0) <= 0)
                    verification.Errors.Add("El contorno conectado no acredita un alivio positivo en sus esquinas.");
                if (details.Value<bool?>("trim_side_bends") != true)
                    verification.Errors.Add("El contorno conectado no conserva el recorte de pliegues laterales.");
            }

            // These compare against details, not data. The angle uses a fixed absolute tolerance
            // of 0.001 degrees instead of the relative length rule.
            CompareExplicitLength(arguments, details, "flange_length", "flange_length",
                verification, "La altura real de la pestana contradice la peticion.");
            CompareExplicitScalar(arguments, details, "angle_degrees", "angle_degrees",
                0.001, verification, "El angulo real de la pestana contradice la peticion.");
        }

        /// <summary>
        /// Checks that new sheet-metal parameters are echoed by the payload and held by the
        /// captured state, with one native sheet-metal body remaining.
        /// </summary>
        private static void VerifySheetMetalParameters(JObject arguments,
            object executionResult, CadSessionState after, CadVerificationResult verification)
        {
            var data = ResultData(executionResult);
            if (data == null)
            {
                verification.Errors.Add(
                    "El cambio de parametros de chapa no devolvio evidencia estructurada.");
                return;
            }
            if (after == null || !after.IsSheetMetal || after.BodyCount != 1)
                verification.Errors.Add(
                    "El cambio de parametros no conservo una unica pieza de chapa nativa.");

            CompareExplicitLength(arguments, data, "thickness", "thickness",
                verification, "El espesor devuelto contradice la peticion.");
            CompareExplicitLength(arguments, data, "bend_radius", "bend_radius",
                verification, "El radio devuelto contradice la peticion.");
            CompareStateLength(arguments, after, "thickness",
                after == null ? 0 : after.SheetMetalThickness, verification,
                "El estado de SolidWorks no conserva el nuevo espesor.");
            CompareStateLength(arguments, after, "bend_radius",
                after == null ? 0 : after.SheetMetalBendRadius, verification,
                "El estado de SolidWorks no conserva el nuevo radio.");
            CompareExplicitScalar(arguments, data, "k_factor", "k_factor", 0.000001, verification,
                "El factor K devuelto contradice la peticion.");

            // The K factor check against state runs only when k_factor was requested. The value
            // must lie strictly between 0 and 1 and equal the state within 1e-6; for example, 0.5
            // against 0.4999995 passes.
            if (arguments != null && arguments["k_factor"] != null)
            {
                var requestedK = arguments.Value<double?>("k_factor") ?? 0;
                var actualK = after == null ? 0 : after.SheetMetalKFactor;
                // Require only a significant K factor that was explicitly requested
                // and exactly confirmed by the current SolidWorks reconstruction state.
                if (requestedK <= 0 || requestedK >= 1 ||
                    Math.Abs(requestedK - actualK) > 0.000001)
                    verification.Errors.Add(
                        "El estado de SolidWorks no conserva el nuevo factor K.");
            }
        }

        /// <summary>
        /// Checks that a fold or unfold request is echoed by both the payload and the captured
        /// state, and that the part keeps a native flat pattern.
        /// </summary>
        private static void VerifySheetMetalFlattened(JObject arguments,
            object executionResult, CadSessionState after, CadVerificationResult verification)
        {
            var data = ResultData(executionResult);
            if (data == null)
            {
                verification.Errors.Add(
                    "El cambio de estado plegado no devolvio evidencia estructurada.");
                return;
            }
            if (after == null || !after.IsSheetMetal || !after.HasFlatPattern)
                verification.Errors.Add(
                    "El cambio de estado no conservo una chapa con patron plano nativo.");

            // Without an explicit flattened argument there is nothing to compare, so the method
            // returns after one error.
            if (arguments == null || arguments["flattened"] == null)
            {
                verification.Errors.Add(
                    "El cambio de estado no declaro si debia plegar o desplegar.");
                return;
            }

            var requested = arguments.Value<bool?>("flattened") == true;
            // A missing reported flag is read as false, so it matches a request to fold but not to
            // unfold.
            var reported = data.Value<bool?>("flattened") == true;
            if (reported != requested)
                verification.Errors.Add(
                    "La evidencia devuelta no coincide con el estado plegado solicitado.");
            if (after == null || after.IsSheetMetalFlattened != requested)
                verification.Errors.Add(
                    "El estado real de SolidWorks no coincide con el plegado solicitado.");
        }

        /// <summary>
        /// Checks the terminal sheet-metal box audit from three nested snapshots: folded, flat
        /// pattern and refolded. It covers isolation of the original document, the plane and K
        /// factor, four walls and their provenance, and canonical wall settings. It also checks
        /// flat-pattern activation and volume, outer dimensions and perimeter, per-wall surface
        /// evidence in both audits, and the same body and envelope after refolding.
        /// </summary>
        private static void VerifySheetMetalContainer(JObject arguments,
            object executionResult, CadSessionState after, CadVerificationResult verification)
        {
            var data = ResultData(executionResult);
            var folded = data == null ? null : data["folded_body_check"] as JObject;
            var flat = data == null ? null : data["flat_pattern_check"] as JObject;
            var final = data == null ? null : data["final_folded_body_check"] as JObject;
            // All three nested checks must be objects; without them none of the comparisons below
            // can be read.
            if (data == null || folded == null || flat == null || final == null)
            {
                verification.Errors.Add(
                    "La certificacion de caja no devolvio evidencia plegada, desplegada y replegada estructurada.");
                return;
            }
            if (data.Value<bool?>("certified") != true ||
                data.Value<bool?>("state_restored") != true ||
                data.Value<bool?>("final_reaudit_passed") != true ||
                data.Value<bool?>("rectangular_perimeter_validated") != true)
                verification.Errors.Add("La caja no acredito la restauracion y reauditoria plegada terminal.");
            var originalDirty = data.Value<bool?>("original_dirty_before");
            var restoredDirty = data.Value<bool?>("original_dirty_after");
            var originalSelection = data.Value<int?>("original_selection_count_before");
            var restoredSelection = data.Value<int?>("original_selection_count_after");
            // Isolation requires the exact ordinal value 'snapshot_copy', a restored original, and
            // unchanged dirty flag and selection count. Missing values fail rather than count as
            // equal.
            if (!string.Equals(data.Value<string>("verification_isolation") ?? "",
                    "snapshot_copy", StringComparison.Ordinal) ||
                data.Value<bool?>("original_state_restored") != true ||
                originalDirty == null || restoredDirty == null ||
                originalDirty.Value != restoredDirty.Value ||
                originalSelection == null || restoredSelection == null ||
                originalSelection.Value != restoredSelection.Value)
                verification.Errors.Add("La auditoria no acredito aislamiento y restauracion exacta del documento original.");
            // A plane must be requested and reported identically, ignoring case; an empty request
            // fails.
            var requestedPlane = arguments?.Value<string>("plane") ?? "";
            if (string.IsNullOrWhiteSpace(requestedPlane) ||
                !string.Equals(data.Value<string>("plane") ?? "", requestedPlane,
                    StringComparison.OrdinalIgnoreCase))
                verification.Errors.Add("La auditoria no acredito el mismo plano estandar solicitado.");
            // The bend allowance type must be reported as exactly 2, alongside a verified K
            // factor.
            if (data.Value<bool?>("k_factor_verified") != true ||
                data.Value<int?>("bend_allowance_type") != 2)
                verification.Errors.Add("La caja no acredito un factor K nativo activo.");
            if (data.Value<int?>("edge_count") != 4 || folded.Value<int?>("body_count") != 1 ||
                folded.Value<int?>("fault_count") != 0)
                verification.Errors.Add("La caja plegada no acredita cuatro paredes, un cuerpo unico y Body2.Check3 limpio.");
            if (data.Value<bool?>("wall_provenance_validated") != true ||
                data.Value<bool?>("wall_topology_validated") != true ||
                data.Value<bool?>("wall_outer_loops_validated") != true ||
                data.Value<bool?>("wall_surface_symmetry_validated") != true ||
                data.Value<bool?>("final_wall_provenance_validated") != true ||
                data.Value<bool?>("final_wall_topology_validated") != true ||
                data.Value<bool?>("final_wall_outer_loops_validated") != true ||
                data.Value<bool?>("final_wall_surface_symmetry_validated") != true)
                verification.Errors.Add("La caja no acredito procedencia, topologia, contornos exteriores y simetria superficial de sus cuatro paredes en ambas auditorias.");
            // The walls must report fixed values: position and dimension origin types of 1, a bend
            // of pi/2 within 1e-6, no reversed offset, default radius and allowance, trimmed side
            // bends and a positive corner gap.
            if (data.Value<int?>("position_type") != 1 ||
                data.Value<int?>("dimension_origin_type") != 1 ||
                Math.Abs((data.Value<double?>("bend_angle_radians") ?? 0) - Math.PI / 2) > 0.000001 ||
                data.Value<bool?>("reverse_offset") != false ||
                data.Value<bool?>("uses_default_bend_radius") != true ||
                data.Value<bool?>("uses_default_bend_allowance") != true ||
                data.Value<bool?>("trim_side_bends") != true ||
                (data.Value<double?>("corner_gap") ?? 0) <= 0)
                verification.Errors.Add("Las paredes no conservan la posicion, cota, radio, tolerancia y esquina canonicas.");
            // Each flat-pattern flag and count must be exactly as listed; missing fields fail,
            // including the warning flag, which must be explicitly false.
            if (flat.Value<bool?>("initially_suppressed") != true ||
                flat.Value<bool?>("activated") != true ||
                flat.Value<bool?>("rebuild_succeeded") != true ||
                flat.Value<bool?>("is_flattened") != true ||
                flat.Value<int?>("feature_error_code") != 0 ||
                flat.Value<bool?>("feature_has_warning") != false ||
                flat.Value<int?>("body_count") != 1 ||
                flat.Value<int?>("fault_count") != 0)
                verification.Errors.Add("El Flat-Pattern no acredita activacion, reconstruccion e integridad de cuerpo completas.");

            var foldedVolume = folded.Value<double?>("volume") ?? 0;
            var flatVolume = flat.Value<double?>("volume") ?? 0;
            // A missing delta defaults to double.MaxValue, which is finite but far from any real
            // difference, so it fails the consistency check below.
            var volumeDelta = flat.Value<double?>("volume_delta_from_folded") ?? double.MaxValue;
            var actualVolumeDelta = Math.Abs(flatVolume - foldedVolume);
            var perimeterEdges = data["perimeter_edge_lengths"] as JArray;
            // Null perimeter entries become NaN so they still occupy a slot and fail the volume
            // computation rather than shortening the list.
            var perimeterLengths = perimeterEdges == null
                ? new double[0]
                : perimeterEdges.Select(token => token.Value<double?>() ?? double.NaN).ToArray();
            double expectedMinimumVolume;
            double expectedMaximumVolume;
            // The toolset computes whether the flat-minus-folded volume fits the thickness, bend
            // angle, K factor and perimeter lengths, and returns the expected bounds for the
            // message.
            var volumeMatchesFourWallFold =
                SolidWorksAgentToolset.IsFlatPatternVolumeDeltaConsistent(
                    foldedVolume, flatVolume,
                    data.Value<double?>("thickness") ?? 0,
                    data.Value<double?>("bend_angle_radians") ?? 0,
                    data.Value<double?>("k_factor") ?? 0,
                    perimeterLengths,
                    out expectedMinimumVolume, out expectedMaximumVolume);
            // The reported delta must equal the actual absolute difference within 1e-15, and both
            // volumes must be finite and positive.
            if (double.IsNaN(foldedVolume) || double.IsInfinity(foldedVolume) ||
                double.IsNaN(flatVolume) || double.IsInfinity(flatVolume) ||
                double.IsNaN(volumeDelta) || double.IsInfinity(volumeDelta) ||
                foldedVolume <= 0 || flatVolume <= 0 || volumeDelta < 0 ||
                Math.Abs(volumeDelta - actualVolumeDelta) > 1e-15)
                verification.Errors.Add("La evidencia de volumen del Flat-Pattern es invalida o inconsistente.");
            // G17 with invariant culture prints the interval with full round-trip precision and a
            // dot separator, whatever the machine's locale.
            if (!volumeMatchesFourWallFold)
                verification.Errors.Add(
                    "El volumen del Flat-Pattern no coincide con el factor K y las longitudes de pliegue; intervalo esperado [" +
                    expectedMinimumVolume.ToString("G17", CultureInfo.InvariantCulture) +
                    ", " +
                    expectedMaximumVolume.ToString("G17", CultureInfo.InvariantCulture) +
                    "].");

            // The dimension tolerance is read from the payload, with 0.00005 when absent, and is
            // used for every outer-size and rise comparison below.
            var tolerance = data.Value<double?>("dimension_tolerance") ?? 0.00005;
            var requestedWidth = arguments == null ? 0 : arguments.Value<double?>("outer_width") ?? 0;
            var requestedDepth = arguments == null ? 0 : arguments.Value<double?>("outer_depth") ?? 0;
            var requestedHeight = arguments == null ? 0 : arguments.Value<double?>("wall_height") ?? 0;
            var requestedThickness = arguments == null ? 0 : arguments.Value<double?>("thickness") ?? 0;
            // All four outer dimensions are required. Missing arguments read as 0 and add one
            // error, and the else branch runs only when arguments is non-null, which the later
            // direct arguments.Value calls rely on.
            if (requestedWidth <= 0 || requestedDepth <= 0 || requestedHeight <= 0 ||
                requestedThickness <= 0)
                verification.Errors.Add("La certificacion no recibio todas las cotas exteriores obligatorias.");
            else
            {
                // Width, depth, measured normal span and expected normal span must each be within
                // tolerance; missing values read as 0 and fail.
                if (Math.Abs((data.Value<double?>("actual_outer_width") ?? 0) -
                        requestedWidth) > tolerance ||
                    Math.Abs((data.Value<double?>("actual_outer_depth") ?? 0) -
                        requestedDepth) > tolerance ||
                    Math.Abs((data.Value<double?>("actual_normal_span") ?? 0) -
                        requestedHeight) > tolerance ||
                    Math.Abs((data.Value<double?>("expected_normal_span") ?? 0) -
                        requestedHeight) > tolerance)
                    verification.Errors.Add(
                        "La envolvente plegada no coincide con las cotas exteriores solicitadas.");
                var wallRises = data["wall_rises"] as JArray;
                // Exactly four rises must each match the requested height, and a missing spread
                // defaults to double.MaxValue and fails.
                if (wallRises == null || wallRises.Count != 4 ||
                    wallRises.Any(token => Math.Abs(token.Value<double>() - requestedHeight) > tolerance) ||
                    (data.Value<double?>("wall_rise_spread") ?? double.MaxValue) > tolerance)
                    verification.Errors.Add("Las cuatro alturas de pared no coinciden entre si y con la altura solicitada.");
                // The same wall-surface rules are applied to the initial and the refolded audit,
                // each with four walls and symmetry required.
                VerifySheetMetalWallSurfaceEvidence(data, "wall_surface_checks", 4,
                    requestedHeight, requestedThickness,
                    arguments.Value<double?>("bend_radius") ?? 0,
                    data.Value<double?>("corner_gap") ?? 0, true, verification);
                VerifySheetMetalWallSurfaceEvidence(data, "final_wall_surface_checks", 4,
                    requestedHeight, requestedThickness,
                    arguments.Value<double?>("bend_radius") ?? 0,
                    data.Value<double?>("corner_gap") ?? 0, true, verification);
                // A rectangular loop needs two edges matching width and two matching depth. For a
                // square every edge must match width. For example, width 0.1 and depth 0.06 with
                // edges [0.1, 0.06, 0.1, 0.06] pass, but [0.1, 0.1, 0.1, 0.06] fail.
                var widthMatches = perimeterEdges == null ? 0 : perimeterEdges.Count(token =>
                    Math.Abs(token.Value<double>() - requestedWidth) <= tolerance);
                var depthMatches = perimeterEdges == null ? 0 : perimeterEdges.Count(token =>
                    Math.Abs(token.Value<double>() - requestedDepth) <= tolerance);
                var sameDimension = Math.Abs(requestedWidth - requestedDepth) <= tolerance;
                var rectangularPerimeter = perimeterEdges != null &&
                    perimeterEdges.Count == 4 &&
                    (sameDimension ? widthMatches == 4 : widthMatches == 2 && depthMatches == 2);
                if (!rectangularPerimeter)
                    verification.Errors.Add(
                        "El loop nativo no acredita dos lados de ancho y dos de fondo.");
                // Flat, the body's normal span must equal the thickness within 5e-7, and the span
                // must drop by height minus thickness. For example, height 0.03 and thickness
                // 0.001 expect a reduction of 0.029. A missing span defaults to double.MaxValue
                // and fails.
                var actualSpan = flat.Value<double?>("normal_span") ?? double.MaxValue;
                var flatSpan = flat.Value<double?>("expected_normal_span") ?? 0;
                var reduction = flat.Value<double?>("normal_span_reduction") ?? 0;
                var expectedReduction = requestedHeight - requestedThickness;
                if (Math.Abs(actualSpan - requestedThickness) > 0.0000005 ||
                    Math.Abs(flatSpan - requestedThickness) > 0.0000005 ||
                    expectedReduction <= 0 ||
                    Math.Abs(reduction - expectedReduction) > tolerance)
                    verification.Errors.Add("El Flat-Pattern no acredita un cuerpo plano del espesor solicitado.");
            }
            // The largest planar face of the flat pattern must have positive area and report
            // exactly zero inner loops; a missing count reads as -1 and fails.
            if (flat.Value<bool?>("topology_validated") != true ||
                (flat.Value<int?>("largest_planar_face_inner_loop_count") ?? -1) != 0 ||
                (flat.Value<double?>("largest_planar_face_area") ?? 0) <= 0)
                verification.Errors.Add("El Flat-Pattern no acredito una cara plana principal sin loops interiores.");
            // The refolded volume must match the first folded volume within 1e-5 relative, with a
            // 1e-15 floor.
            if (final.Value<int?>("body_count") != 1 ||
                final.Value<int?>("fault_count") != 0 ||
                Math.Abs((final.Value<double?>("volume") ?? 0) - foldedVolume) >
                    Math.Max(1e-15, foldedVolume * 0.00001))
                verification.Errors.Add("La reauditoria plegada final no acredita el mismo cuerpo integro.");
            var originalBounds = data["folded_bounds"] as JArray;
            var finalBounds = data["final_folded_bounds"] as JArray;
            // Both bounds arrays must have six numbers, and each pair must agree within 1e-7. The
            // loop stops at the first mismatch because sameEnvelope becomes false.
            var sameEnvelope = originalBounds != null && finalBounds != null &&
                originalBounds.Count == 6 && finalBounds.Count == 6;
            for (var boundIndex = 0; sameEnvelope && boundIndex < 6; boundIndex++)
            {
                var originalBound = originalBounds[boundIndex].Value<double?>();
                var finalBound = finalBounds[boundIndex].Value<double?>();
                sameEnvelope = originalBound != null && finalBound != null &&
                    Math.Abs(originalBound.Value - finalBound.Value) <= 0.0000001;
            }
            if (!sameEnvelope)
                verification.Errors.Add(
                    "La reauditoria plegada final no restauro la misma envolvente geometrica.");
            // The live state must also be one rebuilt, folded native sheet-metal body with a flat
            // pattern, independent of what the payload claims.
            if (after == null || !after.IsSheetMetal || !after.HasFlatPattern ||
                after.IsSheetMetalFlattened || after.BodyCount != 1 || !after.RebuildSucceeded)
                verification.Errors.Add(
                    "El estado final no conserva una unica caja nativa plegada y reconstruida.");
            CompareStateLength(arguments, after, "thickness",
                after == null ? 0 : after.SheetMetalThickness, verification,
                "El estado final no conserva el espesor certificado.");
            CompareStateLength(arguments, after, "bend_radius",
                after == null ? 0 : after.SheetMetalBendRadius, verification,
                "El estado final no conserva el radio certificado.");
            // Explicit scalars use fixed absolute tolerances and are skipped when not requested; a
            // requested value missing from the payload fails as NaN.
            CompareExplicitScalar(arguments, data, "thickness", "thickness", 0.0000005,
                verification, "El espesor certificado contradice la peticion.");
            CompareExplicitScalar(arguments, data, "bend_radius", "bend_radius", 0.0000005,
                verification, "El radio certificado contradice la peticion.");
            CompareExplicitScalar(arguments, data, "k_factor", "k_factor", 0.000001,
                verification, "El factor K certificado contradice la peticion.");
            CompareExplicitScalar(arguments, data, "corner_gap", "corner_gap", 0.0000001,
                verification, "El gap certificado contradice la peticion.");
        }
        /// <summary>
        /// Validates per-wall surface evidence in one named array. Each wall's coverage, outer loop
        /// and two broad faces must satisfy the toolset contracts and agree with the wall's
        /// summary. Optionally, opposite walls must pair up with near-equal area and span. It stops
        /// at the first failure, adding one error.
        /// </summary>
        private static void VerifySheetMetalWallSurfaceEvidence(JObject source,
            string surfaceFieldName, int expectedCount, double expectedRise, double thickness,
            double bendRadius, double cornerGap, bool requireSymmetry,
            CadVerificationResult verification)
        {
            var surfaceChecks = source != null &&
                !string.IsNullOrWhiteSpace(surfaceFieldName)
                ? source[surfaceFieldName] as JArray : null;
            // The array must hold exactly the expected number of entries, and a non-positive
            // expected count always fails.
            if (surfaceChecks == null || surfaceChecks.Count != expectedCount || expectedCount <= 0)
            {
                verification.Errors.Add(
                    "La evidencia no contiene una medicion superficial completa por pared en '" +
                    surfaceFieldName + "'.");
                return;
            }

            var normalizedMeasurements = new List<Tuple<double, double, double>>();
            // Non-object entries are filtered out, so any of them make the count differ and fail
            // here.
            var structuredChecks = surfaceChecks.OfType<JObject>().ToList();
            if (structuredChecks.Count != expectedCount)
            {
                verification.Errors.Add(
                    "La evidencia superficial contiene elementos que no son objetos de pared estructurados.");
                return;
            }

            foreach (var check in structuredChecks)
            {
                var edgeLength = check.Value<double?>("edge_length") ?? 0;
                var alongSpan = check.Value<double?>("along_span") ?? 0;
                var normalSpan = check.Value<double?>("normal_span") ?? 0;
                var area = check.Value<double?>("area") ?? 0;
                // The toolset derives the expected coverage and occupancy from the wall's lengths
                // and area, the requested rise, thickness, bend radius and gap. The reported
                // ratios must match within 1e-6, and both owner fields must be set. Missing
                // numbers read as 0 and a missing inner-loop count as -1.
                if (!SolidWorksAgentToolset.MeetsSheetMetalWallCoverageContract(
                        edgeLength, alongSpan, normalSpan, area, expectedRise,
                        thickness, bendRadius, cornerGap,
                        check.Value<int?>("inner_loop_count") ?? -1,
                        out var expectedCoverage, out var expectedOccupancy) ||
                    Math.Abs((check.Value<double?>("coverage_ratio") ?? 0) -
                        expectedCoverage) > 0.000001 ||
                    Math.Abs((check.Value<double?>("occupancy_ratio") ?? 0) -
                        expectedOccupancy) > 0.000001 ||
                    string.IsNullOrWhiteSpace(check.Value<string>("owner_feature")) ||
                    string.IsNullOrWhiteSpace(check.Value<string>("owner_type")))
                {
                    verification.Errors.Add(
                        "Una pared no acredita cobertura longitudinal, ocupacion, topologia y procedencia suficientes.");
                    return;
                }

                var broadFaceLoops = check["broad_face_loops"] as JArray;
                var outerLoopEdgeCount = check.Value<int?>("outer_loop_edge_count") ?? -1;
                var outerLoopLinearEdgeCount = check.Value<int?>("outer_loop_linear_edge_count") ?? -1;
                // The outer loop must have at least four edges, all linear, normalize to four
                // rectangular sides, and come with exactly two rectangular broad faces whose loops
                // are listed.
                if (outerLoopEdgeCount < 4 ||
                    outerLoopLinearEdgeCount != outerLoopEdgeCount ||
                    (check.Value<int?>("outer_loop_normalized_side_count") ?? -1) != 4 ||
                    check.Value<bool?>("outer_loop_rectangular") != true ||
                    (check.Value<int?>("associated_broad_face_count") ?? -1) != 2 ||
                    check.Value<bool?>("all_associated_broad_faces_rectangular") != true ||
                    broadFaceLoops == null || broadFaceLoops.Count != 2)
                {
                    verification.Errors.Add(
                        "Una pared no acredita dos caras anchas con contornos exteriores rectangulares completos.");
                    return;
                }
                var structuredBroadFaces = broadFaceLoops.OfType<JObject>().ToList();
                if (structuredBroadFaces.Count != 2)
                {
                    verification.Errors.Add(
                        "Las caras anchas contienen elementos que no son objetos de contorno estructurados.");
                    return;
                }
                // Each broad face must pass on its own, and at least one of them must match the
                // wall's summary.
                var matchingBroadFace = false;
                foreach (var broadFace in structuredBroadFaces)
                {
                    var projectedEdges = broadFace["projected_edges"] as JArray;
                    var edgeSets = new List<double[]>();
                    // Non-array entries in projected_edges are skipped here, so they later make
                    // edgeSets.Count differ from the declared edge count.
                    foreach (var rawEdge in projectedEdges == null
                        ? Enumerable.Empty<JArray>()
                        : projectedEdges.OfType<JArray>())
                    {
                        // Each edge is read as two 2D endpoints, four numeric tokens in all.
                        // Strings, nulls or wrong lengths stop the audit at once.
                        if (rawEdge.Count != 4 ||
                            rawEdge.Any(token => token.Type != JTokenType.Float &&
                                token.Type != JTokenType.Integer))
                        {
                            verification.Errors.Add(
                                "Un contorno exterior de pared no conserva cuatro coordenadas numericas por arista.");
                            return;
                        }
                        edgeSets.Add(rawEdge.Select(token => token.Value<double>()).ToArray());
                    }
                    var broadLinearEdgeCount = broadFace.Value<int?>("linear_edge_count") ?? -1;
                    var broadEdgeCount = broadFace.Value<int?>("edge_count") ?? -1;
                    var broadLoopSummaryValid = SolidWorksAgentToolset
                        .MeetsSheetMetalWallOuterLoopContract(edgeSets, broadLinearEdgeCount);
                    // The earlier count checks ensure at least four edge sets before the spans
                    // below take Max and Min of them. Every edge must be linear, the loop must
                    // meet the toolset's outer-loop contract, and the face must normalize to a
                    // validated rectangle.
                    if (broadEdgeCount < 4 ||
                        broadLinearEdgeCount != broadEdgeCount ||
                        edgeSets.Count != broadEdgeCount ||
                        broadLoopSummaryValid == false ||
                        (broadFace.Value<int?>("normalized_side_count") ?? -1) != 4 ||
                        broadFace.Value<bool?>("rectangular") != true ||
                        broadFace.Value<bool?>("contract_validated") != true)
                    {
                        verification.Errors.Add(
                            "Un contorno exterior de pared contiene una muesca, un perfil no lineal o no forma un rectangulo cerrado.");
                        return;
                    }
                    // Spans are the extents of the projected endpoints, using indices 0 and 2 for
                    // the along direction and 1 and 3 for the normal direction. For example, edges
                    // from (0,0) to (0.1,0.02) give an along span of 0.1 and a normal span of
                    // 0.02.
                    var projectedAlongSpan = edgeSets.Max(values => Math.Max(values[0], values[2])) -
                        edgeSets.Min(values => Math.Min(values[0], values[2]));
                    var projectedNormalSpan = edgeSets.Max(values => Math.Max(values[1], values[3])) -
                        edgeSets.Min(values => Math.Min(values[1], values[3]));
                    var broadArea = broadFace.Value<double?>("area") ?? 0;
                    // Span tolerance is one millionth of the larger span with a 1e-8 floor; spans
                    // of 0.1 give 1e-7.
                    var spanTolerance = Math.Max(1e-8,
                        Math.Max(projectedAlongSpan, projectedNormalSpan) * 1e-6);
                    // The broad face is held to the same coverage contract as its wall, using
                    // projected spans, and its reported spans must agree with the projection.
                    var broadFaceMatches = SolidWorksAgentToolset.MeetsSheetMetalWallCoverageContract(
                            edgeLength, projectedAlongSpan, projectedNormalSpan, broadArea,
                            expectedRise, thickness, bendRadius, cornerGap,
                            broadFace.Value<int?>("inner_loop_count") ?? -1,
                            out var broadCoverage, out var broadOccupancy) &&
                        Math.Abs((broadFace.Value<double?>("along_span") ?? 0) -
                            projectedAlongSpan) <= spanTolerance &&
                        Math.Abs((broadFace.Value<double?>("normal_span") ?? 0) -
                            projectedNormalSpan) <= spanTolerance;
                    if (!broadFaceMatches)
                    {
                        verification.Errors.Add(
                            "Una cara ancha de pared no coincide con el ancho y alto de su contorno proyectado.");
                        return;
                    }
                    // The area tolerance is relative to the wall summary's area, not the face's,
                    // since the matching test compares the face with that summary.
                    var broadAreaTolerance = Math.Max(1e-12, area * 0.000001);
                    if (broadEdgeCount == outerLoopEdgeCount &&
                        broadLinearEdgeCount == outerLoopLinearEdgeCount &&
                        Math.Abs(projectedAlongSpan - alongSpan) <= spanTolerance &&
                        Math.Abs(projectedNormalSpan - normalSpan) <= spanTolerance &&
                        Math.Abs(broadArea - area) <= broadAreaTolerance)
                        matchingBroadFace = true;
                }
                if (!matchingBroadFace)
                {
                    verification.Errors.Add(
                        "El resumen del contorno exterior no coincide con ninguna cara ancha auditada.");
                    return;
                }
                // Edge length, along span and area are kept per wall for the opposite-wall pairing
                // below.
                normalizedMeasurements.Add(Tuple.Create(edgeLength, alongSpan, area));
            }

            if (!requireSymmetry) return;
            var remainingMeasurements = new List<Tuple<double, double, double>>(
                normalizedMeasurements);
            // Walls are grouped by edge length within 5e-5. Each seed is within its own group, so
            // every pass removes at least one entry and the loop ends. Groups must hold two or
            // four walls: lengths 0.1, 0.06, 0.1, 0.06 form two pairs, a square box forms one
            // group of four, and three equal lengths fail.
            while (remainingMeasurements.Count > 0)
            {
                var seed = remainingMeasurements[0];
                var pair = remainingMeasurements.Where(value =>
                    Math.Abs(value.Item1 - seed.Item1) <= 0.00005).ToList();
                if (pair.Count != 2 && pair.Count != 4)
                {
                    verification.Errors.Add(
                        "Las mediciones superficiales no forman dos pares de paredes opuestas.");
                    return;
                }
                var minimumArea = pair.Min(value => value.Item3);
                var maximumArea = pair.Max(value => value.Item3);
                var maximumArea2 = Math.Max(minimumArea, maximumArea);
                var minimumSpan = pair.Min(value => value.Item2);
                var maximumSpan = pair.Max(value => value.Item2);
                // Within a group, areas must differ by at most 2 percent of the largest. Along
                // spans must differ by at most 1 percent of the edge length, with a 1e-4 floor.
                if (maximumArea2 <= 0 ||
                    (maximumArea2 - minimumArea) / maximumArea2 > 0.02 ||
                    maximumSpan - minimumSpan > Math.Max(0.0001, seed.Item1 * 0.01))
                {
                    verification.Errors.Add(
                        "Las paredes opuestas no conservan area y cobertura longitudinal simetricas.");
                    return;
                }
                foreach (var value in pair) remainingMeasurements.Remove(value);
            }
        }
        /// <summary>
        /// Accepts a JObject or any object convertible by JObject.FromObject, and returns its
        /// 'data' object only when 'ok' is exactly true. Conversion failures of any kind give null,
        /// which callers treat as missing evidence.
        /// </summary>
        private static JObject ResultData(object executionResult)
        {
            if (executionResult == null) return null;

            var container = executionResult as JObject;
            if (container == null)
            {
                try { container = JObject.FromObject(executionResult); }
                catch { return null; }
            }

            return container.Value<bool?>("ok") == true ? container["data"] as JObject : null;
        }

        /// <summary>
        /// Judges the generic API bridge: catalog and completion flags plus identifying texts must
        /// be present. The declared effect, target, member, mode and catalog token must match the
        /// executed step, and the observed state change must fit the declared effect and go no
        /// further.
        /// </summary>
        private static void VerifyApiInvocation(JObject arguments, object executionResult,
            CadSessionState before, CadSessionState after, CadVerificationResult verification)
        {
            var data = ResultData(executionResult);
            if (data == null)
            {
                verification.Errors.Add("La invocacion generica no devolvio evidencia estructurada.");
                return;
            }

            if (data.Value<bool?>("catalog_evidence_validated") != true)
                verification.Errors.Add("La invocacion no demostro que el miembro pertenece al catalogo real de la API.");
            if (data.Value<bool?>("invocation_completed") != true)
                verification.Errors.Add("La API no acredito que completo la invocacion.");
            RequireText(data, "catalog_token", "La invocacion no conserva el token de catalogo que autorizo su firma.", verification);
            RequireText(data, "requested_target", "La invocacion no identifica el target solicitado.", verification);
            RequireText(data, "member", "La invocacion no identifica el miembro ejecutado.", verification);
            RequireText(data, "mode", "La invocacion no identifica el modo ejecutado.", verification);
            RequireText(data, "signature", "La invocacion no identifica la firma ejecutada.", verification);

            // The effect must be declared in the arguments and echoed identically; the method
            // returns otherwise because the switch below depends on it.
            var requestedEffect = arguments?.Value<string>("expected_effect") ?? "";
            var actualEffect = data.Value<string>("expected_effect") ?? "";
            if (string.IsNullOrWhiteSpace(requestedEffect) ||
                !string.Equals(requestedEffect, actualEffect, StringComparison.OrdinalIgnoreCase))
            {
                verification.Errors.Add("La evidencia de la API no coincide con el efecto esperado por el plan.");
                return;
            }
            var requestedTarget = arguments?.Value<string>("target") ?? "";
            var requestedMember = arguments?.Value<string>("member") ?? "";
            var requestedMode = arguments?.Value<string>("mode") ?? "";
            var requestedCatalogToken = arguments?.Value<string>("catalog_token") ?? "";
            var requestedSignature = arguments?.Value<string>("signature") ?? "";
            // Target and member compare ignoring case, and modes compare after mapping
            // property_get and property_set to get and set. The catalog token must be non-empty
            // and match ordinally.
            if (!string.Equals(requestedTarget, data.Value<string>("requested_target") ?? "", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(requestedMember, data.Value<string>("member") ?? "", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(NormalizeApiMode(requestedMode), NormalizeApiMode(data.Value<string>("mode") ?? ""), StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(requestedCatalogToken) ||
                !string.Equals(requestedCatalogToken, data.Value<string>("catalog_token") ?? "", StringComparison.Ordinal))
            {
                verification.Errors.Add("La evidencia de la API no corresponde al target, miembro, modo y token inmutables del paso.");
                return;
            }
            // The signature is optional; when requested it must match ordinally.
            if (!string.IsNullOrWhiteSpace(requestedSignature) &&
                !string.Equals(requestedSignature, data.Value<string>("signature") ?? "", StringComparison.Ordinal))
            {
                verification.Errors.Add("La firma ejecutada no coincide con la firma solicitada al catalogo.");
                return;
            }

            switch ((requestedEffect ?? "").Trim().ToLowerInvariant())
            {
                case "none":
                    // A query must pass the read-only equivalence check between before and after.
                    if (!CadGeometryProgress.AreEquivalentForReadOnly(before, after))
                    {
                        verification.Errors.Add(
                            "La llamada declarada como consulta modifico el estado observable de SolidWorks.");
                    }
                    break;
                case "document":
                    // A document change is required. Unless the configuration changed, sketch,
                    // feature or geometry changes are too broad. A configuration switch may
                    // therefore change features and geometry without error.
                    if (!HasDocumentStateChange(before, after))
                    {
                        verification.Errors.Add("La llamada no produjo el cambio documental declarado.");
                    }
                    else if (!HasConfigurationChange(before, after) &&
                        (HasSketchStateChange(before, after) || HasFeatureStateChange(before, after) ||
                         HasMeasurableGeometryChange(before, after)))
                    {
                        verification.Errors.Add(
                            "La llamada documental produjo una mutacion CAD mas amplia que el efecto declarado.");
                    }
                    break;
                case "sketch":
                    // A sketch call must change sketch state and must not change document
                    // identity, non-sketch features or measured geometry.
                    if (!HasSketchStateChange(before, after))
                    {
                        verification.Errors.Add("La llamada no produjo el cambio de croquis declarado.");
                    }
                    else if (HasDocumentStateChange(before, after) || HasNonSketchFeatureStateChange(before, after) ||
                             HasMeasurableGeometryChange(before, after))
                    {
                        verification.Errors.Add(
                            "La llamada de croquis produjo una mutacion documental, de feature o de cuerpo mas amplia que la declarada.");
                    }
                    break;
                case "selection":
                    // Selection is the narrowest effect: beyond the selection itself, no document,
                    // native revision, sketch, feature or geometry change is allowed.
                    if (!HasSelectionStateChange(before, after))
                    {
                        verification.Errors.Add("La llamada no produjo el cambio de seleccion declarado.");
                    }
                    else if (HasDocumentStateChange(before, after) || HasNativeRevisionChange(before, after) ||
                             HasSketchStateChange(before, after) || HasFeatureStateChange(before, after) ||
                             HasMeasurableGeometryChange(before, after))
                    {
                        verification.Errors.Add("La llamada de seleccion produjo un efecto CAD mas amplio que el declarado.");
                    }
                    break;
                case "feature":
                    // A feature call needs an active rebuilt document and either a feature change
                    // or a measurable geometry change.
                    if (after == null || !after.HasActiveDocument || !after.RebuildSucceeded ||
                        (!HasFeatureStateChange(before, after) && !HasMeasurableGeometryChange(before, after)))
                    {
                        verification.Errors.Add(
                            "La llamada devolvio exito, pero no produjo ninguna feature ni cambio CAD observable.");
                    }
                    break;
                case "body":
                    // A body call needs an active rebuilt document with at least one body and a
                    // measurable geometry change.
                    if (after == null || !after.HasActiveDocument || !after.RebuildSucceeded ||
                        after.BodyCount <= 0 || !HasMeasurableGeometryChange(before, after))
                    {
                        verification.Errors.Add(
                            "La llamada devolvio exito, pero no produjo el cuerpo ni el cambio geometrico declarado.");
                    }
                    break;
                default:
                    verification.Errors.Add("La invocacion declara un efecto no verificable.");
                    break;
            }
        }

        /// <summary>
        /// With no after state there is no change. With no before state, any active sketch or
        /// sketch-type feature counts. Otherwise any difference in active-sketch fields or in the
        /// sketch feature signature counts as a change.
        /// </summary>
        private static bool HasSketchStateChange(CadSessionState before, CadSessionState after)
        {
            if (after == null) return false;
            if (before == null) return after.HasActiveSketch || SketchFeatureSignature(after).Length > 0;
            return !(before.HasActiveSketch == after.HasActiveSketch &&
                    string.Equals(before.ActiveSketchName, after.ActiveSketchName, StringComparison.OrdinalIgnoreCase) &&
                    before.ActiveSketchSegmentCount == after.ActiveSketchSegmentCount &&
                    before.ActiveSketchPointCount == after.ActiveSketchPointCount &&
                    before.ActiveSketchDimensionCount == after.ActiveSketchDimensionCount &&
                    before.ActiveSketchConstraintStatus == after.ActiveSketchConstraintStatus) ||
                !string.Equals(SketchFeatureSignature(before), SketchFeatureSignature(after), StringComparison.Ordinal);
        }

        /// <summary>
        /// Compares selection counts, then the kinds joined in order, so the same kinds in a
        /// different order count as a change.
        /// </summary>
        private static bool HasSelectionStateChange(CadSessionState before, CadSessionState after)
        {
            if (after == null) return false;
            if (before == null) return after.SelectedObjectCount > 0;
            if (before.SelectedObjectCount != after.SelectedObjectCount) return true;
            var beforeKinds = string.Join("|", before.SelectedObjectKinds ?? new List<string>());
            var afterKinds = string.Join("|", after.SelectedObjectKinds ?? new List<string>());
            return !string.Equals(beforeKinds, afterKinds, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing before state counts as a change only if after has an active document.
        /// Otherwise identity, units, configuration name or revision document type differences
        /// count. Two states with no active document are equal.
        /// </summary>
        private static bool HasDocumentStateChange(CadSessionState before, CadSessionState after)
        {
            if (before == null) return after != null && after.HasActiveDocument;
            if (after == null || before.HasActiveDocument != after.HasActiveDocument) return true;
            if (!before.HasActiveDocument && !after.HasActiveDocument) return false;
            if (!(string.Equals(before.DocumentTitle, after.DocumentTitle, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(before.DocumentPath, after.DocumentPath, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(before.DocumentType, after.DocumentType, StringComparison.OrdinalIgnoreCase) &&
                    before.LengthUnit == after.LengthUnit &&
                    string.Equals(before.LengthUnitSymbol, after.LengthUnitSymbol, StringComparison.OrdinalIgnoreCase) &&
                    Math.Abs(before.DocumentUnitInMeters - after.DocumentUnitInMeters) <= 1e-15))
                return true;

            // Missing revisions read as an empty configuration name and a type of 0, so two null
            // revisions are equal.
            var beforeRevision = before.DocumentRevision;
            var afterRevision = after.DocumentRevision;
            return !string.Equals(beforeRevision?.ConfigurationName ?? "",
                    afterRevision?.ConfigurationName ?? "", StringComparison.OrdinalIgnoreCase) ||
                (beforeRevision?.DocumentType ?? 0) != (afterRevision?.DocumentType ?? 0);
        }

        /// <summary>
        /// A missing before state counts as a change when after has any feature; otherwise the
        /// count or the ordered signature must differ.
        /// </summary>
        private static bool HasFeatureStateChange(CadSessionState before, CadSessionState after)
        {
            if (after == null) return false;
            if (before == null) return after.FeatureCount > 0 || FeatureSignature(after).Length > 0;
            return before.FeatureCount != after.FeatureCount ||
                   !string.Equals(FeatureSignature(before), FeatureSignature(after), StringComparison.Ordinal);
        }

        private static bool HasNonSketchFeatureStateChange(CadSessionState before, CadSessionState after)
        {
            return !string.Equals(NonSketchFeatureSignature(before), NonSketchFeatureSignature(after), StringComparison.Ordinal);
        }

        private static bool HasConfigurationChange(CadSessionState before, CadSessionState after)
        {
            var beforeConfiguration = before?.DocumentRevision?.ConfigurationName ?? "";
            var afterConfiguration = after?.DocumentRevision?.ConfigurationName ?? "";
            return !string.Equals(beforeConfiguration, afterConfiguration, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Two null revisions are equal and a single null differs. Otherwise availability, update
        /// stamp, title, path, type or configuration differences count.
        /// </summary>
        private static bool HasNativeRevisionChange(CadSessionState before, CadSessionState after)
        {
            var left = before?.DocumentRevision;
            var right = after?.DocumentRevision;
            if (left == null || right == null) return !ReferenceEquals(left, right);
            return !(left.Available == right.Available && left.UpdateStamp == right.UpdateStamp &&
                    string.Equals(left.DocumentTitle, right.DocumentTitle, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(left.DocumentPath, right.DocumentPath, StringComparison.OrdinalIgnoreCase) &&
                    left.DocumentType == right.DocumentType) ||
                   !string.Equals(left.ConfigurationName, right.ConfigurationName, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Each feature contributes name, type and a 0 or 1 suppression flag, joined in list order.
        /// Reordering features therefore changes the signature, and a null feature contributes an
        /// empty entry.
        /// </summary>
        private static string FeatureSignature(CadSessionState state)
        {
            return string.Join("|", (state?.Features ?? new List<CadFeatureState>()).Select(feature =>
                feature == null ? "" : feature.Name + ":" + feature.Type + ":" +
                    (feature.IsSuppressed ? "1" : "0")));
        }

        /// <summary>
        /// Sketch-like features are those whose type contains 'Sketch' or 'ProfileFeature' in any
        /// case; NonSketchFeatureSignature below takes exactly the complement.
        /// </summary>
        private static string SketchFeatureSignature(CadSessionState state)
        {
            return string.Join("|", (state?.Features ?? new List<CadFeatureState>())
                .Where(feature => feature != null &&
                    ((feature.Type ?? "").IndexOf("Sketch", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     (feature.Type ?? "").IndexOf("ProfileFeature", StringComparison.OrdinalIgnoreCase) >= 0))
                .Select(feature => feature.Name + ":" + feature.Type + ":" +
                    (feature.IsSuppressed ? "1" : "0")));
        }


        private static string NonSketchFeatureSignature(CadSessionState state)
        {
            return string.Join("|", (state?.Features ?? new List<CadFeatureState>())
                .Where(feature => feature != null &&
                    (feature.Type ?? "").IndexOf("Sketch", StringComparison.OrdinalIgnoreCase) < 0 &&
                    (feature.Type ?? "").IndexOf("ProfileFeature", StringComparison.OrdinalIgnoreCase) < 0)
                .Select(feature => feature.Name + ":" + feature.Type + ":" +
                    (feature.IsSuppressed ? "1" : "0")));
        }
        /// <summary>
        /// Lowercases and trims, then maps the two property forms to get and set so either spelling
        /// compares equal.
        /// </summary>
        private static string NormalizeApiMode(string mode)
        {
            var value = (mode ?? "").Trim().ToLowerInvariant();
            return value == "property_get" ? "get" : value == "property_set" ? "set" : value;
        }
        private static void RequireText(JObject data, string name, string error,
            CadVerificationResult verification)
        {
            if (data == null || string.IsNullOrWhiteSpace(data.Value<string>(name)))
                verification.Errors.Add(error);
        }

        /// <summary>
        /// Returns 0 for missing or non-positive values after adding the error, so callers can skip
        /// comparisons with a simple positivity test.
        /// </summary>
        private static double Positive(JObject data, string name, CadVerificationResult verification,
            string error)
        {
            var value = data == null ? 0 : data.Value<double?>(name) ?? 0;
            if (value <= 0) verification.Errors.Add(error);
            return value;
        }

        /// <summary>
        /// Converts the millimetre reading to the payload's base units by dividing by 1000. The
        /// returned 0 for a missing value keeps dependent comparisons skipped.
        /// </summary>
        private static double PositiveMillimeters(JObject data, string name,
            CadVerificationResult verification, string error)
        {
            var mm = data == null ? 0 : data.Value<double?>(name) ?? 0;
            if (mm <= 0) verification.Errors.Add(error);
            return mm / 1000.0;
        }

        /// <summary>
        /// Skipped when the argument is absent. When present, both the requested and returned
        /// values must be positive and agree within 0.1 percent, so a missing returned value fails.
        /// </summary>
        private static void CompareExplicitLength(JObject arguments, JObject data,
            string argumentName, string dataName, CadVerificationResult verification, string error)
        {
            if (arguments == null || arguments[argumentName] == null) return;
            var expected = arguments.Value<double?>(argumentName) ?? 0;
            var actual = data == null ? 0 : data.Value<double?>(dataName) ?? 0;
            if (expected <= 0 || actual <= 0 || !NearlyEqual(expected, actual)) verification.Errors.Add(error);
        }

        /// <summary>
        /// The first argument name present wins. For example, with both length and
        /// length_under_head supplied, only length is compared.
        /// </summary>
        private static void CompareExplicitLengthAny(JObject arguments, JObject data,
            string dataName, CadVerificationResult verification, string error,
            params string[] argumentNames)
        {
            if (arguments == null || argumentNames == null) return;
            var name = argumentNames.FirstOrDefault(candidate => arguments[candidate] != null);
            if (string.IsNullOrWhiteSpace(name)) return;
            CompareExplicitLength(arguments, data, name, dataName, verification, error);
        }

        /// <summary>
        /// Like CompareExplicitLength but compares against a value from the captured state, failing
        /// also when that state is null.
        /// </summary>
        private static void CompareStateLength(JObject arguments, CadSessionState state,
            string argumentName, double actual, CadVerificationResult verification, string error)
        {
            if (arguments == null || arguments[argumentName] == null) return;
            var expected = arguments.Value<double?>(argumentName) ?? 0;
            if (state == null || expected <= 0 || actual <= 0 || !NearlyEqual(expected, actual))
                verification.Errors.Add(error);
        }
        /// <summary>
        /// Uses a fixed absolute tolerance and no sign check, so zero or negative requests are
        /// allowed. A missing returned value becomes NaN and fails.
        /// </summary>
        private static void CompareExplicitScalar(JObject arguments, JObject data,
            string argumentName, string dataName, double tolerance,
            CadVerificationResult verification, string error)
        {
            if (arguments == null || arguments[argumentName] == null) return;
            var expected = arguments.Value<double?>(argumentName) ?? 0;
            var actual = data == null ? double.NaN : data.Value<double?>(dataName) ?? double.NaN;
            if (double.IsNaN(actual) || Math.Abs(expected - actual) > tolerance)
                verification.Errors.Add(error);
        }

        /// <summary>
        /// Allows 0.1 percent of the expected value with a 1e-9 floor. Expected 0.0015 gives
        /// 1.5e-6, and expected 1e-7 gives 1e-10, which is raised to 1e-9.
        /// </summary>
        private static bool NearlyEqual(double expected, double actual)
        {
            var tolerance = Math.Max(1e-9, Math.Abs(expected) * 0.001);
            return Math.Abs(expected - actual) <= tolerance;
        }

        private static string NormalizeSize(string value)
        {
            return (value ?? "").Trim().Replace(" ", "").ToUpperInvariant();
        }

        /// <summary>
        /// Order matters: flat and countersunk markers are checked before socket markers, so 'flat
        /// socket' maps to flat_socket. Input matching no marker is returned trimmed and
        /// lowercased.
        /// </summary>
        private static string CanonicalHeadStyle(string value)
        {
            var normalized = (value ?? "").Trim().ToLowerInvariant();
            if (normalized.Contains("avellan") || normalized.Contains("flat"))
                return "flat_socket";
            if (normalized.Contains("allen") || normalized.Contains("socket") ||
                normalized.Contains("cilind"))
                return "socket_cap";
            if (normalized.Contains("hex") || normalized.Contains("sextav"))
                return "hex_head";
            if (normalized.Contains("pan") || normalized.Contains("redond") ||
                normalized.Contains("boton"))
                return "pan_head";
            return normalized;
        }

        /// <summary>
        /// Unwraps the result like ResultData and reports a no-op only when 'ok' is true and
        /// data.unchanged is explicitly true.
        /// </summary>
        private static bool ReportsSuccessfulIdempotentNoOp(object executionResult)
        {
            if (executionResult == null) return false;
            var container = executionResult as JObject;
            if (container == null)
            {
                try { container = JObject.FromObject(executionResult); }
                catch { return false; }
            }
            var data = container["data"] as JObject;
            return container.Value<bool?>("ok") == true && data != null &&
                data.Value<bool?>("unchanged") == true;
        }

        /// <summary>
        /// Returns false if either state is missing. Otherwise any change in body, face or edge
        /// count counts, and so do volume or area changes beyond 1e-7 relative. Size changes count
        /// beyond one millionth of the largest size, with a 1e-8 floor.
        /// </summary>
        private static bool HasMeasurableGeometryChange(CadSessionState before,
            CadSessionState after)
        {
            if (before == null || after == null) return false;
            if (before.BodyCount != after.BodyCount ||
                before.FaceCount != after.FaceCount ||
                before.EdgeCount != after.EdgeCount)
                return true;

            var volumeTolerance = Math.Max(1e-12,
                Math.Max(Math.Abs(before.Volume), Math.Abs(after.Volume)) * 1e-7);
            if (Math.Abs(before.Volume - after.Volume) > volumeTolerance) return true;

            var areaTolerance = Math.Max(1e-10,
                Math.Max(Math.Abs(before.SurfaceArea), Math.Abs(after.SurfaceArea)) * 1e-7);
            if (Math.Abs(before.SurfaceArea - after.SurfaceArea) > areaTolerance) return true;

            // The size reference takes the largest absolute size across both states, with a floor
            // of 1e-6. For sizes up to 0.1 the geometry tolerance is 1e-7.
            var sizeReference = Math.Max(1e-6, new[]
            {
                Math.Abs(before.SizeX), Math.Abs(before.SizeY), Math.Abs(before.SizeZ),
                Math.Abs(after.SizeX), Math.Abs(after.SizeY), Math.Abs(after.SizeZ)
            }.Max());
            var geometryTolerance = Math.Max(1e-8, sizeReference * 1e-6);
            return Math.Abs(before.SizeX - after.SizeX) > geometryTolerance ||
                   Math.Abs(before.SizeY - after.SizeY) > geometryTolerance ||
                   Math.Abs(before.SizeZ - after.SizeZ) > geometryTolerance;
        }

        /// <summary>
        /// Lowercases but does not trim, so a capability with surrounding spaces is not recognized.
        /// </summary>
        private static bool IsGeometryCapability(string capability)
        {
            var normalized = (capability ?? "").ToLowerInvariant();
            return normalized == "model" || normalized == "sketch" ||
                   normalized == "extrusion" || normalized == "cut" ||
                   normalized == "revolve" || normalized == "pattern" ||
                   normalized == "annular_disc" || normalized == "fastener" ||
                   normalized == "thread" ||
                   normalized == "sheet_metal";
        }

        /// <summary>
        /// Only used for steps without a preferred tool. Model, feature and geometry steps accept
        /// any successful record whose capability is a geometry capability. Document steps need a
        /// successful record whose capability is exactly 'part', 'assembly' or 'drawing',
        /// case-sensitive. Any other capability returns false.
        /// </summary>
        private static bool CapabilitySatisfiedByJournal(string capability,
            CadExecutionJournal journal)
        {
            var normalized = (capability ?? "").ToLowerInvariant();

            if (normalized == "model" || normalized == "feature" || normalized == "geometry")
                return journal.Records.Any(r => r.Success && IsGeometryCapability(r.Capability));

            if (normalized == "document")
                return journal.Records.Any(r => r.Success &&
                    (r.Capability == "part" || r.Capability == "assembly" ||
                     r.Capability == "drawing"));

            return false;
        }

        /// <summary>
        /// Success depends only on Errors being empty; warnings never affect it. On failure the
        /// summary joins all errors with spaces in the order they were added.
        /// </summary>
        private static CadVerificationResult Finish(CadVerificationResult result)
        {
            result.Success = result.Errors.Count == 0;
            result.Summary = result.Success
                ? "Verificacion CAD completada."
                : string.Join(" ", result.Errors);
            return result;
        }
    }
}
