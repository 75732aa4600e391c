/*
 * Builds and checks screw head geometry in an open SolidWorks part. ConvertMetricScrewToFlatSocket
 * turns an existing hex-head metric screw into a countersunk head with a hex socket. It revolves a
 * countersunk boss, revolves a cut that trims the old hex head down to that profile, and cuts the
 * socket, first from an offset plane and otherwise from the top face. It then rebuilds, re-checks
 * the thread and compares the part's bounding box with the expected size. Any failure deletes
 * every feature created since the start. The geometry helpers clear the selection before and after
 * their work and return null on bad input or exceptions. Each one records its sketch with
 * RememberSketch, so helpers must run one after another.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    internal sealed partial class SolidWorksAgentToolset
    {
        /// <summary>
        /// Extrudes a circle of the given diameter, centred on the origin and drawn on the Top
        /// plane, by height as a blind extrusion in one direction from the sketch plane. Returns
        /// null on non-positive sizes, missing managers, plane selection failure or any exception.
        /// </summary>
        private Feature CreateCircularHeadBoss(ModelDoc2 model, double diameter, double height)
        {
            if (model == null || diameter <= 0 || height <= 0) return null;

            var extension = model.Extension;
            var sketchManager = model.SketchManager;
            var featureManager = model.FeatureManager;
            if (extension == null || sketchManager == null || featureManager == null) return null;

            try
            {
                model.ClearSelection2(true);
                if (!extension.SelectByID2(PlaneFeatureName("Top"), "PLANE", 0, 0, 0, false, 0, null, 0)) return null;

                // The first InsertSketch opens a sketch on the selected plane and the second
                // closes it, so the circle goes into its own sketch.
                sketchManager.InsertSketch(true);
                sketchManager.CreateCircle(0, 0, 0, diameter / 2.0, 0, 0);
                sketchManager.InsertSketch(true);
                // RememberSketch is called before SelectLastSketch because the extrusion acts on
                // the selection that SelectLastSketch makes.
                RememberSketch(model);
                if (!SelectLastSketch(model)) return null;
                var feature = featureManager.FeatureExtrusion3(
                    true,
                    false,
                    false,
                    (int)swEndConditions_e.swEndCondBlind,
                    (int)swEndConditions_e.swEndCondBlind,
                    height,
                    0,
                    false,
                    false,
                    false,
                    false,
                    0,
                    0,
                    false,
                    false,
                    false,
                    false,
                    true,
                    true,
                    true,
                    (int)swStartConditions_e.swStartSketchPlane,
                    0,
                    false);
                // Clearing the selection here and in the catch means later SelectByID2 calls never
                // add to a leftover selection.
                model.ClearSelection2(true);
                return feature;
            }
            catch
            {
                model.ClearSelection2(true);
                return null;
            }
        }

        /// <summary>
        /// Revolves a countersunk head profile drawn on the Front plane a full turn (2π) about the
        /// Y axis. The head is a cone widening from the shaft radius at y=0 to the head radius,
        /// capped by a short cylinder up to headHeight. headDiameter must exceed shaftDiameter, or
        /// the cone would not widen and null is returned.
        /// </summary>
        private Feature CreateFlatSocketHeadBoss(ModelDoc2 model, double shaftDiameter, double headDiameter, double headHeight)
        {
            if (model == null || shaftDiameter <= 0 || headDiameter <= shaftDiameter || headHeight <= 0) return null;

            var extension = model.Extension;
            var sketchManager = model.SketchManager;
            var featureManager = model.FeatureManager;
            if (extension == null || sketchManager == null || featureManager == null) return null;

            try
            {
                model.ClearSelection2(true);
                if (!extension.SelectByID2(PlaneFeatureName("Front"), "PLANE", 0, 0, 0, false, 0, null, 0)) return null;

                var shaftRadius = shaftDiameter / 2.0;
                var headRadius = headDiameter / 2.0;
                // The cap is 8% of the shaft diameter, at least 0.35 mm, but never more than 22%
                // of the head height. For shaft 8 mm, head height 5 mm this gives min(max(0.64,
                // 0.35), 1.1) = 0.64 mm, so the cone top sits at 4.36 mm.
                var capHeight = Math.Min(Math.Max(shaftDiameter * 0.08, 0.00035), headHeight * 0.22);
                var conicalTopY = Math.Max(0.00035, headHeight - capHeight);
                // The centerline lies on x=0 entirely below the profile, from -2·boundary to
                // -boundary (for a 5 mm head: -2 mm to -1 mm), so it serves as the revolve axis
                // without touching the closed loop.
                var sketchBoundary = Math.Max(headHeight * 0.2, 0.001);
                sketchManager.InsertSketch(true);
                sketchManager.CreateCenterLine(0, -2.0 * sketchBoundary, 0, 0, -sketchBoundary, 0);
                // These five lines form one closed loop: bottom edge, cone, cylinder wall, top
                // edge, and back down the axis to the origin.
                sketchManager.CreateLine(0, 0, 0, shaftRadius, 0, 0);
                sketchManager.CreateLine(shaftRadius, 0, 0, headRadius, conicalTopY, 0);
                sketchManager.CreateLine(headRadius, conicalTopY, 0, headRadius, headHeight, 0);
                sketchManager.CreateLine(headRadius, headHeight, 0, 0, headHeight, 0);
                sketchManager.CreateLine(0, headHeight, 0, 0, 0, 0);
                sketchManager.InsertSketch(true);
                RememberSketch(model);

                if (!SelectLastSketch(model)) return null;
                // The fourth flag is false, so this revolve adds material. The only other
                // difference from the trim revolve below is that the trim sets this flag to true.
                var feature = featureManager.FeatureRevolve2(
                    true,
                    true,
                    false,
                    false,
                    false,
                    false,
                    (int)swEndConditions_e.swEndCondBlind,
                    (int)swEndConditions_e.swEndCondBlind,
                    2.0 * Math.PI,
                    0,
                    false,
                    false,
                    0,
                    0,
                    0,
                    0,
                    0,
                    true,
                    true,
                    true);
                model.ClearSelection2(true);
                return feature;
            }
            catch
            {
                model.ClearSelection2(true);
                return null;
            }
        }

        /// <summary>
        /// Revolves a cut that removes everything around the countersunk profile inside a ring
        /// larger than the original head. That leaves the old hex head shaped like the boss made by
        /// CreateFlatSocketHeadBoss. The cap and cone values are computed exactly as in that
        /// method, so both profiles share the same cone and cap edges.
        /// </summary>
        private Feature CreateFlatSocketHeadTrim(
            ModelDoc2 model,
            double shaftDiameter,
            double headDiameter,
            double headHeight,
            double originalHeadOuterDiameter,
            double originalHeadHeight)
        {
            if (model == null || shaftDiameter <= 0 || headDiameter <= shaftDiameter || headHeight <= 0) return null;

            var extension = model.Extension;
            var sketchManager = model.SketchManager;
            var featureManager = model.FeatureManager;
            if (extension == null || sketchManager == null || featureManager == null) return null;

            try
            {
                model.ClearSelection2(true);
                if (!extension.SelectByID2(PlaneFeatureName("Front"), "PLANE", 0, 0, 0, false, 0, null, 0)) return null;

                var shaftRadius = shaftDiameter / 2.0;
                var headRadius = headDiameter / 2.0;
                var capHeight = Math.Min(Math.Max(shaftDiameter * 0.08, 0.00035), headHeight * 0.22);
                var conicalTopY = Math.Max(0.00035, headHeight - capHeight);
                // The envelope radius is 1.5 times the larger of the new head radius and the old
                // head's outer radius. Example: new head 16 mm, old outer 15.01 mm, so 1.5·8 = 12
                // mm, which clears every hex corner.
                var envelopeRadius = Math.Max(headRadius, originalHeadOuterDiameter / 2.0) * 1.5;
                // The envelope rises above the taller of the old and new heads by at least 1 mm,
                // or a quarter of the new head height. For heads of 5.3 and 5 mm that is 5.3 +
                // 1.25 = 6.55 mm, so the cut removes the whole old top.
                var envelopeHeight = Math.Max(originalHeadHeight, headHeight) + Math.Max(0.001, headHeight * 0.25);
                var sketchBoundary = Math.Max(headHeight * 0.2, 0.001);

                sketchManager.InsertSketch(true);
                sketchManager.CreateCenterLine(0, -2.0 * sketchBoundary, 0, 0, -sketchBoundary, 0);
                // The loop runs out along y=0 from the shaft radius, up the outer wall, across the
                // top, down the axis to the new head top, then back along the head's cap and cone
                // to the start. This encloses only the material to remove.
                sketchManager.CreateLine(shaftRadius, 0, 0, envelopeRadius, 0, 0);
                sketchManager.CreateLine(envelopeRadius, 0, 0, envelopeRadius, envelopeHeight, 0);
                sketchManager.CreateLine(envelopeRadius, envelopeHeight, 0, 0, envelopeHeight, 0);
                sketchManager.CreateLine(0, envelopeHeight, 0, 0, headHeight, 0);
                sketchManager.CreateLine(0, headHeight, 0, headRadius, headHeight, 0);
                sketchManager.CreateLine(headRadius, headHeight, 0, headRadius, conicalTopY, 0);
                sketchManager.CreateLine(headRadius, conicalTopY, 0, shaftRadius, 0, 0);
                sketchManager.InsertSketch(true);
                RememberSketch(model);

                if (!SelectLastSketch(model)) return null;
                // The fourth flag is true, making this revolve a cut with otherwise the same
                // options as the boss.
                var feature = featureManager.FeatureRevolve2(
                    true,
                    true,
                    false,
                    true,
                    false,
                    false,
                    (int)swEndConditions_e.swEndCondBlind,
                    (int)swEndConditions_e.swEndCondBlind,
                    2.0 * Math.PI,
                    0,
                    false,
                    false,
                    0,
                    0,
                    0,
                    0,
                    0,
                    true,
                    true,
                    true);
                model.ClearSelection2(true);
                return feature;
            }
            catch
            {
                model.ClearSelection2(true);
                return null;
            }
        }

        /// <summary>
        /// Converts a tracked hex-head metric screw to a countersunk socket head. Head and socket
        /// sizes come from args, with size defaults as fallback. The method then creates the boss,
        /// trim and socket features, verifies the thread and envelope, and registers the result as
        /// a head variant. It returns an Error result on bad state or any failed step, and rolls
        /// back features created after the baseline once creation has begun.
        /// </summary>
        private object ConvertMetricScrewToFlatSocket(
            ModelDoc2 model,
            MetricScrewState state,
            Feature thread,
            JObject args,
            string previousStyle)
        {
            if (model == null || state == null || thread == null)
            {
                return Error("No se pudo identificar el tornillo existente.");
            }

            // Both the original and the current style must be hex_head. The trim envelope below is
            // sized from the original hex head's across-corners width.
            if (!string.Equals(state.OriginalHeadStyle, "hex_head", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(state.HeadStyle, "hex_head", StringComparison.OrdinalIgnoreCase))
            {
                return Error("No se pudo preparar la geometria base para crear la cabeza avellanada reversible.");
            }

            // Without the recorded original head features the conversion stops before creating
            // anything, so the shank and thread stay unchanged.
            if (state.OriginalHeadFeatureNames == null || state.OriginalHeadFeatureNames.Count == 0)
            {
                return Error("No se pudo identificar la operacion original de la cabeza; se cancelo para no modificar la cana ni la rosca.");
            }

            var defaults = GetMetricScrewDefaults(state.Size, state.Diameter);
            var headDiameter = LengthArg(args, "head_diameter", DefaultHeadDiameterForStyle(defaults, "flat_socket", state.Diameter));
            var headHeight = LengthArg(args, "head_height", DefaultHeadHeightForStyle(defaults, "flat_socket", state.Diameter));
            var socketAcrossFlats = LengthArg(args, "socket_across_flats", defaults.SocketAcrossFlats);
            var socketDepth = LengthArg(args, "socket_depth", defaults.SocketDepth);
            // Invalid sizes fall back to derived values. For an 8 mm shaft: a head no wider than
            // the shaft becomes max(default head, 16 mm), a non-positive height becomes 3.6 mm, a
            // non-positive socket across flats becomes 3.36 mm.
            if (headDiameter <= state.Diameter) headDiameter = Math.Max(defaults.HeadDiameter, state.Diameter * 2.0);
            if (headHeight <= 0) headHeight = Math.Max(state.Diameter * 0.45, 0.001);
            if (socketAcrossFlats <= 0) socketAcrossFlats = Math.Max(state.Diameter * 0.42, 0.0008);
            // The socket depth defaults to 25% of the diameter (at least 0.5 mm), capped at 45% of
            // the head height. Any depth is then capped at 65% of the head height, e.g. 3.25 mm
            // for a 5 mm head, so the socket cannot pass through the head.
            if (socketDepth <= 0) socketDepth = Math.Min(headHeight * 0.45, Math.Max(state.Diameter * 0.25, 0.0005));
            socketDepth = Math.Min(socketDepth, headHeight * 0.65);

            // The feature names captured before any creation are the rollback point. Every failure
            // path after this deletes all later features and clears the remembered sketch depth
            // and name.
            var baseline = CaptureFeatureNames(model);
            Func<string, object> rollback = message =>
            {
                RollbackFeaturesCreatedAfter(model, baseline);
                _lastSketchDepthHint = 0;
                _lastSketchName = null;
                return Error(message);
            };

            var boss = CreateFlatSocketHeadBoss(model, state.Diameter, headDiameter, headHeight);
            if (boss == null) return rollback("No se pudo crear el perfil de revolucion de la cabeza avellanada.");

            var originalOuter = state.OriginalHeadDiameter;
            // The stored original diameter is treated as across flats and turned into across
            // corners by dividing by cos 30°. For example 13 mm / 0.866 ≈ 15.01 mm, so the trim
            // envelope clears the hex corners.
            if (string.Equals(state.OriginalHeadStyle, "hex_head", StringComparison.OrdinalIgnoreCase))
            {
                originalOuter = state.OriginalHeadDiameter / Math.Cos(30.0 * Math.PI / 180.0);
            }
            var trim = CreateFlatSocketHeadTrim(
                model,
                state.Diameter,
                headDiameter,
                headHeight,
                originalOuter,
                state.OriginalHeadHeight);
            // The trim must also pass IsFeatureHealthy. The boss is checked only for null.
            if (trim == null || !IsFeatureHealthy(model, trim)) return rollback("No se pudo recortar la cabeza original al perfil avellanado.");

            // The offset-plane socket is tried first, and the top-face socket only if that returns
            // null. Both end up as a hex of socketAcrossFlats cut socketDepth down from
            // headHeight.
            Feature socketCut = CreateHexSocketCutOnOffsetTopPlane(model, headHeight, socketAcrossFlats, socketDepth);
            if (socketCut == null) socketCut = CreateHexSocketCutOnTopFace(
                model,
                headHeight,
                headDiameter,
                socketAcrossFlats,
                socketDepth);
            if (socketCut == null || !IsFeatureHealthy(model, socketCut))
            {
                return rollback("No se pudo crear un alojamiento Allen valido en la cara superior plana.");
            }

            // The rebuild comes before the thread inspection and bounding-box checks, so they
            // measure the model with the new features applied.
            model.EditRebuild3();

            var threadAfterTransform = InspectTrackedMetricThreadGeometry(model, thread, state);
            if (!threadAfterTransform.Valid) return rollback("La conversion avellanada altero la rosca; se restauro la cabeza hexagonal anterior.");
            // The envelope check also requires exactly one solid body and the shaft end at
            // lengthUnderHead below y=0. If it fails, the message reports the expected size and
            // the measured size in millimetres.
            if (!HasExpectedScrewEnvelope(model, headDiameter, headHeight, state.LengthUnderHead))
            {
                return rollback("La cabeza avellanada no coincide con la envolvente metrica esperada de " +
                                (headDiameter * 1000.0).ToString("0.###", CultureInfo.InvariantCulture) + " x " +
                                (headHeight * 1000.0).ToString("0.###", CultureInfo.InvariantCulture) +
                                " mm; resultado: " + DescribeHeadEnvelope(model) + ".");
            }

            HideFeatureDimensionsSafe(model, boss);
            HideFeatureDimensionsSafe(model, trim);
            HideFeatureDimensionsSafe(model, socketCut);
            HideSketchSubFeatures(model, boss);
            HideSketchSubFeatures(model, trim);
            HideSketchSubFeatures(model, socketCut);
            model.ClearSelection2(true);
            model.ViewZoomtofit2();
            // SuppressesOriginal is false: the original hex head features stay active and the trim
            // cut reshapes them. FeatureNames and EntityRefs list the three new features in
            // creation order.
            RegisterMetricScrewHeadVariant(state, new MetricScrewHeadVariant
            {
                Style = "flat_socket",
                HeadDiameter = headDiameter,
                HeadHeight = headHeight,
                SocketAcrossFlats = socketAcrossFlats,
                SocketDepth = socketDepth,
                SuppressesOriginal = false,
                FeatureNames = new List<string> { boss.Name, trim.Name, socketCut.Name },
                EntityRefs = TrackFeatures(model, new[] { boss, trim, socketCut })
            });
            // The in-memory last screw and the saved model state are updated only after every
            // check has passed.
            _lastMetricScrew = state;

            SaveMetricScrewState(model, state);

            return Ok(new
            {
                valid = true,
                previous_style = previousStyle,
                current_style = state.HeadStyle,
                feature = boss.Name,
                trim_feature = trim.Name,
                socket_feature = socketCut.Name,
                size = state.Size,
                length_under_head = state.LengthUnderHead,
                pitch = state.Pitch,
                pitch_mm = state.Pitch * 1000.0,
                thread_pitch_mm = threadAfterTransform.Pitch * 1000.0,
                thread_axial_pitch_mm = threadAfterTransform.AxialPitch * 1000.0,
                thread_feature = thread.Name,
                thread_entity = state.ThreadEntityRef == null ? "" : state.ThreadEntityRef.Id,
                thread_profile_matches_pitch = threadAfterTransform.ProfileMatchesPitch,
                thread_source = threadAfterTransform.Source,
                thread_valid = threadAfterTransform.Valid,
                head_mode = "internal_hex",
                head_diameter = headDiameter,
                head_height = headHeight,
                socket_across_flats = socketAcrossFlats,
                socket_depth = socketDepth
            });
        }

        /// <summary>
        /// Cuts an annulus between targetDiameter and a larger outer circle, both on the Top plane,
        /// to turn a head into a cylinder of targetDiameter. Returns null for non-positive sizes, a
        /// missing manager, plane selection failure or an exception.
        /// </summary>
        private Feature TrimHeadToCylinder(ModelDoc2 model, double targetDiameter, double currentOuterDiameter, double headHeight)
        {
            if (model == null || targetDiameter <= 0 || currentOuterDiameter <= 0 || headHeight <= 0) return null;

            var extension = model.Extension;
            var sketchManager = model.SketchManager;
            if (extension == null || sketchManager == null) return null;

            try
            {
                model.ClearSelection2(true);
                if (!extension.SelectByID2(PlaneFeatureName("Top"), "PLANE", 0, 0, 0, false, 0, null, 0)) return null;

                // The outer circle's diameter (squareSide) is the larger of 1.25× the current
                // outer diameter and 1.5× the target. For current 15 mm and target 13 mm that is
                // max(18.75, 19.5) = 19.5 mm.
                var squareSide = Math.Max(currentOuterDiameter * 1.25, targetDiameter * 1.5);
                sketchManager.InsertSketch(true);
                sketchManager.CreateCircle(0, 0, 0, targetDiameter / 2.0, 0, 0);
                sketchManager.CreateCircle(0, 0, 0, squareSide / 2.0, 0, 0);
                sketchManager.InsertSketch(true);
                RememberSketch(model);

                // The cut depth is 5% more than headHeight so the cut is not flush with the head
                // top.
                var feature = CutRememberedSketchBlind(model, headHeight * 1.05, new[] { false, true });
                HideSketchSubFeatures(model, feature);
                HideFeatureDimensionsSafe(model, feature);
                model.ClearSelection2(true);
                return feature;
            }
            catch
            {
                model.ClearSelection2(true);
                return null;
            }
        }

        /// <summary>
        /// Compares the part's bounding box [minX, minY, minZ, maxX, maxY, maxZ] with a round head.
        /// The larger of the X and Z spans must match diameter, and maxY must match height, each
        /// within 1.5% or 0.05 mm, whichever is larger. For a 16 mm head the tolerance is 0.24 mm.
        /// </summary>
        private static bool HasExpectedHeadEnvelope(ModelDoc2 model, double diameter, double height)
        {
            try
            {
                var body = GetPrecisePartBounds(model);
                if (body == null)
                {
                    // When the extreme-point bounds are unavailable, the part box is used. It uses
                    // the same min-then-max order.
                    var componentBox = (model as PartDoc)?.GetPartBox(true) as double[];
                    body = componentBox as double[];
                }
                if (body == null || body.Length < 6) return false;

                var measuredDiameter = Math.Max(Math.Abs(body[3] - body[0]), Math.Abs(body[5] - body[2]));
                var diameterTolerance = Math.Max(0.00005, diameter * 0.015);
                var heightTolerance = Math.Max(0.00005, height * 0.015);
                return Math.Abs(measuredDiameter - diameter) <= diameterTolerance
                       && Math.Abs(body[4] - height) <= heightTolerance;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Like HasExpectedHeadEnvelope, but the part must have exactly one solid body, and the
        /// shaft end (|minY|) must match lengthUnderHead within 1% or 0.05 mm. For a 30 mm screw
        /// that is 0.3 mm. A non-positive lengthUnderHead skips the shaft check.
        /// </summary>
        private static bool HasExpectedScrewEnvelope(ModelDoc2 model, double headDiameter, double headHeight, double lengthUnderHead)
        {
            try
            {
                var part = model as PartDoc;
                var bodies = part?.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[];
                if (bodies == null || bodies.Length != 1) return false;

                // bodies being non-null guarantees part is non-null, so part.GetPartBox can be
                // called without a null check.
                var body = GetPrecisePartBounds(model) ?? part.GetPartBox(true) as double[];
                if (body == null || body.Length < 6) return false;

                var measuredDiameter = Math.Max(Math.Abs(body[3] - body[0]), Math.Abs(body[5] - body[2]));
                var diameterTolerance = Math.Max(0.00005, headDiameter * 0.015);
                var heightTolerance = Math.Max(0.00005, headHeight * 0.015);
                var underHeadTolerance = Math.Max(0.00005, lengthUnderHead * 0.01);
                var headEnvelopeMatches = Math.Abs(measuredDiameter - headDiameter) <= diameterTolerance
                                         && Math.Abs(body[4] - headHeight) <= heightTolerance;
                var underHeadMatches = lengthUnderHead <= 0
                                       || Math.Abs(Math.Abs(body[1]) - lengthUnderHead) <= underHeadTolerance;
                return headEnvelopeMatches && underHeadMatches;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Formats the measured X span, top Y and Z span in millimetres with up to three decimals
        /// in invariant culture, for error messages. Returns a fixed text when no bounds or an
        /// exception occur.
        /// </summary>
        private static string DescribeHeadEnvelope(ModelDoc2 model)
        {
            try
            {
                var body = GetPrecisePartBounds(model) ?? (model as PartDoc)?.GetPartBox(true) as double[];
                if (body == null || body.Length < 6) return "envolvente no disponible";
                return "X=" + (Math.Abs(body[3] - body[0]) * 1000.0).ToString("0.###", CultureInfo.InvariantCulture)
                       + " mm, Ymax=" + (body[4] * 1000.0).ToString("0.###", CultureInfo.InvariantCulture)
                       + " mm, Z=" + (Math.Abs(body[5] - body[2]) * 1000.0).ToString("0.###", CultureInfo.InvariantCulture)
                       + " mm";
            }
            catch
            {
                return "envolvente no disponible";
            }
        }

        /// <summary>
        /// Builds [minX, minY, minZ, maxX, maxY, maxZ] from each solid body's extreme points along
        /// the six axis directions, which can be tighter than the part box. Returns null when no
        /// bodies exist or an exception occurs.
        /// </summary>
        private static double[] GetPrecisePartBounds(ModelDoc2 model)
        {
            try
            {
                var part = model as PartDoc;
                var bodies = part?.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[];
                if (bodies == null || bodies.Length == 0) return null;

                var minX = double.PositiveInfinity;
                var minY = double.PositiveInfinity;
                var minZ = double.PositiveInfinity;
                var maxX = double.NegativeInfinity;
                var maxY = double.NegativeInfinity;
                var maxZ = double.NegativeInfinity;
                var found = false;

                foreach (var raw in bodies)
                {
                    var body = raw as Body2;
                    // Entries that are not Body2 are skipped and add nothing to the bounds.
                    if (body == null) continue;
                    double x, y, z;
                    if (body.GetExtremePoint(1, 0, 0, out x, out y, out z))
                    {
                        maxX = Math.Max(maxX, x);
                        found = true;
                    }
                    if (body.GetExtremePoint(-1, 0, 0, out x, out y, out z)) minX = Math.Min(minX, x);
                    if (body.GetExtremePoint(0, 1, 0, out x, out y, out z)) maxY = Math.Max(maxY, y);
                    if (body.GetExtremePoint(0, -1, 0, out x, out y, out z)) minY = Math.Min(minY, y);
                    if (body.GetExtremePoint(0, 0, 1, out x, out y, out z)) maxZ = Math.Max(maxZ, z);
                    if (body.GetExtremePoint(0, 0, -1, out x, out y, out z)) minZ = Math.Min(minZ, z);
                }

                // found is set only by the +X query. The infinity checks reject the result if any
                // of the six directions gave no point for any body, so a partial box is never
                // returned.
                if (!found || double.IsInfinity(minX) || double.IsInfinity(minY) || double.IsInfinity(minZ)
                    || double.IsInfinity(maxX) || double.IsInfinity(maxY) || double.IsInfinity(maxZ))
                {
                    return null;
                }

                return new[] { minX, minY, minZ, maxX, maxY, maxZ };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Checks a hex head: the smaller of the X and Z spans must equal acrossFlats and the
        /// larger must equal the across-corners width 2·AF/√3, with maxY equal to height. The
        /// tolerance is 2% or 0.08 mm. For AF 13 mm the corners are 15.011 mm and the tolerance
        /// 0.26 mm. This holds only when a hex corner points along X or Z.
        /// </summary>
        private static bool HasExpectedHexHeadEnvelope(ModelDoc2 model, double acrossFlats, double height)
        {
            try
            {
                var body = GetPrecisePartBounds(model);
                if (body == null)
                {
                    var componentBox = (model as PartDoc)?.GetPartBox(true) as double[];
                    body = componentBox as double[];
                }
                if (body == null || body.Length < 6 || acrossFlats <= 0 || height <= 0) return false;

                var xDiameter = Math.Abs(body[3] - body[0]);
                var zDiameter = Math.Abs(body[5] - body[2]);
                var minDiameter = Math.Min(xDiameter, zDiameter);
                var maxDiameter = Math.Max(xDiameter, zDiameter);
                var expectedCircumDiameter = 2.0 * acrossFlats / Math.Sqrt(3.0);
                var planarTolerance = Math.Max(0.00008, acrossFlats * 0.02);
                var heightTolerance = Math.Max(0.00008, height * 0.02);
                return Math.Abs(minDiameter - acrossFlats) <= planarTolerance
                       && Math.Abs(maxDiameter - expectedCircumDiameter) <= planarTolerance
                       && Math.Abs(body[4] - height) <= heightTolerance;
            }
            catch
            {
                return false;
            }
        }

        private Feature CreateOffsetTopPlane(ModelDoc2 model, double distance)
        {
            return CreateSignedOffsetTopPlane(model, distance);
        }

        /// <summary>
        /// Inserts a reference plane parallel to Top at |signedDistance|. A negative value adds the
        /// flip flag to place it on the other side. Distances of 1e-9 or less return null because a
        /// zero offset would coincide with Top.
        /// </summary>
        private Feature CreateSignedOffsetTopPlane(ModelDoc2 model, double signedDistance)
        {
            if (model == null || Math.Abs(signedDistance) <= 0.000000001) return null;

            var extension = model.Extension;
            var featureManager = model.FeatureManager;
            if (extension == null || featureManager == null) return null;

            try
            {
                model.ClearSelection2(true);
                if (!extension.SelectByID2(PlaneFeatureName("Top"), "PLANE", 0, 0, 0, false, 0, null, 0)) return null;

                var direction = (int)swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_Distance;
                if (signedDistance < 0) direction |= (int)swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_OptionFlip;
                var plane = featureManager.InsertRefPlane(direction, Math.Abs(signedDistance), 0, 0, 0, 0) as Feature;
                model.ClearSelection2(true);
                return plane;
            }
            catch
            {
                model.ClearSelection2(true);
                return null;
            }
        }

        /// <summary>
        /// Selects a plane feature directly. If that fails, it selects it again by name as a PLANE,
        /// and returns false when the name is blank or both attempts fail.
        /// </summary>
        private bool SelectFeatureAsPlane(ModelDoc2 model, Feature plane)
        {
            if (model == null || plane == null) return false;
            try
            {
                model.ClearSelection2(true);
                if (plane.Select2(false, 0)) return true;
                var extension = model.Extension;
                return extension != null
                       && !string.IsNullOrWhiteSpace(plane.Name)
                       && extension.SelectByID2(plane.Name, "PLANE", 0, 0, 0, false, 0, null, 0);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Cuts a hex socket symmetrically about a new plane parallel to Top. The plane is placed
        /// so the cut ends exactly at headTopY, which avoids picking a face of the head.
        /// </summary>
        private Feature CreateHexSocketCutOnOffsetTopPlane(ModelDoc2 model, double headTopY, double acrossFlats, double depth)
        {
            if (model == null || headTopY <= 0 || acrossFlats <= 0 || depth <= 0) return null;

            var sketchManager = model.SketchManager;
            if (sketchManager == null) return null;

            Feature plane = null;
            try
            {
                // The depth is capped at 95% of headTopY (at least 0.05 mm). The plane goes half
                // that depth below the top, so the mid-plane cut spans the depth downward from
                // headTopY. Example: top 5 mm, depth 3 mm, plane at 3.5 mm, cut from 2 mm to 5 mm.
                var readableDepth = Math.Min(depth, Math.Max(0.00005, headTopY * 0.95));
                var planeOffset = Math.Max(0.00002, headTopY - readableDepth / 2.0);
                plane = CreateOffsetTopPlane(model, planeOffset);
                if (plane == null || !SelectFeatureAsPlane(model, plane)) return null;

                sketchManager.InsertSketch(true);
                // Passing the vertex point at AF/√3 with the last argument true gives a hex whose
                // flats are AF apart, since 2·(AF/√3)·cos 30° = AF. For AF 6 mm the vertex radius
                // is 3.464 mm.
                var circumscribedRadius = acrossFlats / Math.Sqrt(3.0);
                sketchManager.CreatePolygon(0, 0, 0, circumscribedRadius, 0, 0, 6, true);
                sketchManager.InsertSketch(true);
                RememberSketch(model);

                var cut = CutRememberedSketchMidPlane(model, readableDepth);
                // Both the helper plane and the cut have their geometry hidden, so the extra plane
                // does not show in the graphics area.
                HideFeatureGeometrySafe(model, plane);
                HideFeatureGeometrySafe(model, cut);
                HideSketchSubFeatures(model, cut);
                model.ClearSelection2(true);
                return cut;
            }
            catch
            {
                model.ClearSelection2(true);
                return null;
            }
        }

        /// <summary>
        /// Fallback socket cut sketched directly on the head's top face. It first looks for a
        /// planar face near headTopY, with a tolerance of 35% of depth or 0.25 mm, whichever is
        /// larger, then casts a ray using headDiameter. The hex from that sketch is cut blind to
        /// depth.
        /// </summary>
        private Feature CreateHexSocketCutOnTopFace(ModelDoc2 model, double headTopY, double headDiameter, double acrossFlats, double depth)
        {
            if (model == null || headTopY <= 0 || acrossFlats <= 0 || depth <= 0) return null;

            var sketchManager = model.SketchManager;
            if (sketchManager == null) return null;

            try
            {
                model.ClearSelection2(true);
                var selected = SelectPlanarFaceAtY(model, headTopY, Math.Max(0.00025, depth * 0.35))
                               || SelectTopFaceByRay(model, headTopY, headDiameter);
                if (!selected) return null;

                sketchManager.InsertSketch(true);
                var circumscribedRadius = acrossFlats / Math.Sqrt(3.0);
                sketchManager.CreatePolygon(0, 0, 0, circumscribedRadius, 0, 0, 6, true);
                sketchManager.InsertSketch(true);
                RememberSketch(model);

                // Hiding dimensions, geometry and sketch happens only when the cut was created. A
                // null result is returned to the caller unchanged.
                var feature = CutRememberedSketchBlind(model, depth, new[] { false, true });
                if (feature != null)
                {
                    HideFeatureDimensionsSafe(model, feature);
                    HideFeatureGeometrySafe(model, feature);
                    HideSketchSubFeatures(model, feature);
                }
                model.ClearSelection2(true);
                return feature;
            }
            catch
            {
                model.ClearSelection2(true);
                return null;
            }
        }
    }
}
