// Stand-in for SolidWorks: members the agent toolset calls, shaped from their call sites.
namespace SolidWorks.Interop.sldworks
{
    public partial interface ChamferFeatureData
    {
        dynamic GetEdgeChamferDistance(object p0);
        dynamic Type { get; set; }
    }
    public partial interface CosmeticThreadFeatureData
    {
        dynamic ApplyThread { get; set; }
        dynamic BlindDepth { get; set; }
        dynamic Diameter { get; set; }
        dynamic Edge { get; set; }
        dynamic EndCondition { get; set; }
        dynamic Size { get; set; }
        dynamic Standard { get; set; }
        dynamic StandardType { get; set; }
        dynamic ThreadCallout { get; set; }
    }
    public partial interface CurveParamData
    {
        dynamic EndPoint { get; set; }
        dynamic StartPoint { get; set; }
        dynamic UMaxValue { get; set; }
        dynamic UMinValue { get; set; }
    }
    public partial interface CustomBendAllowance
    {
        dynamic BendAllowance { get; set; }
        dynamic BendDeduction { get; set; }
        dynamic BendTableFile { get; set; }
        dynamic KFactor { get; set; }
        dynamic Type { get; set; }
    }
    public partial interface EquationMgr
    {
        int Add2(object p0, object p1, object p2);
    }
    public partial interface ExtrudeFeatureData2
    {
        double GetDepth(object p0);
        int GetEndCondition(object p0);
    }
    public partial interface FaultEntity
    {
        int Count { get; set; }
        dynamic get_ErrorCode(object p0);
    }
    public partial interface HelixFeatureData
    {
        dynamic Clockwise { get; set; }
        dynamic Height { get; set; }
        dynamic Pitch { get; set; }
        dynamic ReverseDirection { get; set; }
        dynamic Taper { get; set; }
        dynamic TaperAngle { get; set; }
        dynamic TaperOutward { get; set; }
    }
    public partial interface IAnnotation
    {
        dynamic SetLeader3(object p0, object p1, object p2, object p3, object p4, object p5);
    }
    public partial interface IAssemblyDoc
    {
        dynamic AddComponent5(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7);
        dynamic AddMate5(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13, out int p14);
        dynamic EditAssembly();
        int EditPart2(object p0, object p1, ref int p2);
        dynamic FixComponent();
        dynamic InterferenceDetectionManager { get; set; }
        bool ReplaceComponents2(object p0, object p1, object p2, object p3, object p4);
        dynamic UnfixComponent();
    }
    public partial interface IBody2
    {
        dynamic Check3 { get; set; }
        dynamic GetEdges();
        bool GetExtremePoint(object p0, object p1, object p2, out double p3, out double p4, out double p5);
        dynamic GetMassProperties(object p0);
        bool Select2(object p0, object p1);
    }
    public partial interface IChamferFeatureData2
    {
        dynamic GetEdgeChamferDistance(object p0);
        dynamic Type { get; set; }
    }
    public partial interface IComponent2
    {
        dynamic GetCorresponding(object p0);
        dynamic GetCorrespondingEntity(object p0);
        bool Select2(object p0, object p1);
    }
    public partial interface ICurve
    {
        dynamic CircleParams { get; set; }
        dynamic GetLength3(object p0, object p1);
        bool IsBcurve();
        bool IsCircle();
        bool IsEllipse();
        dynamic IsLine();
    }
    public partial interface IDimension
    {
        string GetNameForSelection();
        dynamic SetSystemValue3(object p0, object p1, object p2);
    }
    public partial interface IDrawingDoc
    {
        bool ActivateView(object p0);
        dynamic CreateUnfoldedViewAt3(object p0, object p1, object p2, object p3);
        bool NewSheet2(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8);
    }
    public partial interface IEdge
    {
        dynamic GetCurve();
        dynamic GetCurveParams3();
        dynamic GetTwoAdjacentFaces2();
    }
    public partial interface IEdgeFlangeFeatureData
    {
        bool AccessSelections(object p0, object p1);
        int AddEdges(object p0, object p1);
        dynamic BendAngle { get; set; }
        dynamic BendRadius { get; set; }
        dynamic Edges { get; set; }
        dynamic GapDistance { get; set; }
        dynamic GetEdgeCount();
        dynamic LockAngle { get; set; }
        dynamic OffsetDimType { get; set; }
        dynamic OffsetDistance { get; set; }
        dynamic OffsetType { get; set; }
        dynamic PositionType { get; set; }
        dynamic ReleaseSelectionAccess();
        dynamic ReverseOffset { get; set; }
        dynamic UseDefaultBendAllowance { get; set; }
        dynamic UseDefaultBendRadius { get; set; }
        dynamic UseDefaultBendRelief { get; set; }
        dynamic UsePositionOffset { get; set; }
        dynamic UsePositionTrimSideBends { get; set; }
    }
    public partial interface IFace2
    {
        dynamic GetFirstLoop();
        dynamic GetLoopCount();
    }
    public partial interface IFeature
    {
        dynamic GetAffectedFaces();
        bool GetBox(ref object p0);
        dynamic GetErrorCode2(out bool p0);
        dynamic GetOwnerFeature();
        dynamic GetParents();
    }
    public partial interface IFeatureManager
    {
        dynamic CreateDefinition(object p0);
        dynamic CreateFeature(object p0);
        dynamic FeatureCircularPattern5(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13);
        dynamic FeatureCut4(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13, object p14, object p15, object p16, object p17, object p18, object p19, object p20, object p21, object p22, object p23, object p24, object p25, object p26, object p27 = null, object p28 = null, object p29 = null, object p30 = null, object p31 = null, object p32 = null);
        dynamic FeatureExtrusion3(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13, object p14, object p15, object p16, object p17, object p18, object p19, object p20, object p21, object p22);
        dynamic FeatureFillet3(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13);
        dynamic FeatureLinearPattern5(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13, object p14, object p15, object p16, object p17, object p18, object p19, object p20, object p21);
        dynamic FeatureRevolve2(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13, object p14, object p15, object p16, object p17, object p18, object p19);
        dynamic HoleWizard5(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13, object p14, object p15, object p16, object p17, object p18, object p19, object p20, object p21, object p22, object p23, object p24, object p25, object p26);
        dynamic InsertCombineFeature(object p0, object p1, object p2);
        bool InsertConvertToSheetMetal2(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9);
        dynamic InsertCosmeticThread2(object p0, object p1, object p2, object p3);
        dynamic InsertCutBlend(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11);
        dynamic InsertCutSwept5(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13, object p14, object p15, object p16, object p17, object p18, object p19, object p20, object p21);
        dynamic InsertDeleteBody2(object p0);
        dynamic InsertFeatureChamfer(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7);
        dynamic InsertMirrorFeature2(object p0, object p1, object p2, object p3, object p4);
        dynamic InsertMoveCopyBody2(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11);
        dynamic InsertMoveFace3(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7);
        dynamic InsertMultiFaceDraft(object p0, object p1, object p2, object p3, object p4, object p5);
        dynamic InsertNetBlend2(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13, object p14, object p15, object p16, object p17, object p18, object p19, object p20);
        dynamic InsertProtrusionBlend2(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13, object p14, object p15, object p16, object p17);
        dynamic InsertProtrusionSwept4(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13, object p14, object p15, object p16, object p17, object p18, object p19);
        dynamic InsertRefPlane(object p0, object p1, object p2, object p3, object p4, object p5);
        dynamic InsertReferencePoint(object p0, object p1, object p2, object p3);
        dynamic InsertSheetMetalBaseFlange2(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13, object p14, object p15, object p16, object p17, object p18);
        dynamic InsertSheetMetalEdgeFlange2(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12);
        dynamic InsertSheetMetalHem2(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13, object p14, object p15);
        dynamic InsertSweepSurface3(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13);
        dynamic PostSplitBody2(object p0, object p1, object p2, object p3, object p4);
        dynamic PreSplitBody2();
        dynamic SimpleHole2(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13, object p14, object p15, object p16, object p17, object p18, object p19, object p20, object p21, object p22);
        dynamic FeatureBossThicken(object p0, object p1, object p2, object p3, object p4, object p5, object p6);
        dynamic FeatureExtruRefSurface3(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13, object p14, object p15, object p16, object p17, object p18, object p19, object p20, object p21);
        dynamic InsertFillSurface(object p0);
        dynamic InsertRevolvedRefSurface(object p0, object p1, object p2, object p3);
        dynamic InsertRuledSurfaceFromEdge2(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10);
        dynamic InsertSewRefSurface(object p0, object p1, object p2, object p3, object p4);
    }
    public partial interface ILoop2
    {
        dynamic GetEdges();
        dynamic GetNext();
        bool IsOuter();
    }
    public partial interface IModelDoc2
    {
        dynamic ActiveView { get; set; }
        dynamic AddDiameterDimension2(object p0, object p1, object p2);
        dynamic AddDimension2(object p0, object p1, object p2);
        dynamic AddHorizontalDimension2(object p0, object p1, object p2);
        dynamic AddRadialDimension2(object p0, object p1, object p2);
        dynamic AddVerticalDimension2(object p0, object p1, object p2);
        dynamic BlankRefGeom();
        dynamic BlankSketch();
        dynamic EditDelete();
        dynamic EditSketch();
        dynamic EditUndo2(object p0);
        dynamic GetActiveSketch2();
        dynamic GetEquationMgr();
        dynamic GetNext();
        dynamic GetStandardViewRotation(object p0);
        int GetUpdateStamp();
        int GetUserPreferenceIntegerValue(object p0);
        dynamic HideFeatureDimensions();
        bool InsertAxis();
        bool InsertAxis2(object p0);
        dynamic InsertDome(object p0, object p1, object p2);
        dynamic InsertFeatureReplaceFace();
        dynamic InsertFeatureShell(object p0, object p1);
        dynamic InsertHelix(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9);
        dynamic InsertNote(object p0);
        dynamic InsertRib2(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8);
        dynamic InsertSketch2(object p0);
        dynamic InsertSketchForEdgeFlange(object p0, object p1, object p2);
        dynamic Parameter(object p0);
        dynamic SetUserPreferenceIntegerValue(object p0, object p1);
        dynamic SketchAddConstraints(object p0);
        dynamic SketchManager { get; set; }
        dynamic SketchMirror();
        bool SketchOffsetEntities2(object p0, object p1, object p2);
        bool InsertDeleteFace2(object p0);
        dynamic InsertExtendSurface(object p0, object p1, object p2);
        dynamic InsertOffsetSurface(object p0, object p1);
        bool InsertPlanarRefSurface();
    }
    public partial interface IModelDocExtension
    {
        dynamic DeleteSelection2(object p0);
        bool FinishRecordingUndoObject2(object p0, object p1);
        dynamic GetObjectByPersistReference3(object p0, out int p1);
        dynamic GetPersistReference3(object p0);
        dynamic GetTemplateSheetMetal();
        bool SaveAs2(object p0, object p1, object p2, object p3, object p4, object p5, ref int p6, ref int p7);
        dynamic SelectByRay(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10);
        dynamic StartRecordingUndoObject();
    }
    public partial interface IPartDoc
    {
        bool ExportToDWG(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8);
    }
    public partial interface ISelectionMgr
    {
        dynamic CreateSelectData();
        bool SetSelectedObjectMark(object p0, object p1, object p2);
    }
    public partial interface ISheet
    {
        bool SetScale(object p0, object p1, object p2, object p3);
    }
    public partial interface ISheetMetalFeatureData
    {
        bool AccessSelections(object p0, object p1);
        dynamic GetCustomBendAllowance();
        int GetOverrideDefaultParameter2(object p0, out bool p1);
        dynamic ReleaseSelectionAccess();
        dynamic SetCustomBendAllowance(object p0);
        int SetOverrideDefaultParameter2(object p0, object p1);
        dynamic UseMaterialSheetMetalParameters { get; set; }
    }
    public partial interface ISketch
    {
        dynamic ConstrainAll();
        dynamic GetConstrainedStatus();
        dynamic GetSketchPoints2();
        dynamic GetSketchSegments();
    }
    public partial interface ISketchLine
    {
        dynamic GetEndPoint2();
        dynamic GetStartPoint2();
    }
    public partial interface ISketchSegment
    {
        double GetLength();
    }
    public partial interface ISldWorks
    {
        dynamic GetMaterialDatabases();
        dynamic GetMathUtility();
        bool GetUserPreferenceToggle(object p0);
        dynamic SetUserPreferenceToggle(object p0, object p1);
    }
    public partial interface IView
    {
        bool AutoInsertCenterMarks2(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9);
        int GetCenterMarkCount();
        dynamic InsertBomTable4(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9);
        dynamic IsFlatPatternView();
        dynamic UseParentScale { get; set; }
    }
    public partial interface InterferenceDetectionMgr
    {
        dynamic Done();
        int GetInterferenceCount();
        dynamic GetInterferences();
        dynamic IncludeMultibodyPartInterferences { get; set; }
        dynamic TreatCoincidenceAsInterference { get; set; }
    }
    public partial interface MathPoint
    {
        dynamic ArrayData { get; set; }
        dynamic MultiplyTransform(object p0);
    }
    public partial interface MathUtility
    {
        dynamic CreatePoint(object p0);
        dynamic CreateVector(object p0);
    }
    public partial interface MathVector
    {
        dynamic ArrayData { get; set; }
        dynamic MultiplyTransform(object p0);
    }
    public partial interface ModelView
    {
        dynamic GraphicsRedraw(object p0);
        dynamic Orientation3 { get; set; }
        dynamic Scale2 { get; set; }
    }
    public partial interface Note
    {
        dynamic GetAnnotation();
        string GetName();
        dynamic IsAttached();
    }
    public partial interface SketchArc
    {
        dynamic GetCenterPoint2();
        double GetRadius();
        int IsCircle();
    }
    public partial interface ISketchManager
    {
        dynamic AddToDB { get; set; }
        dynamic CreateArc(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9);
        dynamic CreateCenterRectangle(object p0, object p1, object p2, object p3, object p4, object p5);
        dynamic CreateCircle(object p0, object p1, object p2, object p3, object p4, object p5);
        dynamic CreateLine(object p0, object p1, object p2, object p3, object p4, object p5);
        dynamic CreateSketchSlot(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13);
        bool DisplayWhenAdded { get; set; }
        dynamic InsertSketch(object p0);
        bool SketchUseEdge(object p0);
    }
    public partial interface SketchPoint
    {
        dynamic X { get; set; }
        double Y { get; set; }
        double Z { get; set; }
    }
    public partial interface ThreadFeatureData
    {
        dynamic BlindDepth { get; set; }
        dynamic Diameter { get; set; }
        dynamic DiameterOverride { get; set; }
        dynamic Edge { get; set; }
        dynamic EndCondition { get; set; }
        dynamic InitializeThreadData();
        dynamic MaintainThreadLength { get; set; }
        dynamic MirrorProfile { get; set; }
        dynamic MultipleStart { get; set; }
        dynamic NumberOfStarts { get; set; }
        dynamic Offset { get; set; }
        dynamic Pitch { get; set; }
        bool PitchOverride { get; set; }
        dynamic Revolutions { get; set; }
        dynamic RightHanded { get; set; }
        dynamic Size { get; set; }
        dynamic ThreadMethod { get; set; }
        dynamic ThreadStartAngle { get; set; }
        dynamic TrimEndFace { get; set; }
        dynamic TrimStartFace { get; set; }
        dynamic Type { get; set; }
    }
}
