/*
 * Declares data classes nested inside SolidWorksAgentToolset, which, being private, can be used
 * only from that class. Most are bags of public mutable fields with no constructors or checks, so
 * any field keeps its default (null, zero or false) until set. Only BodyDescriptor derives values,
 * computing box centres and sizes from its stored bounds, and only JObjectWithEntity builds
 * output, a fresh two-key dictionary per call. Some classes nest others, as
 * SheetMetalContainerFoldedAudit holds snapshot, flange, wall and body audits.
 */
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;

namespace GarsaLor
{
    internal sealed partial class SolidWorksAgentToolset
    {
        /// <summary>
        /// Mutable record of one screw's values: numeric fields start at zero, bools false and
        /// strings and references null, except SchemaVersion and the five lists, which are set up
        /// with each new instance.
        /// </summary>
        private sealed class MetricScrewState
        {
            /// <summary>
            /// Initialised to 1 on every new instance, but writable, so any later assignment
            /// replaces it.
            /// </summary>
            public int SchemaVersion = 1;
            public string DocumentTitle;
            public string Size;
            public double Diameter;
            public double LengthUnderHead;
            public double NominalThreadLength;
            public double ThreadLength;
            public double ThreadStartOffset;
            public double UnthreadedGripLength;
            public string ThreadLengthSource;
            public double Pitch;
            public bool RightHanded;
            public double TipChamfer;
            public string HeadStyle;
            public double HeadDiameter;
            public double HeadHeight;
            public double SocketAcrossFlats;
            public double SocketDepth;
            public string ThreadFeatureName;
            public CadEntityRef ThreadEntityRef;
            public MetricThreadGeometryAudit ThreadAudit;
            public string OriginalHeadStyle;
            public double OriginalHeadDiameter;
            public double OriginalHeadHeight;
            public double ConvertedHeadDiameter;
            public double ConvertedHeadHeight;
            public string ConvertedHeadStyle;
            public bool HeadConversionSuppressesOriginal;
            /// <summary>
            /// These five lists start empty, so items can be added at once, but they are not
            /// readonly and can be replaced or set to null.
            /// </summary>
            public List<string> OriginalHeadFeatureNames = new List<string>();
            public List<string> HeadConversionFeatureNames = new List<string>();
            public List<CadEntityRef> OriginalHeadEntityRefs = new List<CadEntityRef>();
            public List<CadEntityRef> HeadConversionEntityRefs = new List<CadEntityRef>();
            public List<MetricScrewHeadVariant> HeadVariants = new List<MetricScrewHeadVariant>();
        }

        /// <summary>
        /// Feature fields start null and are set independently; TipRequired and TipFailed are
        /// separate flags, so both can be true at once.
        /// </summary>
        private sealed class ScrewThreadBuildResult
        {
            public Feature Shaft;
            public Feature Tip;
            public Feature Thread;
            public Feature BodyCleanup;
            public string ThreadKind;
            public double ModeledThreadLength;
            public double ThreadStartOffset;
            public bool TipRequired;
            public bool TipFailed;
            public MetricThreadGeometryAudit ThreadAudit;
            /// <summary>
            /// Readonly fixes only the list reference: one list is created per result, and items
            /// can still be added or removed.
            /// </summary>
            public readonly List<string> Warnings = new List<string>();
        }

        /// <summary>
        /// Audit values for a metric thread; everything starts at zero, false or null, so Valid is
        /// false on a new instance until assigned.
        /// </summary>
        private sealed class MetricThreadGeometryAudit
        {
            public bool Valid;
            public string Source;
            public string Profile;
            public string Size;
            public double Pitch;
            public double BlindDepth;
            public double Revolutions;
            public double AxialPitch;
            public int NumberOfStarts;
            public int EndCondition;
            public bool MultipleStart;
            public string ProfilePlane;
            public double StartingAngle;
            public double ThreadStartOffset;
            public double ThreadEndOffset;
            public bool HelixStartsAtTip;
            public bool ReverseDirection;
            public bool Clockwise;
            public double RemovedVolume;
            public double ExpectedSweepVolume;
            /// <summary>
            /// Stored, not computed: nothing here derives it from RemovedVolume and
            /// ExpectedSweepVolume, so it holds whatever was assigned.
            /// </summary>
            public double RemovalRatio;
            public double SurfaceAreaDelta;
            public int FaceDelta;
            public int EdgeDelta;
            public double FundamentalTriangleHeight;
            public double ProfileRadialDepth;
            public double ProfileCrestAxialWidth;
            public double ProfileOuterAxialWidth;
            public double ProfileRootAxialWidth;
            public double ProfileIncludedAngleDegrees;
            public bool ProfileMatchesPitch;
            public bool ProfileMeasuredFromSketch;
        }

