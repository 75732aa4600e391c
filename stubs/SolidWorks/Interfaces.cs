// Stand-in for SolidWorks: interop-shaped interfaces (SolidWorks.Interop.sldworks), only the members the add-in calls.
namespace SolidWorks.Interop.sldworks
{
    public partial interface ISldWorks
    {
        /// <summary>
        /// Unlike the SolidWorks interop assembly, these interfaces carry no COM import, GUID or
        /// coclass attributes. A live SolidWorks object therefore cannot be cast to them, and `new
        /// SldWorks()` does not compile. Only classes written in this program can implement them.
        /// </summary>
        object ActiveDoc { get; }
        bool Visible { get; set; }
        bool CommandInProgress { get; set; }
        bool DocumentVisible(bool visible, int type);
        bool SetAddinCallbackInfo(int module, object callback, int cookie);
        CommandManager GetCommandManager(int cookie);
        TaskpaneView CreateTaskpaneView3(object bitmaps, string toolTip);
        ModelDoc2 OpenDoc6(string fileName, int type, int options, string configuration, ref int errors, ref int warnings);
        object GetDocuments();
        object GetFirstDocument();
        ModelDoc2 GetOpenDocumentByName(string documentName);
        ModelDoc2 ActivateDoc3(string name, bool useUserPreferences, int option, ref int errors);
        bool CloseDoc(string name);
        string RevisionNumber();
        string GetUserPreferenceStringValue(int userPreference);
        object NewDocument(string templateName, int paperSize, double width, double height);
        object ActivateDoc2(string name, bool silent, ref int errors);
        ModelDoc2 IActivateDoc3(string name, bool useUserPreferences, ref int errors);
        object GetExportFileData(int fileType);
        string GetExecutablePath();
    }
    public partial interface SldWorks : ISldWorks { }

    public partial interface ICommandManager { }
    public partial interface CommandManager : ICommandManager { }

    public partial interface ITaskpaneView
    {
        object AddControl(string progId, string licenseKey);
        object GetControl();
        bool DeleteView();
    }
    public partial interface TaskpaneView : ITaskpaneView { }

    public partial interface IModelDoc2
    {
        string GetPathName();
        string GetTitle();
        int GetType();
        object GetConfigurationNames();
        Configuration GetActiveConfiguration();
        object SelectionManager { get; }
        object FirstFeature();
        FeatureManager FeatureManager { get; }
        bool EditUnsuppress2();
        bool SaveBMP(string fileName, int width, int height);
        object GetModelViewNames();
        object GetUnits();
        bool SetUnits(short unitType, short fractBase, short fractDenom, short sigDigits, bool roundToFraction);
        int LengthUnit { get; set; }
        bool SetUserPreferenceToggle(int userPreferenceValue, bool onFlag);
        void ShowNamedView2(string viewName, int viewId);
        void ViewZoomtofit2();
        bool EditSuppress2();
        Configuration IGetActiveConfiguration();
        object GetConfigurationByName(string name);
        bool ShowConfiguration2(string name);
        ConfigurationManager ConfigurationManager { get; }
        ModelDocExtension Extension { get; }
        bool GetSaveFlag();
        bool Save3(int options, ref int errors, ref int warnings);
        bool EditRebuild3();
        bool ForceRebuild3(bool topOnly);
        void ClearSelection2(bool all);
        void GraphicsRedraw2();
    }
    public partial interface ModelDoc2 : IModelDoc2 { }

    public partial interface IPartDoc
    {
        string GetMaterialPropertyName2(string configName, out string database);
        void SetMaterialPropertyName2(string configName, string database, string name);
        object GetPartBox(bool exact);
        object GetBodies2(int bodyType, bool visibleOnly);
        bool ExportToDWG2(string filePath, string modelName, int action, bool exportToSingleFile, object alignment, bool isXDirFlipped, bool isYDirFlipped, int sheetMetalOptions, object views);
    }
    public partial interface PartDoc : IPartDoc { }

    public partial interface IAssemblyDoc
    {
        object GetComponents(bool toplevelOnly);
        object GetComponentByName(string compName);
        bool ResolveAllLightWeightComponents(bool warnUser);
        bool ForceRebuild2(bool topOnly);
    }
    public partial interface AssemblyDoc : IAssemblyDoc { }

    public partial interface IDrawingDoc
    {
        object GetSheetNames();
        bool ActivateSheet(string name);
        object GetCurrentSheet();
        View CreateDrawViewFromModelView3(string modelName, string viewName, double locX, double locY, double locZ);
        object GetFirstView();
        object InsertModelAnnotations3(int source, int types, bool allViews, bool duplicateDims, bool hiddenFeatureDims, bool usePlacementInSketch);
        object InsertModelAnnotations4(int source, int types, bool allViews, bool duplicateDims, bool hiddenFeatureDims, bool usePlacementInSketch, bool hiddenSketchDims, bool hiddenAnnotations);
    }
    public partial interface DrawingDoc : IDrawingDoc { }

