/*
 * Builds thread geometry in a SolidWorks part: a hollow or revolved host solid, then a helical
 * swept cut with a per-family profile sketch, optionally patterned for multiple starts.
 * ApplyGenericThreadGeometry drives the work by calling the helix, profile, sweep, axis and
 * pattern helpers. It tries up to eight combinations of start angle, profile plane and sweep ramp.
 * After each attempt it rolls back every feature created since its snapshot and accepts the first
 * result whose AuditGenericThreadGeometry check passes. Every helper works through the document's
 * shared selection state, so each one clears the selection before it selects and again before it
 * returns. The small descriptor classes at the end are plain data holders with no behaviour.
 */
using System;
using System.Management;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Cryptography;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Newtonsoft.Json;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    internal sealed partial class SolidWorksAgentToolset
    {
        /// <summary>
        /// Extrudes a ring-shaped solid of the given length from two concentric circles on the Top
        /// plane. It returns null on invalid sizes, missing managers, a failed plane selection or
        /// any exception. The outer diameter must be strictly larger than the inner one, and both
        /// must be positive, so the sketch always encloses a non-empty annulus.
        /// </summary>
        private SolidWorks.Interop.sldworks.Feature CreateAnnularThreadHost(
            SolidWorks.Interop.sldworks.ModelDoc2 model,
            double outerDiameter,
            double innerDiameter,
            double length)
        {
            if (model == null || outerDiameter <= innerDiameter ||
                innerDiameter <= 0.0 || length <= 0.0)
            {
                return null;
            }

            var extension = model.Extension;
            var sketchManager = model.SketchManager;
            var featureManager = model.FeatureManager;
            if (extension == null || sketchManager == null || featureManager == null)
            {
                return null;
            }

            try
            {
                // Stale selections would otherwise be combined with the plane selection and change
                // what the sketch is placed on.
                model.ClearSelection2(true);
                if (!extension.SelectByID2(PlaneFeatureName("Top"), "PLANE",
                        0, 0, 0, false, 0, null, 0))
                {
                    return null;
                }

                // The first InsertSketch opens a sketch on the selected plane, and the second call
                // after the circles closes it again.
                sketchManager.InsertSketch(true);
                sketchManager.CreateCircle(0, 0, 0, outerDiameter / 2.0, 0, 0);
                sketchManager.CreateCircle(0, 0, 0, innerDiameter / 2.0, 0, 0);
                sketchManager.InsertSketch(true);

                // The closed sketch is recorded and then reselected, because FeatureExtrusion3
                // extrudes whatever is currently selected.
                RememberSketch(model);
                if (!SelectLastSketch(model))
                {
                    return null;
                }

                // The extrusion depth is the length argument, and the direction and end-condition
                // flags stay fixed. The returned feature may itself be null if SolidWorks rejects
                // the extrusion.
                var feature = featureManager.FeatureExtrusion3(
                    true, false, true, 0, 0, length, 0.0,
                    false, false, false, false, 0.0, 0.0,
                    false, false, false, false, true, true, true,
                    0, 0.0, false);
                model.ClearSelection2(true);
                return feature;
            }
            catch
            {
                // The selection is cleared on failure as well, so a half-built state does not leak
                // selected entities into the caller's next selection.
                model.ClearSelection2(true);
                return null;
            }
        }

        /// <summary>
        /// Revolves a closed profile drawn on the Front plane through a full turn to make a
        /// cylindrical or conical host. With solidToAxis the region reaches the axis and the result
        /// is a solid. Otherwise the region is a ring between the inner and outer radii, and each
        /// inner diameter must be positive and smaller than the outer diameter at the same end.
        /// </summary>
        private SolidWorks.Interop.sldworks.Feature CreateRevolvedThreadHost(
            SolidWorks.Interop.sldworks.ModelDoc2 model,
            double length,
            double startOuterDiameter,
            double endOuterDiameter,
            double startInnerDiameter,
            double endInnerDiameter,
            bool solidToAxis)
        {
            if (model == null || length <= 0.0 || startOuterDiameter <= 0.0 ||
                endOuterDiameter <= 0.0 ||
                (!solidToAxis && (startInnerDiameter <= 0.0 ||
                    endInnerDiameter <= 0.0 ||
                    startInnerDiameter >= startOuterDiameter ||
                    endInnerDiameter >= endOuterDiameter)))
            {
                return null;
            }

            var extension = model.Extension;
            var sketchManager = model.SketchManager;
            var featureManager = model.FeatureManager;
            if (extension == null || sketchManager == null || featureManager == null)
            {
                return null;
            }

            try
            {
                model.ClearSelection2(true);
                if (!extension.SelectByID2(PlaneFeatureName("Front"), "PLANE",
                        0, 0, 0, false, 0, null, 0))
                {
                    return null;
                }

                sketchManager.InsertSketch(true);
                // AddToDB and DisplayWhenAdded are saved here and restored in the finally block,
                // so the caller's sketch settings survive even if a line creation throws.
                var previousAddToDb = sketchManager.AddToDB;
                var previousDisplay = sketchManager.DisplayWhenAdded;
                SolidWorks.Interop.sldworks.Feature feature;
                try
                {
                    // A neutral axis line is required by FeatureRevolve2. It is not an axial cut.
                    sketchManager.AddToDB = true;
                    sketchManager.DisplayWhenAdded = false;
                    // The centreline lies on x = 0 between 0.1·length and 0.3·length. It only has
                    // to be collinear with the revolve axis, so its span does not limit the
                    // revolved length.
                    sketchManager.CreateCenterLine(
                        0, length * 0.10, 0,
                        0, length * 0.30, 0);

                    var outerRadius = startOuterDiameter / 2.0;
                    var endOuterRadius = endOuterDiameter / 2.0;
                    // The profile runs from y = 0 down to y = -length. The radius at y = 0 is the
                    // start diameter and the radius at y = -length is the end diameter, so unequal
                    // values give a taper. For example, start 20 and end 18 shrink the radius from
                    // 10 to 9.
                    if (solidToAxis)
                    {
                        // The four lines close the region along the axis, giving a solid body of
                        // revolution with no bore.
                        sketchManager.CreateLine(
                            0, 0, 0, outerRadius, 0, 0);
                        sketchManager.CreateLine(
                            outerRadius, 0, 0,
                            endOuterRadius, -length, 0);
                        sketchManager.CreateLine(
                            endOuterRadius, -length, 0, 0, -length, 0);
                        sketchManager.CreateLine(
                            0, -length, 0, 0, 0, 0);
                    }
                    else
                    {
                        var innerRadius = startInnerDiameter / 2.0;
                        var endInnerRadius = endInnerDiameter / 2.0;
                        // Four lines trace outer flank, bottom edge, inner flank and top edge,
                        // which leaves a closed quadrilateral between the inner and outer radii.
                        sketchManager.CreateLine(
                            outerRadius, 0, 0,
                            endOuterRadius, -length, 0);
                        sketchManager.CreateLine(
                            endOuterRadius, -length, 0,
                            endInnerRadius, -length, 0);
                        sketchManager.CreateLine(
                            endInnerRadius, -length, 0,
                            innerRadius, 0, 0);
                        sketchManager.CreateLine(
                            innerRadius, 0, 0, outerRadius, 0, 0);
                    }
                }
                finally
                {
                    sketchManager.DisplayWhenAdded = previousDisplay;
                    sketchManager.AddToDB = previousAddToDb;
                }
                sketchManager.InsertSketch(true);

                RememberSketch(model);
                if (!SelectLastSketch(model))
                {
                    return null;
                }

                // The revolve angle is 2π, so the profile sweeps one full turn about the selected
                // centreline.
                feature = featureManager.FeatureRevolve2(
                    true, true, false, false, false, false,
                    0, 0, 2.0 * Math.PI, 0,
                    false, false, 0, 0, 0,
                    0, 0, true, true, true);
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
        /// Cuts the thread into the host and returns the features made together with the audit. It
        /// returns null when the inputs are invalid, the derived helix height or deep-end diameter
        /// is not positive, no combination passes the audit, or an exception occurs. Failed
        /// attempts are rolled back to the snapshot taken before the loops, so the model is left as
        /// it was on entry.
        /// </summary>
        private GenericThreadBuildResult ApplyGenericThreadGeometry(
            SolidWorks.Interop.sldworks.ModelDoc2 model,
            SolidWorks.Interop.sldworks.Feature host,
            ThreadSpecification specification,
            double requestedStartOffset,
            double requestedThreadLength)
        {
            if (model == null || host == null || specification == null ||
                specification.Geometry == null)
            {
                return null;
            }
            var extension = model.Extension;
            var featureManager = model.FeatureManager;
            if (extension == null || featureManager == null)
            {
                return null;
            }
            var geometry = specification.Geometry;
            // The profile extends axialHalfExtent on each side of its centre. The helix is
            // therefore shortened by that amount at both ends, so that the swept profile stays
            // inside the requested zone.
            var axialHalfExtent = ThreadProfileAxialHalfExtent(
                geometry, specification.Pitch);
            // For example, requested start 2, length 10 and half extent 0.6 give a helix start of
            // 2.6, a height of 8.8 and a thread end offset of 11.4.
            var helixStartOffset = requestedStartOffset + axialHalfExtent;
            // The helix is generated from its final axial extent (Height), so it must
            // terminate with one full local profile inside the requested zone.
            var helixHeight = requestedThreadLength - 2.0 * axialHalfExtent;
            var threadEndOffset = helixStartOffset + helixHeight;
            var external = specification.Gender == ThreadGender.External;
            var rightHanded = specification.Hand == ThreadHand.Right;
            // The pattern reference surface is the nominal diameter for external threads. Internal
            // threads use the minor bore, which is the nominal diameter less twice the radial
            // depth, because their cut grows outward.
            var surfaceDiameterAtPatternReference = external
                ? specification.NominalDiameter
                : specification.NominalDiameter - 2.0 * geometry.RadialDepth;
            // On a tapered thread the path diameter shrinks linearly with depth and is taken at
            // the deep end. For example, nominal 20 with taper 0.0625 on diameter at offset 11.4
            // gives 20 − 0.7125 = 19.2875.
            var pathDiameterAtDeepEnd = surfaceDiameterAtPatternReference -
                (specification.IsTapered ? specification.TaperOnDiameter * threadEndOffset : 0.0);
            // TaperOnDiameter is a change in diameter per unit length, so the half-angle against
            // the axis is atan(taper/2). For example, 0.0625 gives about 0.03124 rad.
            var taperAngle = specification.IsTapered
                ? Math.Atan(specification.TaperOnDiameter / 2.0)
                : 0.0;
            if (pathDiameterAtDeepEnd <= 0.0 || helixHeight <= 0.0)
            {
                return null;
            }

            // The feature names, solid metrics and body count are captured before any attempt.
            // Rollback uses the names, and the audit uses the metrics and body count to measure
            // what the cut removed.
            var beforeNames = CaptureFeatureNames(model);
            var beforeGeometry = CaptureSolidGeometryMetrics(model);
            var bodyCountBefore = CountSolidBodies(model);
            // The loops nest start angle outermost, then profile plane, then ramp, giving eight
            // attempts in that fixed order. An exception thrown during any attempt goes straight
            // to the catch block and ends all remaining attempts.
            var profilePlanes = new[] { "Front", "Right" };
            var startingAngles = new[] { Math.PI / 2.0, 0.0 };
            var upwardRampValues = new[] { true, false };
            try
            {
                foreach (var startAngle in startingAngles)
                {
                    foreach (var profilePlane in profilePlanes)
                    {
                        foreach (var upwardRamp in upwardRampValues)
                        {
                            // Each attempt begins by removing every feature created after the
                            // snapshot, including leftovers from a rejected earlier attempt, so
                            // attempts never stack on each other.
                            RollbackFeaturesCreatedAfter(model, beforeNames);
                            var helix = CreateHelixOnTopPlane(
                                model,
                                pathDiameterAtDeepEnd,
                                helixHeight,
                                specification.Lead,
                                rightHanded,
                                startAngle,
                                helixStartOffset,
                                true,
                                specification.IsTapered,
                                specification.IsTapered,
                                taperAngle);
                            if (helix == null) continue;

                            SolidWorks.Interop.sldworks.Feature profile;
                            double profileArea;
                            int profileSegmentCount;
                            // The profile is centred at the path radius and at y =
                            // -threadEndOffset, which is the deep end of the helix where the sweep
                            // starts.
                            if (!TryCreateGenericThreadProfile(
                                    model,
                                    profilePlane,
                                    specification,
                                    pathDiameterAtDeepEnd / 2.0,
                                    -threadEndOffset,
                                    out profile,
                                    out profileArea,
                                    out profileSegmentCount))
                            {
                                continue;
                            }

                            model.ClearSelection2(true);
                            // Mark 1 tags the profile and mark 4 tags the helix as the sweep path.
                            // The second select appends, so both stay selected for
                            // InsertCutSwept5.
                            if (!((IFeature)profile).Select2(false, 1) ||
                                !((IFeature)helix).Select2(true, 4))
                            {
                                continue;
                            }

                            // upwardRamp is the second argument. It is the only sweep option that
                            // varies between attempts, and every other flag is fixed.
                            var sweep = featureManager.InsertCutSwept5(
                                false,
                                upwardRamp,
                                (int)swTangencyType_e.swTangencyNone,
                                false,
                                false,
                                (int)swThinWallType_e.swThinWallOneDirection,
                                (int)swThinWallType_e.swThinWallOneDirection,
                                false,
                                0,
                                0,
                                (int)swEndConditions_e.swEndCondBlind,
                                (int)swEndConditions_e.swEndCondBlind,
                                true,
                                true,
                                0,
                                true,
                                false,
                                true,
                                false,
                                false,
                                0.0,
                                (int)swThinWallType_e.swThinWallOneDirection);
                            if (!IsFeatureHealthy(model, sweep)) continue;

                            SolidWorks.Interop.sldworks.Feature axis = null;
                            SolidWorks.Interop.sldworks.Feature pattern = null;
                            // Multi-start threads pattern the single sweep about an axis created
                            // from the Front and Right planes. The sweep is reselected because
                            // creating the axis clears the selection.
                            if (specification.Starts > 1)
                            {
                                axis = CreateGlobalYReferenceAxis(model);
                                if (axis == null) continue;
                                model.ClearSelection2(true);
                                if (!((IFeature)sweep).Select2(false, 4))
                                {
                                    continue;
                                }
                                // The pattern has Starts instances over a full 2π with equal
                                // spacing, so a two-start thread gets a second cut rotated by π.
                                pattern = featureManager.FeatureCircularPattern5(
                                    specification.Starts,
                                    2.0 * Math.PI,
                                    false,
                                    ((IFeature)axis).Name,
                                    true,
                                    true,
                                    false,
                                    false,
                                    false,
                                    false,
                                    1,
                                    0,
                                    "",
                                    true);
                                if (!IsFeatureHealthy(model, pattern)) continue;
                            }

                            // Every attempt is audited and logged, including those that fail. The
                            // diagnostic trail therefore shows why each plane, angle or ramp
                            // combination was rejected.
                            var audit = AuditGenericThreadGeometry(
                                model,
                                specification,
                                helix,
                                profile,
                                sweep,
                                pattern,
                                beforeGeometry,
                                bodyCountBefore,
                                profileArea,
                                profileSegmentCount,
                                pathDiameterAtDeepEnd,
                                helixHeight,
                                helixStartOffset,
                                requestedStartOffset,
                                requestedStartOffset + requestedThreadLength,
                                profilePlane,
                                startAngle,
                                taperAngle);
                            CadAgentDiagnostics.Write(
                                "thread.generic_geometry_audit", audit);
                            if (!audit.Valid) continue;

                            // Features are renamed only after the audit passes, and a rename
                            // failure is ignored by TryNameFeature.
                            TryNameFeature(helix, "AlredexThreadHelix");
                            TryNameFeature(profile, "AlredexThreadProfile");
                            TryNameFeature(sweep, "AlredexThreadCut");
                            if (axis != null) TryNameFeature(axis, "AlredexThreadAxis");
                            if (pattern != null) TryNameFeature(pattern, "AlredexThreadMultiStart");
                            model.ClearSelection2(true);
                            return new GenericThreadBuildResult
                            {
                                Host = host,
                                Helix = helix,
                                Profile = profile,
                                Sweep = sweep,
                                Axis = axis,
                                Pattern = pattern,
                                Audit = audit
                            };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged by type and message, and control falls through to the
                // rollback below.
                CadAgentDiagnostics.Write("thread.generic_geometry_exception", new
                {
                    Type = ex.GetType().FullName,
                    Message = ex.Message
                });
            }

            // This point is reached when every combination failed or an exception occurred, and
            // the rollback restores the pre-thread feature list.
            RollbackFeaturesCreatedAfter(model, beforeNames);
            model.ClearSelection2(true);
            return null;
        }

        /// <summary>
        /// Draws one thread profile sketch on the named plane and returns it as a feature. It also
        /// returns the profile's area and its real segment count. It succeeds only when the sketch
        /// exists, has at least the expected number of segments and has a positive area.
        /// </summary>
        private bool TryCreateGenericThreadProfile(
            SolidWorks.Interop.sldworks.ModelDoc2 model,
            string profilePlane,
            ThreadSpecification specification,
            double surfaceRadius,
            double centerY,
            out SolidWorks.Interop.sldworks.Feature profile,
            out double profileArea,
            out int profileSegmentCount)
        {
            profile = null;
            profileArea = 0.0;
            profileSegmentCount = 0;
            if (model == null || specification == null || specification.Geometry == null ||
                surfaceRadius <= 0.0)
            {
                return false;
            }
            var extension = model.Extension;
            var sketchManager = model.SketchManager;
            if (extension == null || sketchManager == null) return false;

            try
            {
                model.ClearSelection2(true);
                if (!extension.SelectByID2(PlaneFeatureName(profilePlane), "PLANE",
                        0, 0, 0, false, 0, null, 0))
                {
                    return false;
                }

                // The sketch settings are saved before drawing and restored in the finally block,
                // so they are put back even if segment creation throws.
                sketchManager.InsertSketch(true);
                var previousAddToDb = sketchManager.AddToDB;
                var previousDisplay = sketchManager.DisplayWhenAdded;
                bool profileCreated;
                try
                {
                    sketchManager.AddToDB = true;
                    sketchManager.DisplayWhenAdded = false;
                    profileCreated = CreateGenericThreadProfileSegments(
                        sketchManager,
                        specification,
                        surfaceRadius,
                        centerY,
                        out profileArea,
                        out profileSegmentCount);
                }
                finally
                {
                    sketchManager.DisplayWhenAdded = previousDisplay;
                    sketchManager.AddToDB = previousAddToDb;
                }
                // The sketch is closed before any result is checked, so a failed profile never
                // leaves an open sketch behind.
                sketchManager.InsertSketch(true);
                if (!profileCreated) return false;
                RememberSketch(model);
                profile = LastSketchFeature(model);
                if (profile == null) return false;

                var sketch = profile.GetSpecificFeature2() as SolidWorks.Interop.sldworks.Sketch;
                var segments = sketch == null
                    ? null
                    : sketch.GetSketchSegments() as object[];
                // SolidWorks may split or add segments, so the check only requires at least the
                // expected count. The actual count then replaces it and is passed to the audit.
                if (segments == null || segments.Length < profileSegmentCount)
                {
                    return false;
                }
                profileSegmentCount = segments.Length;

                return profileArea > 0.0;
            }
            catch
            {
                // Exits a sketch left open by an exception. Any failure during this cleanup is
                // ignored, and false is still returned.
                try
                {
                    if (model.GetActiveSketch2() != null)
                    {
                        model.SketchManager.InsertSketch(true);
                    }
                }
                catch
                {
                }
                return false;
            }
        }

        /// <summary>
        /// Draws the profile as sketch geometry centred at (surfaceRadius, centerY) and returns its
        /// area and expected segment count. It has three branches: a circle for Round, six arcs and
        /// lines for Whitworth55Rounded, and a four-line trapezoid for every other family,
        /// including Buttress.
        /// </summary>
        private static bool CreateGenericThreadProfileSegments(
            SolidWorks.Interop.sldworks.SketchManager sketchManager,
            ThreadSpecification specification,
            double surfaceRadius,
            double centerY,
            out double profileArea,
            out int expectedSegmentCount)
        {
            profileArea = 0.0;
            expectedSegmentCount = 0;
            var geometry = specification.Geometry;
            var pitch = specification.Pitch;
            var radialDepth = geometry.RadialDepth;
            var external = specification.Gender == ThreadGender.External;
            // External threads cut inward, so radiusAt subtracts depth from the surface radius,
            // while internal threads add it. The check that follows rejects a depth that would
            // reach or pass the axis.
            var direction = external ? -1.0 : 1.0;
            Func<double, double> radiusAt = value => surfaceRadius + direction * value;
            if (radialDepth <= 0.0 || pitch <= 0.0 || radiusAt(radialDepth) <= 0.0) return false;

            if (specification.Profile == ThreadProfileFamily.Round)
            {
                // The round profile is a circle of radius r = min(depth/2, pitch/4) whose centre
                // sits r deep, so it runs from the surface to a depth of 2r. For example, depth 1
                // and pitch 1.5 give r = 0.375 and an area of about 0.442.
                var r = Math.Min(radialDepth / 2.0, pitch / 4.0);
                var rc = radiusAt(r);
                var circle = sketchManager.CreateCircle(
                    rc, centerY, 0,
                    rc + r, centerY, 0);
                profileArea = Math.PI * r * r;
                expectedSegmentCount = 1;
                return circle != null;
            }

            if (specification.Profile == ThreadProfileFamily.Whitworth55Rounded)
            {
                // The angle 27.5° is half of the 55° flank angle. Both the root radius and the
                // radial depth come from the geometry, and the depth must be larger than the root
                // radius.
                var alpha = 27.5 * Math.PI / 180.0;
                var roundedRootR = geometry.RootRadius;
                var roundedDepth = geometry.RadialDepth;
                if (roundedRootR <= 0.0 || roundedDepth <= roundedRootR) return false;
                // roundRadial is the radial depth taken up by each rounded end, and halfFlat is
                // half the axial chord of the root rounding. Both are derived from the root radius
                // at 27.5°.
                var roundRadial = roundedRootR * (1.0 - Math.Sin(alpha));
                var flatRadial = roundedDepth - roundRadial;
                var halfFlat = roundedRootR * Math.Cos(alpha);
                // This profile spans a full pitch axially, from centerY − pitch/2 to centerY +
                // pitch/2, which is why ThreadProfileAxialHalfExtent returns pitch/2 for the
                // matching geometry name.
                var outerTop = centerY - pitch / 2.0;
                var outerBottom = centerY + pitch / 2.0;
                var rootTop = centerY - (pitch / 2.0 - halfFlat);
                var rootBottom = centerY + (pitch / 2.0 - halfFlat);
                var rootFlatTop = centerY - halfFlat;
                var rootFlatBottom = centerY + halfFlat;
                // The arc direction flag is flipped between external and internal threads because
                // radiusAt mirrors the profile radially, and each arc must keep its bulge on the
                // correct side.
                var arc1 = sketchManager.CreateArc(
                    radiusAt(roundedRootR), outerTop, 0,
                    radiusAt(0.0), outerTop, 0,
                    radiusAt(roundRadial), rootTop, 0,
                    (short)(external ? 1 : -1));
                var topRootLine = sketchManager.CreateLine(
                    radiusAt(roundRadial), rootTop, 0,
                    radiusAt(flatRadial), rootFlatTop, 0);
                var rootFlat = sketchManager.CreateArc(
                    radiusAt(roundedDepth - roundedRootR), centerY, 0,
                    radiusAt(flatRadial), rootFlatTop, 0,
                    radiusAt(flatRadial), rootFlatBottom, 0,
                    (short)(external ? -1 : 1));
                var bottomRootLine = sketchManager.CreateLine(
                    radiusAt(flatRadial), rootFlatBottom, 0,
                    radiusAt(roundRadial), rootBottom, 0);
                var arc2 = sketchManager.CreateArc(
                    radiusAt(roundedRootR), outerBottom, 0,
                    radiusAt(roundRadial), rootBottom, 0,
                    radiusAt(0.0), outerBottom, 0,
                    (short)(external ? 1 : -1));
                var radialReturn = sketchManager.CreateLine(
                    radiusAt(0.0), outerBottom, 0,
                    radiusAt(0.0), outerTop, 0);
                // The recorded area is the triangle depth·pitch/2 and does not subtract the
                // rounded corners. The audit tolerates this through its broad removal-ratio band.
                profileArea = roundedDepth * pitch / 2.0;
                expectedSegmentCount = 6;
                return arc1 != null && topRootLine != null && rootFlat != null &&
                    bottomRootLine != null && arc2 != null && radialReturn != null;
            }

            var outerWidth = geometry.CutOuterAxialWidth;
            var rootWidth = geometry.CutRootAxialWidth;
            // The outer width may exceed the pitch only by 1e-8. The root width may not exceed the
            // outer width, so the trapezoid narrows toward the root or stays a rectangle.
            if (outerWidth <= 0.0 || rootWidth <= 0.0 ||
                outerWidth > pitch + 1.0e-8 || rootWidth > outerWidth)
            {
                return false;
            }

            var outerTop2 = centerY + outerWidth / 2.0;
            var outerBottom2 = centerY - outerWidth / 2.0;
            double rootTop2;
            double rootBottom2;

            if (specification.Profile == ThreadProfileFamily.Buttress)
            {
                // For buttress profiles the root is placed from the load flank angle, and the
                // clearance flank is derived from it. The projected clearance flank must land back
                // on the outer bottom within max(1e-7, pitch·0.001), otherwise the widths and
                // angles disagree and the profile is refused.
                rootTop2 = outerTop2 - radialDepth * Math.Tan(
                    geometry.LoadFlankAngleDegrees * Math.PI / 180.0);
                rootBottom2 = rootTop2 - rootWidth;
                var projectedClearanceFlank = rootBottom2 - radialDepth * Math.Tan(
                    geometry.ClearanceFlankAngleDegrees * Math.PI / 180.0);
                if (Math.Abs(projectedClearanceFlank - outerBottom2) >
                    Math.Max(1.0e-7, pitch * 0.001))
                {
                    return false;
                }
            }
            else
            {
                // All other families centre both widths on centerY, which gives a symmetric
                // trapezoid.
                rootTop2 = centerY + rootWidth / 2.0;
                rootBottom2 = centerY - rootWidth / 2.0;
            }

            var line1 = sketchManager.CreateLine(
                radiusAt(0.0), outerTop2, 0, radiusAt(radialDepth), rootTop2, 0);
            var line2 = sketchManager.CreateLine(
                radiusAt(radialDepth), rootTop2, 0,
                radiusAt(radialDepth), rootBottom2, 0);
            var line3 = sketchManager.CreateLine(
                radiusAt(radialDepth), rootBottom2, 0,
                radiusAt(0.0), outerBottom2, 0);
            var line4 = sketchManager.CreateLine(
                radiusAt(0.0), outerBottom2, 0, radiusAt(0.0), outerTop2, 0);
            // The area is a trapezoid. For example, depth 0.6, outer width 1.2 and root width 0.2
            // give 0.6·1.4/2 = 0.42.
            profileArea = radialDepth * (outerWidth + rootWidth) / 2.0;
            expectedSegmentCount = 4;
            if (line1 == null || line2 == null || line3 == null || line4 == null) return false;
            return true;
        }

        /// <summary>
        /// Checks a finished cut against what was requested and fills the audit record; Valid is
        /// true only if every check passes. The requested values are filled in first, so even an
        /// early return leaves a record that explains the rejection in the diagnostics.
        /// </summary>
        private GenericThreadGeometryAudit AuditGenericThreadGeometry(
            SolidWorks.Interop.sldworks.ModelDoc2 model,
            ThreadSpecification specification,
            SolidWorks.Interop.sldworks.Feature helix,
            SolidWorks.Interop.sldworks.Feature profile,
            SolidWorks.Interop.sldworks.Feature sweep,
            SolidWorks.Interop.sldworks.Feature pattern,
            SolidWorksAgentToolset.SolidGeometryMetrics before,
            int bodyCountBefore,
            double profileArea,
            int profileSegmentCount,
            double pathDiameterAtDeepEnd,
            double helixHeight,
            double helixStartOffset,
            double requestedThreadStart,
            double requestedThreadEnd,
            string profilePlane,
            double startingAngle,
            double requestedTaperAngle)
        {
            var audit = new GenericThreadGeometryAudit
            {
                ProfilePlane = profilePlane,
                StartingAngle = startingAngle,
                RequestedPitch = specification.Pitch,
                RequestedLead = specification.Lead,
                RequestedHelixHeight = helixHeight,
                RequestedThreadStartOffset = requestedThreadStart,
                RequestedThreadEndOffset = requestedThreadEnd,
                RightHanded = specification.Hand == ThreadHand.Right,
                Tapered = specification.IsTapered,
                RequestedTaperAngle = requestedTaperAngle,
                Starts = specification.Starts,
                ProfileSegmentCount = profileSegmentCount,
                ProfileArea = profileArea,
                BodyCountBefore = bodyCountBefore
            };
            if (!IsFeatureHealthy(model, helix) || !IsFeatureHealthy(model, profile) ||
                !IsFeatureHealthy(model, sweep) || (pattern != null && !IsFeatureHealthy(model, pattern)) ||
                before == null || profileArea <= 0.0)
            {
                return audit;
            }
            try
            {
                // Lead, height, direction and taper are read from the helix feature's definition,
                // not from the requested values. A definition that cannot be read leaves the audit
                // invalid.
                var helixDefinition = helix.GetDefinition() as SolidWorks.Interop.sldworks.HelixFeatureData;
                if (helixDefinition == null) return audit;
                var after = CaptureSolidGeometryMetrics(model);
                audit.BodyCountAfter = CountSolidBodies(model);
                audit.ActualLead = helixDefinition.Pitch;
                audit.ActualHelixHeight = helixDefinition.Height;
                audit.Clockwise = helixDefinition.Clockwise;
                audit.ReverseDirection = helixDefinition.ReverseDirection;
                audit.Tapered = helixDefinition.Taper;
                audit.TaperOutward = helixDefinition.TaperOutward;
                audit.ActualTaperAngle = helixDefinition.TaperAngle;
                double helixFeatureStart;
                double helixFeatureEnd;
                // The helix bounds are measured on axis index 1. Its feature lies at negative
                // coordinates, so both ends are negated and clamped at zero to become positive
                // offsets: the far bound gives the start and the near bound gives the end.
                bool helixBoundsKnown = TryGetFeatureAxisBounds(
                    helix, 1,
                    out helixFeatureStart, out helixFeatureEnd);
                if (helixBoundsKnown)
                {
                    audit.ActualHelixStartOffset = Math.Max(0.0, -helixFeatureEnd);
                    audit.ActualHelixEndOffset = Math.Max(0.0, -helixFeatureStart);
                }
                // For a tapered thread, endPathDiameter moves back up by half the height's taper
                // change, which approximates the diameter at mid-height.
                var endPathDiameter = pathDiameterAtDeepEnd +
                    (specification.IsTapered ? specification.TaperOnDiameter * helixHeight / 2.0 : 0.0);
                var turns = helixHeight / specification.Lead;
                // The value is π·D, the circumference of one turn. Each turn's path length is then
                // √(circumference² + lead²). For example, D = 10, lead 1.5 and height 8.8 give
                // about 5.87 turns of 31.45 each, or about 184.5 in total.
                var meanPathRadius = Math.PI * endPathDiameter;
                var helixPathLength = turns * Math.Sqrt(
                    meanPathRadius * meanPathRadius + specification.Lead * specification.Lead);
                // The expected removal is profile area × path length × starts. The ratio compares
                // it with the measured volume loss, and a ratio of 0 is recorded when nothing is
                // expected.
                audit.ExpectedRemovedVolume = profileArea * helixPathLength * specification.Starts;
                audit.RemovedVolume = Math.Max(0.0, before.Volume - after.Volume);
                audit.RemovalRatio = audit.ExpectedRemovedVolume > 0.0
                    ? audit.RemovedVolume / audit.ExpectedRemovedVolume
                    : 0.0;
                audit.SurfaceAreaDelta = after.SurfaceArea - before.SurfaceArea;
                audit.FaceDelta = after.FaceCount - before.FaceCount;
                audit.EdgeDelta = after.EdgeCount - before.EdgeCount;
                // Lead and height must match within 1% of their values, with floors of 1e-6 and
                // 2e-5. Start and end offsets must match within 4% of the pitch, with a floor of
                // 2e-5.
                var leadTolerance = Math.Max(1.0e-6, specification.Lead * 1.0e-2);
                var heightTolerance = Math.Max(2.0e-5, helixHeight * 1.0e-2);
                var offsetTolerance = Math.Max(2.0e-5, specification.Pitch * 0.04);
                var expectedThreadEnd = helixStartOffset + helixHeight;
                var helixOk =
                    Math.Abs(audit.ActualLead - specification.Lead) <= leadTolerance &&
                    Math.Abs(audit.ActualHelixHeight - helixHeight) <= heightTolerance &&
                    helixBoundsKnown &&
                    Math.Abs(audit.ActualHelixStartOffset - helixStartOffset) <= offsetTolerance &&
                    Math.Abs(audit.ActualHelixEndOffset - expectedThreadEnd) <= offsetTolerance &&
                    !audit.ReverseDirection &&
                    audit.Clockwise == (specification.Hand != default(ThreadHand));
                // A tapered request needs an outward taper whose angle is within 2% of the
                // requested angle, with a floor of 1e-6. A straight request needs a helix with no
                // taper at all.
                var taperOk = specification.IsTapered
                    ? audit.Tapered && audit.TaperOutward &&
                        Math.Abs(audit.ActualTaperAngle - requestedTaperAngle) <= Math.Max(1.0e-6, requestedTaperAngle * 0.02)
                    : !audit.Tapered;
                // The removal ratio may range from 0.02 to 4.0. This band accepts approximate
                // areas such as the Whitworth triangle while still rejecting cuts that removed
                // almost nothing or far too much.
                var removalOk = audit.RemovedVolume > 0.0 &&
                    audit.ExpectedRemovedVolume > 0.0 &&
                    audit.RemovalRatio >= 0.02 && audit.RemovalRatio <= 4.0;
                // The cut must add at least one face and two edges, and the solid body count must
                // stay the same, so a sweep that split or added bodies is rejected.
                var geometryOk = audit.FaceDelta >= 1 && audit.EdgeDelta >= 2;
                var bodyOk = audit.BodyCountBefore > 0 &&
                    audit.BodyCountAfter == audit.BodyCountBefore;
                var patternOk = specification.Starts == 1 || pattern != null;
                // The minimum segment counts match the counts expected by
                // CreateGenericThreadProfileSegments: 1 for Round, 6 for Whitworth55Rounded and 4
                // for all other families.
                audit.Valid = helixOk && taperOk && removalOk && geometryOk && bodyOk && patternOk &&
                    profileSegmentCount >= (specification.Profile == ThreadProfileFamily.Round ? 1 :
                        specification.Profile == ThreadProfileFamily.Whitworth55Rounded ? 6 : 4);
                return audit;
            }
            catch
            {
                return audit;
            }
        }

        /// <summary>
        /// Creates a reference axis at the intersection of the Front and Right planes and uses it
        /// for multi-start patterns. It returns null if either plane cannot be selected or an
        /// exception occurs.
        /// </summary>
        private SolidWorks.Interop.sldworks.Feature CreateGlobalYReferenceAxis(
            SolidWorks.Interop.sldworks.ModelDoc2 model)
        {
            if (model == null) return null;
            var extension = model.Extension;
            var featureManager = model.FeatureManager;
            if (extension == null || featureManager == null) return null;
            try
            {
                model.ClearSelection2(true);
                if (!extension.SelectByID2(PlaneFeatureName("Front"), "PLANE",
                        0, 0, 0, false, 0, null, 0) ||
                    !extension.SelectByID2(PlaneFeatureName("Right"), "PLANE",
                        0, 0, 0, true, 0, null, 0))
                {
                    return null;
                }
                // InsertRefAxis is called through late-bound reflection, with true as its only
                // argument. If the call does not return a Feature, the most recent feature in the
                // model is used instead.
                object result = featureManager.GetType().InvokeMember(
                    "InsertRefAxis",
                    BindingFlags.InvokeMethod,
                    null,
                    featureManager,
                    new object[] { true });
                var axis = result as SolidWorks.Interop.sldworks.Feature ??
                    LastFeature(model);
                model.ClearSelection2(true);
                return axis;
            }
            catch
            {
                model.ClearSelection2(true);
                return null;
            }
        }

        /// <summary>
        /// Counts the solid bodies reported by GetBodies2 with its second flag set to true. It
        /// returns 0 for a model that is not a part or when the call throws, and the audit treats a
        /// count of 0 as invalid.
        /// </summary>
        private static int CountSolidBodies(SolidWorks.Interop.sldworks.ModelDoc2 model)
        {
            var part = model as SolidWorks.Interop.sldworks.PartDoc;
            if (part == null) return 0;
            try
            {
                var bodies = part.GetBodies2(
                    (int)swBodyType_e.swSolidBody, true) as object[];
                return bodies == null ? 0 : bodies.Length;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns half of the profile's axial width, which the thread builder trims from each end
        /// of the helix. Geometry with both a rounded crest and a rounded root uses pitch/2 when
        /// its name matches the Whitworth entry, and otherwise uses the smaller of pitch/2 and
        /// depth/2. All other geometry uses half the outer cut width, or pitch/2 when that width is
        /// not positive. A null geometry or non-positive pitch yields 0.
        /// </summary>
        private static double ThreadProfileAxialHalfExtent(
            ThreadProfileGeometry geometry,
            double pitch)
        {
            if (geometry == null || pitch <= 0.0) return 0.0;
            if (geometry.UsesRoundedCrest && geometry.UsesRoundedRoot)
            {
                return geometry.Name == "whitworth_55_rounded"
                    ? pitch / 2.0
                    : Math.Min(pitch / 2.0, geometry.RadialDepth / 2.0);
            }
            return geometry.CutOuterAxialWidth > 0.0
                ? geometry.CutOuterAxialWidth / 2.0
                : pitch / 2.0;
        }

        /// <summary>
        /// Renames a feature and ignores any exception, so a failed rename leaves the feature under
        /// its default name.
        /// </summary>
        private static void TryNameFeature(
            SolidWorks.Interop.sldworks.Feature feature,
            string name)
        {
            if (feature == null || string.IsNullOrWhiteSpace(name)) return;
            try
            {
                feature.Name = name;
            }
            catch
            {
                // A rejected rename is not allowed to invalidate the already-audited geometry.
            }
        }

        /// <summary>
        /// Records an assembly component together with its place in a traversal (Index, Depth) and
        /// its state: name, path, configuration, suppression value and fixed flag.
        /// </summary>
        private sealed class AssemblyComponentDescriptor
        {
            public int Index;
            public int Depth;
            public SolidWorks.Interop.sldworks.Component2 Component;
            public string Name;
            public string Path;
            public string Configuration;
            public int Suppression;
            public bool Fixed;
        }
        /// <summary>
        /// Pairs a face's geometry with the assembly component it belongs to.
        /// </summary>
        private sealed class AssemblyFaceDescriptor
        {
            public AssemblyComponentDescriptor Component;
            public FaceDescriptor Geometry;
        }

        /// <summary>
        /// Pairs an edge's geometry with the assembly component it belongs to.
        /// </summary>
        private sealed class AssemblyEdgeDescriptor
        {
            public AssemblyComponentDescriptor Component;
            public EdgeDescriptor Geometry;
        }

        /// <summary>
        /// Returns the first argument that is not null, empty or whitespace, trimmed. It returns an
        /// empty string for a null array or when no argument has text; for example ("", "  a ")
        /// gives "a".
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null) return "";
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            }
            return "";
        }

        /// <summary>
        /// Holds the sizes and sketch plane of an annular disc in a named document.
        /// </summary>
        private sealed class AnnularDiscState
        {
            public string DocumentTitle;
            public string Plane;
            public double OuterDiameter;
            public double InnerDiameter;
            public double Thickness;
        }

        /// <summary>
        /// Reports the result of applying a standard view. It records success, whether the
        /// orientation changed, whether it matched the requested view, whether a direct orientation
        /// fallback was used, and both the actual and expected orientation matrices.
        /// </summary>
        private sealed class StandardViewApplication
        {
            public bool Success;
            public string CanonicalName;
            public int StandardViewId;
            public bool OrientationChanged;
            public bool OrientationMatchesRequested;
            public bool UsedDirectOrientationFallback;
            public double[] OrientationMatrix;
            public double[] ExpectedOrientationMatrix;
        }

        /// <summary>
        /// Holds default head, hex and socket dimensions for a metric screw.
        /// </summary>
        private sealed class MetricScrewDefaults
        {
            public double HeadDiameter;
            public double HeadHeight;
            public double HexHeadAcrossFlats;
            public double SocketAcrossFlats;
            public double SocketDepth;
        }

        /// <summary>
        /// Describes one screw head style with its dimensions. Both lists start empty, so callers
        /// can add feature names and entity references without null checks.
        /// </summary>
        private sealed class MetricScrewHeadVariant
        {
            public string Style;
            public double HeadDiameter;
            public double HeadHeight;
            public double SocketAcrossFlats;
            public double SocketDepth;
            public bool SuppressesOriginal;
            public System.Collections.Generic.List<string> FeatureNames =
                new System.Collections.Generic.List<string>();
            public System.Collections.Generic.List<CadEntityRef> EntityRefs =
                new System.Collections.Generic.List<CadEntityRef>();
        }
    }
}