        private sealed class SolidGeometryMetrics
        {
            public double Volume;
            public double SurfaceArea;
            public int FaceCount;
            public int EdgeCount;
        }

        /// <summary>
        /// Keeps the Face2 reference beside copied numbers; the numeric fields are not refreshed
        /// from Face, so they hold only what was last assigned.
        /// </summary>
        private sealed class FaceDescriptor
        {
            public int Index;
            public int BodyIndex;
            public Face2 Face;
            public string BodyKind;
            public string Kind;
            public double Area;
            public double CenterX;
            public double CenterY;
            public double CenterZ;
            public double PlaneOriginX;
            public double PlaneOriginY;
            public double PlaneOriginZ;
            public double NormalX;
            public double NormalY;
            public double NormalZ;
        }

        /// <summary>
        /// Stores an axis-aligned box as six min/max fields and derives centre and size on every
        /// read, so changing one bound updates both.
        /// </summary>
        private sealed class BodyDescriptor
        {
            public int Index;
            public Body2 Body;
            public string BodyKind;
            public string Name;
            public double Volume;
            public double Area;
            public int FaceCount;
            public bool IntegrityChecked;
            public int FaultCount;
            /// <summary>
            /// FaultCount and FaultErrorCodes are set separately; nothing here keeps the count
            /// equal to the array length, and the array may be null.
            /// </summary>
            public int[] FaultErrorCodes;
            public double MinX;
            public double MinY;
            public double MinZ;
            public double MaxX;
            public double MaxY;
            public double MaxZ;
            /// <summary>
            /// Midpoint of the two bounds: MinX = 2 and MaxX = 10 give 0.5 × 12 = 6; with bounds
            /// unset both are zero and the centre is 0.
            /// </summary>
            public double CenterX { get { return 0.5 * (MinX + MaxX); } }
            public double CenterY { get { return 0.5 * (MinY + MaxY); } }
            public double CenterZ { get { return 0.5 * (MinZ + MaxZ); } }
            /// <summary>
            /// Math.Abs makes the size independent of bound order: MinX = 10 and MaxX = 2 give |2 −
            /// 10| = 8, the same as the ordered case.
            /// </summary>
            public double SizeX { get { return Math.Abs(MaxX - MinX); } }
            public double SizeY { get { return Math.Abs(MaxY - MinY); } }
            public double SizeZ { get { return Math.Abs(MaxZ - MinZ); } }
        }

        /// <summary>
        /// Same pattern as FaceDescriptor: the Edge reference sits beside copied length, radius,
        /// centre and endpoint values that are not recomputed from it.
        /// </summary>
        private sealed class EdgeDescriptor
        {
            public int Index;
            public int BodyIndex;
            public Edge Edge;
            public string BodyKind;
            public string Kind;
            public double Length;
            public double Radius;
            public double CenterX;
            public double CenterY;
            public double CenterZ;
            public double StartX;
            public double StartY;
            public double StartZ;
            public double EndX;
            public double EndY;
            public double EndZ;
            public int AdjacentFaceCount;
        }

        /// <summary>
        /// Groups faces of one body; Faces is readonly and created empty, while the two edge lists
        /// start empty but may be reassigned. Score and its inputs are stored values with no
        /// formula here.
        /// </summary>
        private sealed class RimPlaneCandidate
        {
            public Body2 Body;
            public int BodyIndex;
            public readonly List<Face2> Faces = new List<Face2>();
            public Face2 ReferenceFace;
            /// <summary>
            /// Origin and Normal are arrays with no enforced length or normalisation, and both
            /// start null.
            /// </summary>
            public double[] Origin;
            public double[] Normal;
            public double FaceArea;
            public double BoundaryCoverage;
            public double BoundaryConnectivity;
            public double AreaRatio;
            public double Score;
            public List<EdgeDescriptor> CandidateEdges = new List<EdgeDescriptor>();
            public List<EdgeDescriptor> ResolvedOuterEdges = new List<EdgeDescriptor>();
        }

        /// <summary>
        /// Pairs a revision token with a byte array; the array is held by reference, so changes
        /// made through another reference to it show up here.
        /// </summary>
        private sealed class SheetMetalVerificationSnapshotCache
        {
            public CadDocumentRevisionToken SourceRevision;
            public byte[] FileBytes;
        }