    public partial interface IModelDocExtension
    {
        CustomPropertyManager get_CustomPropertyManager(string configName);
        bool SaveAs(string name, int version, int options, object exportData, ref int errors, ref int warnings);
        MassProperty CreateMassProperty();
        object GetMBD3DPdfData();
        bool SaveAs3(string name, int version, int options, object exportData, object advancedSaveAsOptions, ref int errors, ref int warnings);
        bool SetUserPreferenceToggle(int userPreference, int userPreferenceOption, bool value);
        int ToolboxPartType { get; }
        int PublishTo3DPDF(object data);
        bool SelectByID2(string name, string type, double x, double y, double z, bool append, int mark, Callout callout, int selectOption);
    }
    public partial interface Callout { }
    public partial interface ModelDocExtension : IModelDocExtension { }

    public partial interface ICustomPropertyManager
    {
        int Count { get; }
        int Add3(string fieldName, int fieldType, string fieldValue, int overwriteExisting);
        int Delete2(string fieldName);
        bool Get4(string fieldName, bool useCached, out string valOut, out string resolvedValOut);
        int Get5(string fieldName, bool useCached, out string valOut, out string resolvedValOut, out bool wasResolved);
        int Get6(string fieldName, bool useCached, out string valOut, out string resolvedValOut, out bool wasResolved, out bool linkToProperty);
        void Get2(string fieldName, out string valOut, out string resolvedValOut);
        int GetAll3(ref object propNames, ref object propTypes, ref object propValues, ref object resolved, ref object propLink);
        object GetNames();
    }
    public partial interface CustomPropertyManager : ICustomPropertyManager { }

    public partial interface IConfiguration
    {
        string Name { get; set; }
        string Description { get; set; }
        string AlternateName { get; set; }
        int BOMPartNoSource { get; set; }
        object GetParent();
        Component2 GetRootComponent3(bool resolve);
    }
    public partial interface Configuration : IConfiguration { }

    public partial interface IConfigurationManager
    {
        Configuration ActiveConfiguration { get; }
    }
    public partial interface ConfigurationManager : IConfigurationManager { }

    public partial interface IComponent2
    {
        string Name { get; set; }
        string Name2 { get; set; }
        string ReferencedConfiguration { get; set; }
        bool ExcludeFromBOM { get; set; }
        string GetPathName();
        object GetModelDoc2();
        object GetChildren();
        bool IsSuppressed();
        int GetSuppression();
        int GetSuppression2();
        int SetSuppression2(int state);
        bool IsVirtual { get; }
        bool IsRoot();
        bool IsFixed();
        string GetSelectByIDString();
        bool Select4(bool append, object data, bool showPopup);
        Feature FirstFeature();
        MathTransform Transform2 { get; set; }
        MathTransform GetTotalTransform(bool bReadOnly);
    }

    public partial interface IMathTransform
    {
        object ArrayData { get; set; }
    }
    public partial interface MathTransform : IMathTransform { }
    public partial interface Component2 : IComponent2 { }
}

namespace SolidWorks.Interop.sldworks
{
    public partial interface IFeature
    {
        string Name { get; set; }
        string GetTypeName();
        string GetTypeName2();
        object GetNextFeature();
        object GetFirstSubFeature();
        object GetNextSubFeature();
        object GetFirstDisplayDimension();
        object GetNextDisplayDimension(object displayDimension);
        object GetDefinition();
        object GetSpecificFeature2();
        bool ModifyDefinition(object data, object topDoc, object component);
        bool IsSuppressed();
        object IsSuppressed2(int config, object configNames);
        bool SetSuppression2(int suppressState, int config, object configNames);
        bool Select2(bool append, int mark);
        int GetErrorCode();
        object GetFaces();
    }
    public partial interface Feature : IFeature { }

    public partial interface IDisplayDimension
    {
        string GetText(int whichText);
        string GetLinkedText();
        string GetLowerText();
        bool SetUnits(bool useDoc, int uType, int fractBase, int fractDenom, bool roundToFraction);
        bool IsHoleCallout();
        object GetNext5();
        string GetNameForSelection();
        Dimension GetDimension2(int index);
        object GetAnnotation();
    }
    public partial interface DisplayDimension : IDisplayDimension { }

    public partial interface IDimension
    {
        string Name { get; set; }
        string FullName { get; }
        double SystemValue { get; set; }
    }
    public partial interface Dimension : IDimension { }

    public partial interface IAnnotation
    {
        int Visible { get; set; }
    }
    public partial interface Annotation : IAnnotation { }
    public partial interface ISelectionMgr
    {
        int GetSelectedObjectCount2(int mark);
        int GetSelectedObjectType3(int index, int mark);
        object GetSelectedObject6(int index, int mark);
        object GetSelectedObjectsComponent4(int index, int mark);
    }
    public partial interface SelectionMgr : ISelectionMgr { }

