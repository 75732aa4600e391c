// Stand-in for SolidWorks: members the agent calls that the stand-in does not model. Each reports that
// SolidWorks did nothing (null, false, 0, out values at their defaults), as a call SolidWorks refused would.
namespace SolidWorks.StandIn
{
    using SolidWorks.Interop.sldworks;
    public partial class AssemblyDocument
    {
        /// <summary>
        /// SolidWorks inserts the component and returns it; here nothing is added and the result is
        /// a null dynamic, so any member call on it throws RuntimeBinderException rather than
        /// NullReferenceException.
        /// </summary>
        dynamic SolidWorks.Interop.sldworks.IAssemblyDoc.AddComponent5(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IAssemblyDoc.AddMate5(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13, out int p14) { p14 = default; return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IAssemblyDoc.EditAssembly() { return default(dynamic); }
        /// <summary>
        /// The information code passed by ref keeps whatever value the caller put in, since this
        /// body never writes it, while SolidWorks sets it on return.
        /// </summary>
        int SolidWorks.Interop.sldworks.IAssemblyDoc.EditPart2(object p0, object p1, ref int p2) { return default(int); }
        dynamic SolidWorks.Interop.sldworks.IAssemblyDoc.FixComponent() { return default(dynamic); }
        /// <summary>
        /// The setter drops the value, so reading the manager back after setting it still gives
        /// null.
        /// </summary>
        dynamic SolidWorks.Interop.sldworks.IAssemblyDoc.InterferenceDetectionManager { get => default(dynamic); set { } }
        bool SolidWorks.Interop.sldworks.IAssemblyDoc.ReplaceComponents2(object p0, object p1, object p2, object p3, object p4) { return default(bool); }
        dynamic SolidWorks.Interop.sldworks.IAssemblyDoc.UnfixComponent() { return default(dynamic); }
    }
    public partial class BodyImpl
    {
        dynamic SolidWorks.Interop.sldworks.IBody2.Check3 { get => default(dynamic); set { } }
        dynamic SolidWorks.Interop.sldworks.IBody2.GetEdges() { return default(dynamic); }
        bool SolidWorks.Interop.sldworks.IBody2.GetExtremePoint(object p0, object p1, object p2, out double p3, out double p4, out double p5) { p3 = default; p4 = default; p5 = default; return default(bool); }
        dynamic SolidWorks.Interop.sldworks.IBody2.GetMassProperties(object p0) { return default(dynamic); }
        bool SolidWorks.Interop.sldworks.IBody2.Select2(object p0, object p1) { return default(bool); }
    }
    public partial class ComponentImpl
    {
        dynamic SolidWorks.Interop.sldworks.IComponent2.GetCorresponding(object p0) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IComponent2.GetCorrespondingEntity(object p0) { return default(dynamic); }
        bool SolidWorks.Interop.sldworks.IComponent2.Select2(object p0, object p1) { return default(bool); }
    }
    public partial class DisplayDimensionImpl
    {
        dynamic SolidWorks.Interop.sldworks.IDimension.SetSystemValue3(object p0, object p1, object p2) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IAnnotation.SetLeader3(object p0, object p1, object p2, object p3, object p4, object p5) { return default(dynamic); }
    }
    public partial class DrawingDocument
    {
        bool SolidWorks.Interop.sldworks.IDrawingDoc.ActivateView(object p0) { return default(bool); }
        dynamic SolidWorks.Interop.sldworks.IDrawingDoc.CreateUnfoldedViewAt3(object p0, object p1, object p2, object p3) { return default(dynamic); }
        bool SolidWorks.Interop.sldworks.IDrawingDoc.NewSheet2(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8) { return default(bool); }
    }
    public partial class FaceImpl
    {
        /// <summary>
        /// No iso-parameter curve is built: the result is null and the UV value passed by ref comes
        /// back as the caller sent it.
        /// </summary>
        Curve ISurface.MakeIsoCurve2(bool UorV, ref double UvValue) { return null; }
        dynamic SolidWorks.Interop.sldworks.IFace2.GetFirstLoop() { return default(dynamic); }
        /// <summary>
        /// SolidWorks returns the loop count as an int; here the dynamic null cannot convert to
        /// int, so assigning the result to an int variable throws RuntimeBinderException instead of
        /// giving a count.
        /// </summary>
        dynamic SolidWorks.Interop.sldworks.IFace2.GetLoopCount() { return default(dynamic); }
    }
    public partial class FeatureImpl
    {
        dynamic SolidWorks.Interop.sldworks.IFeature.GetAffectedFaces() { return default(dynamic); }
        bool SolidWorks.Interop.sldworks.IFeature.GetBox(ref object p0) { return default(bool); }
        /// <summary>
        /// The error code comes back as a null dynamic and the warning flag as false, so code that
        /// converts the result to int throws RuntimeBinderException, unlike SolidWorks, which
        /// returns an int.
        /// </summary>
        dynamic SolidWorks.Interop.sldworks.IFeature.GetErrorCode2(out bool p0) { p0 = default; return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeature.GetOwnerFeature() { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeature.GetParents() { return default(dynamic); }
    }
    public partial class FeatureManagerImpl
    {
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.CreateDefinition(object p0) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.CreateFeature(object p0) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.FeatureBossThicken(object p0, object p1, object p2, object p3, object p4, object p5, object p6) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.FeatureCircularPattern5(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.FeatureCut4(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13, object p14, object p15, object p16, object p17, object p18, object p19, object p20, object p21, object p22, object p23, object p24, object p25, object p26, object p27 = null, object p28 = null, object p29 = null, object p30 = null, object p31 = null, object p32 = null) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.FeatureExtruRefSurface3(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13, object p14, object p15, object p16, object p17, object p18, object p19, object p20, object p21) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.FeatureFillet3(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.FeatureLinearPattern5(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13, object p14, object p15, object p16, object p17, object p18, object p19, object p20, object p21) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.FeatureRevolve2(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13, object p14, object p15, object p16, object p17, object p18, object p19) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.HoleWizard5(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13, object p14, object p15, object p16, object p17, object p18, object p19, object p20, object p21, object p22, object p23, object p24, object p25, object p26) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.InsertCombineFeature(object p0, object p1, object p2) { return default(dynamic); }
        bool SolidWorks.Interop.sldworks.IFeatureManager.InsertConvertToSheetMetal2(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9) { return default(bool); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.InsertCosmeticThread2(object p0, object p1, object p2, object p3) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.InsertCutBlend(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.InsertCutSwept5(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13, object p14, object p15, object p16, object p17, object p18, object p19, object p20, object p21) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.InsertDeleteBody2(object p0) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.InsertFeatureChamfer(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.InsertFillSurface(object p0) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.InsertMirrorFeature2(object p0, object p1, object p2, object p3, object p4) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.InsertMoveCopyBody2(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.InsertMoveFace3(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.InsertMultiFaceDraft(object p0, object p1, object p2, object p3, object p4, object p5) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.InsertNetBlend2(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13, object p14, object p15, object p16, object p17, object p18, object p19, object p20) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.InsertProtrusionBlend2(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13, object p14, object p15, object p16, object p17) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.InsertProtrusionSwept4(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13, object p14, object p15, object p16, object p17, object p18, object p19) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.InsertRefPlane(object p0, object p1, object p2, object p3, object p4, object p5) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.InsertReferencePoint(object p0, object p1, object p2, object p3) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.InsertRevolvedRefSurface(object p0, object p1, object p2, object p3) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.InsertRuledSurfaceFromEdge2(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.InsertSewRefSurface(object p0, object p1, object p2, object p3, object p4) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.InsertSheetMetalBaseFlange2(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13, object p14, object p15, object p16, object p17, object p18) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.InsertSheetMetalEdgeFlange2(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.InsertSheetMetalHem2(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13, object p14, object p15) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.InsertSweepSurface3(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.PostSplitBody2(object p0, object p1, object p2, object p3, object p4) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.PreSplitBody2() { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IFeatureManager.SimpleHole2(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13, object p14, object p15, object p16, object p17, object p18, object p19, object p20, object p21, object p22) { return default(dynamic); }
    }
    public partial class ModelDocExtensionImpl
    {
        dynamic SolidWorks.Interop.sldworks.IModelDocExtension.DeleteSelection2(object p0) { return default(dynamic); }
        bool SolidWorks.Interop.sldworks.IModelDocExtension.FinishRecordingUndoObject2(object p0, object p1) { return default(bool); }
        /// <summary>
        /// The object comes back null and the out status as 0 for every persistent reference, even
        /// one that another member returned.
        /// </summary>
        dynamic SolidWorks.Interop.sldworks.IModelDocExtension.GetObjectByPersistReference3(object p0, out int p1) { p1 = default; return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IModelDocExtension.GetPersistReference3(object p0) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IModelDocExtension.GetTemplateSheetMetal() { return default(dynamic); }
        /// <summary>
        /// No file is written and the call reports false; the error and warning codes passed by ref
        /// keep the caller's values, unlike SolidWorks, which writes them, so code that checks only
        /// those codes sees whatever it started with.
        /// </summary>
        bool SolidWorks.Interop.sldworks.IModelDocExtension.SaveAs2(object p0, object p1, object p2, object p3, object p4, object p5, ref int p6, ref int p7) { return default(bool); }
        dynamic SolidWorks.Interop.sldworks.IModelDocExtension.SelectByRay(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9, object p10) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IModelDocExtension.StartRecordingUndoObject() { return default(dynamic); }
    }
    public partial class ModelDocument
    {
        dynamic SolidWorks.Interop.sldworks.IModelDoc2.ActiveView { get => default(dynamic); set { } }
        dynamic SolidWorks.Interop.sldworks.IModelDoc2.AddDiameterDimension2(object p0, object p1, object p2) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IModelDoc2.AddDimension2(object p0, object p1, object p2) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IModelDoc2.AddHorizontalDimension2(object p0, object p1, object p2) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IModelDoc2.AddRadialDimension2(object p0, object p1, object p2) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IModelDoc2.AddVerticalDimension2(object p0, object p1, object p2) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IModelDoc2.BlankRefGeom() { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IModelDoc2.BlankSketch() { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IModelDoc2.EditDelete() { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IModelDoc2.EditSketch() { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IModelDoc2.EditUndo2(object p0) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IModelDoc2.GetActiveSketch2() { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IModelDoc2.GetEquationMgr() { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IModelDoc2.GetNext() { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IModelDoc2.GetStandardViewRotation(object p0) { return default(dynamic); }
        int SolidWorks.Interop.sldworks.IModelDoc2.GetUserPreferenceIntegerValue(object p0) { return default(int); }
        dynamic SolidWorks.Interop.sldworks.IModelDoc2.HideFeatureDimensions() { return default(dynamic); }
        bool SolidWorks.Interop.sldworks.IModelDoc2.InsertAxis() { return default(bool); }
        bool SolidWorks.Interop.sldworks.IModelDoc2.InsertAxis2(object p0) { return default(bool); }
        bool SolidWorks.Interop.sldworks.IModelDoc2.InsertDeleteFace2(object p0) { return default(bool); }
        dynamic SolidWorks.Interop.sldworks.IModelDoc2.InsertDome(object p0, object p1, object p2) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IModelDoc2.InsertExtendSurface(object p0, object p1, object p2) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IModelDoc2.InsertFeatureReplaceFace() { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IModelDoc2.InsertFeatureShell(object p0, object p1) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IModelDoc2.InsertHelix(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IModelDoc2.InsertNote(object p0) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IModelDoc2.InsertOffsetSurface(object p0, object p1) { return default(dynamic); }
        bool SolidWorks.Interop.sldworks.IModelDoc2.InsertPlanarRefSurface() { return default(bool); }
        dynamic SolidWorks.Interop.sldworks.IModelDoc2.InsertRib2(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IModelDoc2.InsertSketch2(object p0) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IModelDoc2.InsertSketchForEdgeFlange(object p0, object p1, object p2) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IModelDoc2.Parameter(object p0) { return default(dynamic); }
        /// <summary>
        /// SolidWorks returns a bool here; this null dynamic throws RuntimeBinderException when
        /// used as a condition or assigned to a bool, and the preference is left unchanged.
        /// </summary>
        dynamic SolidWorks.Interop.sldworks.IModelDoc2.SetUserPreferenceIntegerValue(object p0, object p1) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IModelDoc2.SketchAddConstraints(object p0) { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IModelDoc2.SketchMirror() { return default(dynamic); }
        bool SolidWorks.Interop.sldworks.IModelDoc2.SketchOffsetEntities2(object p0, object p1, object p2) { return default(bool); }
    }
    public partial class PartDocument
    {
        bool SolidWorks.Interop.sldworks.IPartDoc.ExportToDWG(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8) { return default(bool); }
    }
    public partial class SelectionMgrImpl
    {
        dynamic SolidWorks.Interop.sldworks.ISelectionMgr.CreateSelectData() { return default(dynamic); }
        bool SolidWorks.Interop.sldworks.ISelectionMgr.SetSelectedObjectMark(object p0, object p1, object p2) { return default(bool); }
    }
    public partial class SheetImpl
    {
        bool SolidWorks.Interop.sldworks.ISheet.SetScale(object p0, object p1, object p2, object p3) { return default(bool); }
    }
    public partial class SheetMetalFeatureDataImpl
    {
        bool SolidWorks.Interop.sldworks.ISheetMetalFeatureData.AccessSelections(object p0, object p1) { return default(bool); }
        dynamic SolidWorks.Interop.sldworks.ISheetMetalFeatureData.GetCustomBendAllowance() { return default(dynamic); }
        int SolidWorks.Interop.sldworks.ISheetMetalFeatureData.GetOverrideDefaultParameter2(object p0, out bool p1) { p1 = default; return default(int); }
        dynamic SolidWorks.Interop.sldworks.ISheetMetalFeatureData.ReleaseSelectionAccess() { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.ISheetMetalFeatureData.SetCustomBendAllowance(object p0) { return default(dynamic); }
        int SolidWorks.Interop.sldworks.ISheetMetalFeatureData.SetOverrideDefaultParameter2(object p0, object p1) { return default(int); }
        dynamic SolidWorks.Interop.sldworks.ISheetMetalFeatureData.UseMaterialSheetMetalParameters { get => default(dynamic); set { } }
    }
    public partial class ViewImpl
    {
        bool SolidWorks.Interop.sldworks.IView.AutoInsertCenterMarks2(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9) { return default(bool); }
        /// <summary>
        /// Gives 0 whatever the view holds, so code that counts center marks after inserting them
        /// sees none.
        /// </summary>
        int SolidWorks.Interop.sldworks.IView.GetCenterMarkCount() { return default(int); }
        /// <summary>
        /// No BOM table is added to the view; the null dynamic result throws RuntimeBinderException
        /// on any member access.
        /// </summary>
        dynamic SolidWorks.Interop.sldworks.IView.InsertBomTable4(object p0, object p1, object p2, object p3, object p4, object p5, object p6, object p7, object p8, object p9) { return default(dynamic); }
        /// <summary>
        /// SolidWorks answers true or false; this null dynamic throws RuntimeBinderException when
        /// tested in an if or converted to bool.
        /// </summary>
        dynamic SolidWorks.Interop.sldworks.IView.IsFlatPatternView() { return default(dynamic); }
        dynamic SolidWorks.Interop.sldworks.IView.UseParentScale { get => default(dynamic); set { } }
    }
}
namespace SolidWorks.Interop.sldworks
{
    using SolidWorks.Interop.sldworks;
    public partial class SldWorksClass
    {
        /// <summary>
        /// SolidWorks returns the paths of its material databases; this gives null, so enumerating
        /// the result fails.
        /// </summary>
        dynamic SolidWorks.Interop.sldworks.ISldWorks.GetMaterialDatabases() { return default(dynamic); }
        /// <summary>
        /// No math utility exists here, so creating points, vectors or transforms through the
        /// result throws RuntimeBinderException on the first call.
        /// </summary>
        dynamic SolidWorks.Interop.sldworks.ISldWorks.GetMathUtility() { return default(dynamic); }
        /// <summary>
        /// Gives false for every preference id, whatever value an earlier call tried to set,
        /// because the setter below stores nothing.
        /// </summary>
        bool SolidWorks.Interop.sldworks.ISldWorks.GetUserPreferenceToggle(object p0) { return default(bool); }
        dynamic SolidWorks.Interop.sldworks.ISldWorks.SetUserPreferenceToggle(object p0, object p1) { return default(dynamic); }
    }
}