        /// <summary>
        /// Value fields and their Has* companions are independent, so a nonzero KFactor does not
        /// imply HasVerifiedKFactor; the flag must be checked on its own.
        /// </summary>
        private sealed class SheetMetalSnapshot
        {
            public bool IsSheetMetal;
            public bool HasFlatPattern;
            public bool IsFlattened;
            public double Thickness;
            public double BendRadius;
            public double KFactor;
            public bool HasVerifiedKFactor;
            public bool UsesMaterialSheetMetalParameters;
            public bool HasCustomBendAllowance;
            public double BendAllowance;
            public double BendDeduction;
            public bool HasBendParameterOverride;
            public bool OverridesBendParameters;
            /// <summary>
            /// Starts at -1 rather than the int default of 0, so an unset instance differs from one
            /// where 0 was assigned.
            /// </summary>
            public int BendAllowanceType = -1;
            /// <summary>
            /// Starts as an empty string, so a new instance returns a non-null value until
            /// something assigns null.
            /// </summary>
            public string BendTableFile = "";
            /// <summary>
            /// Readonly list of untyped entries; the reference is fixed per snapshot, and entries
            /// can be any object, including null.
            /// </summary>
            public readonly List<object> Features = new List<object>();
        }

        /// <summary>
        /// Start and End are unchecked arrays; Length and IsLinear are stored beside them, not
        /// computed from the endpoints.
        /// </summary>
        private sealed class EdgeGeometrySignature
        {
            public double[] Start;
            public double[] End;
            public double Length;
            public bool IsLinear;
        }

        /// <summary>
        /// EdgeCount is a separate int, not tied to the size of EdgeSignatures, which is an IList
        /// and may be null.
        /// </summary>
        private sealed class EdgeFlangeAudit
        {
            public int ErrorCode;
            public bool HasWarning;
            public int EdgeCount;
            public double FlangeLength;
            public int DimensionOriginType;
            public double CornerGap;
            public bool TrimsSideBends;
            public bool NativeLengthNormalized;
            public double BendAngle;
            public double BendRadius;
            public int PositionType;
            public bool ReverseOffset;
            public bool UsesDefaultBendRadius;
            public bool UsesDefaultBendAllowance;
            public IList<EdgeGeometrySignature> EdgeSignatures;
            public double[] SupportPlaneOrigin;
            public double[] SupportPlaneNormal;
        }

        /// <summary>
        /// WallRises, MinimumWallRise, MaximumWallRise and UniformWallRise are all stored
        /// separately, so none is derived from the array here.
        /// </summary>
        private sealed class EdgeFlangeGeometryAudit
        {
            public int ExpectedWallCount;
            public int MeasuredWallCount;
            public double[] WallRises;
            public double MinimumWallRise;
            public double MaximumWallRise;
            public bool UniformWallRise;
            public bool CommonFoldSide;
            public SheetMetalWallSurfaceAudit[] WallSurfaces;
            public bool WallTopologyValidated;
            public bool WallOuterLoopsValidated;
            public bool WallSurfaceSymmetryValidated;
        }

        /// <summary>
        /// Points and OuterLoopEdges start as empty lists; LoopCount and InnerLoopCount are
        /// separate ints with no enforced relation.
        /// </summary>
        private sealed class PlanarFaceMeasurement
        {
            public double Area;
            public double[] Normal;
            public int LoopCount;
            public int InnerLoopCount;
            public List<double[]> Points = new List<double[]>();
            public List<EdgeGeometrySignature> OuterLoopEdges = new List<EdgeGeometrySignature>();
            public string OwnerFeatureName;
            public string OwnerFeatureType;
        }

        /// <summary>
        /// BroadFaceLoops holds SheetMetalWallLoopAudit entries; AssociatedBroadFaceCount is stored
        /// beside it and not checked against the array length.
        /// </summary>
        private sealed class SheetMetalWallSurfaceAudit
        {
            public double EdgeLength;
            public double AlongSpan;
            public double CoverageRatio;
            public double NormalSpan;
            public double Area;
            public double OccupancyRatio;
            public int InnerLoopCount;
            public int OuterLoopEdgeCount;
            public int OuterLoopLinearEdgeCount;
            public int OuterLoopNormalizedSideCount;
            public bool OuterLoopRectangular;
            public int AssociatedBroadFaceCount;
            public bool AllAssociatedBroadFacesRectangular;
            public SheetMetalWallLoopAudit[] BroadFaceLoops;
            public string OwnerFeatureName;
            public string OwnerFeatureType;
        }