    public partial interface IMassProperty
    {
        bool UseSystemUnits { get; set; }
        double Mass { get; }
        double Volume { get; }
        double SurfaceArea { get; }
        double Density { get; }
        object CenterOfMass { get; }
    }
    public partial interface MassProperty : IMassProperty { }

    public partial interface IEntity
    {
        bool Select4(bool append, SelectData data);
    }
    public partial interface Entity : IEntity { }
    public partial interface ISelectData { int Mark { get; set; } }
    public partial interface SelectData : ISelectData { }

    public partial interface IFace2
    {
        double GetArea();
        object Normal { get; }
        object GetSurface();
        object GetBody();
        object GetFeature();
        object GetBox();
    }
    public partial interface Face2 : IFace2 { }

    public partial interface ISurface
    {
        bool IsPlane();
        bool IsCylinder();
        bool IsCone();
        bool IsSphere();
        bool IsTorus();
        object PlaneParams { get; }
        object CylinderParams { get; }
        Curve MakeIsoCurve2(bool UorV, ref double UvValue);
    }
    public partial interface Surface : ISurface { }
    public partial interface ISketch { }
    public partial interface Sketch : ISketch { }
    public partial interface IBody2
    {
        string Name { get; set; }
        object GetFaces();
        int GetFaceCount();
        object GetBodyBox();
        bool Select(bool append, int mark);
    }
    public partial interface Body2 : IBody2 { }
}

namespace SolidWorks.Interop.sldworks
{
    public partial interface IFeatureManager
    {
        TreeControlItem GetFeatureTreeRootItem2(int whichPane);
    }
    public partial interface FeatureManager : IFeatureManager { }

    public partial interface ITreeControlItem
    {
        int ObjectType { get; }
        object Object { get; }
        string Text { get; }
        TreeControlItem GetFirstChild();
        TreeControlItem GetNext();
    }
    public partial interface TreeControlItem : ITreeControlItem { }
}

namespace SolidWorks.Interop.sldworks
{
    public partial interface ISheetMetalFeatureData
    {
        double Thickness { get; set; }
        double BendRadius { get; set; }
    }
    public partial interface SheetMetalFeatureData : ISheetMetalFeatureData { }
}

namespace SolidWorks.Interop.sldworks
{
    public partial interface ISheet
    {
        string GetName();
        string GetTemplateName();
    }
    public partial interface Sheet : ISheet { }

    public partial interface IView
    {
        string Name { get; set; }
        object GetNextView();
        string GetReferencedModelName();
        string GetOrientationName();
        string ReferencedConfiguration { get; set; }
        object ScaleRatio { get; set; }
        double ScaleDecimal { get; set; }
        object Position { get; set; }
        int UseSheetScale { get; set; }
        DisplayDimension GetFirstDisplayDimension5();
    }
    public partial interface View : IView { }

    public partial interface IExportPdfData
    {
        bool ExportAs3D { get; set; }
        bool SetSheets(int which, object sheets);
    }
    public partial interface ExportPdfData : IExportPdfData { }

    public partial interface IMBD3DPdfData
    {
        string FilePath { get; set; }
        string ThemeName { get; set; }
        bool ViewPdfAfterSaving { get; set; }
        bool SetStandardViews(object views);
    }
    public partial interface MBD3DPdfData : IMBD3DPdfData { }
}

namespace SolidWorks.Interop.sldworks
{
    public partial interface ICurve { }
    public partial interface Curve : ICurve { }
    public partial interface IEdge { }
    public partial interface Edge : IEdge { }
    public partial interface ILoop2 { }
    public partial interface Loop2 : ILoop2 { }
    public partial interface ISketchSegment { }
    public partial interface SketchSegment : ISketchSegment { }
    public partial interface ISketchLine { }
    public partial interface SketchLine : ISketchLine { }
    public partial interface ThreadFeatureData { }
    public partial interface IEdgeFlangeFeatureData { }
    public partial interface ISketchManager { }
    public partial interface SketchManager : ISketchManager { }
    public partial interface CosmeticThreadFeatureData { }
    public partial interface HelixFeatureData { }
    public partial interface CustomBendAllowance { }
    public partial interface InterferenceDetectionMgr { }
    public partial interface CurveParamData { }
    public partial interface SketchPoint { }
    public partial interface ModelView { }
    public partial interface SketchArc { }
    public partial interface Note { }
    public partial interface MathUtility { }
    public partial interface FaultEntity { }
    public partial interface IChamferFeatureData2 { }
    public partial interface ChamferFeatureData { }
    public partial interface ExtrudeFeatureData2 { }
    public partial interface MathPoint { }
    public partial interface MathVector { }
    public partial interface EquationMgr { }
    public partial interface MassProperty2 { }
    public partial interface RefPlane { }
    public partial interface RefAxis { }
    public partial interface BomTableAnnotation { }
    public partial interface Mate2 { }
}