        private sealed class SheetMetalWallLoopAudit
        {
            public double AlongSpan;
            public double NormalSpan;
            public double Area;
            public int InnerLoopCount;
            public int EdgeCount;
            public int LinearEdgeCount;
            public int NormalizedSideCount;
            /// <summary>
            /// Jagged array: each inner double[] may have its own length, and neither level is
            /// checked here.
            /// </summary>
            public double[][] ProjectedEdges;
            public bool Rectangular;
            public bool ContractValidated;
        }

        private sealed class SolidBodyIntegrityAudit
        {
            public int BodyCount;
            public int FaceCount;
            public int EdgeCount;
            public double Volume;
            public double[] Bounds;
            public double[] Spans;
            public int FaultCount;
            public int[] FaultErrorCodes;
        }

        /// <summary>
        /// Holds the snapshot, flange, wall and body audit records by reference, so one instance of
        /// each can be shared with other holders.
        /// </summary>
        private sealed class SheetMetalContainerFoldedAudit
        {
            public SheetMetalSnapshot Snapshot;
            public EdgeFlangeAudit Flange;
            public EdgeFlangeGeometryAudit Walls;
            public SolidBodyIntegrityAudit Body;
            public string[] InPlaneAxes;
            public string NormalAxis;
            public double ExpectedNormalSpan;
            public string FlangeFeatureName;
            public bool RectangularLoopValidated;
            public double[] PerimeterEdgeLengths;
            public bool FaceProvenanceValidated;
            public string[] FaceOwnerFeatures;
            public string[] FaceOwnerTypes;
        }

        private sealed class FlatPatternIntegrityAudit
        {
            public string FeatureName;
            public bool InitiallySuppressed;
            public bool Activated;
            public bool RebuildSucceeded;
            public int FeatureErrorCode;
            public bool FeatureHasWarning;
            public SolidBodyIntegrityAudit Body;
            public bool IsFlattened;
            public double NormalSpan;
            public double LargestPlanarFaceArea;
            public int LargestPlanarFaceInnerLoopCount;
            public bool TopologyValidated;
        }

        /// <summary>
        /// Wraps a payload with an id so ToDictionary can expose both under fixed keys.
        /// </summary>
        private sealed class JObjectWithEntity
        {
            public object Payload { get; set; }
            public string EntityId { get; set; }

            /// <summary>
            /// Builds a new dictionary on each call: Payload goes under operation unchanged, even
            /// when null, while a null EntityId becomes an empty string, so entity_id never holds
            /// null.
            /// </summary>
            public IDictionary<string, object> ToDictionary()
            {
                return new Dictionary<string, object>
                {
                    ["operation"] = Payload,
                    ["entity_id"] = EntityId ?? "",
                };
            }
        }

        /// <summary>
        /// Seven reference fields, all null until set: six independent Feature slots plus a
        /// separate GenericThreadGeometryAudit.
        /// </summary>
        private sealed class GenericThreadBuildResult
        {
            public Feature Host;
            public Feature Helix;
            public Feature Profile;
            public Feature Sweep;
            public Feature Axis;
            public Feature Pattern;
            public GenericThreadGeometryAudit Audit;
        }

        /// <summary>
        /// Keeps requested and actual values side by side, such as RequestedLead and ActualLead,
        /// but computes no difference; BodyCountBefore and BodyCountAfter are likewise stored, not
        /// compared.
        /// </summary>
        private sealed class GenericThreadGeometryAudit
        {
            public bool Valid;
            public string ProfilePlane;
            public double StartingAngle;
            public double RequestedPitch;
            public double RequestedLead;
            public double ActualLead;
            public double RequestedHelixHeight;
            public double ActualHelixHeight;
            public double RequestedThreadStartOffset;
            public double RequestedThreadEndOffset;
            public double ActualHelixStartOffset;
            public double ActualHelixEndOffset;
            public bool RightHanded;
            public bool Clockwise;
            public bool ReverseDirection;
            public bool Tapered;
            public bool TaperOutward;
            public double RequestedTaperAngle;
            public double ActualTaperAngle;
            public int Starts;
            public int ProfileSegmentCount;
            public double ProfileArea;
            public double ExpectedRemovedVolume;
            public double RemovedVolume;
            public double RemovalRatio;
            public double SurfaceAreaDelta;
            public int FaceDelta;
            public int EdgeDelta;
            public int BodyCountBefore;
            public int BodyCountAfter;
        }
    }
}
