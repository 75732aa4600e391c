// Stand-in for SolidWorks: interop-shaped interfaces (SolidWorks.Interop.sldworks), only the members the add-in calls.
namespace SolidWorks.Interop.sldworks
{
    public interface ISldWorks
    {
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
    public interface SldWorks : ISldWorks { }

    public interface ICommandManager { }
    public interface CommandManager : ICommandManager { }

    public interface ITaskpaneView
    {
        object AddControl(string progId, string licenseKey);
        object GetControl();
        bool DeleteView();
    }
    public interface TaskpaneView : ITaskpaneView { }

    public interface IModelDoc2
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
    public interface ModelDoc2 : IModelDoc2 { }

    public interface IPartDoc
    {
        string GetMaterialPropertyName2(string configName, out string database);
        void SetMaterialPropertyName2(string configName, string database, string name);
        object GetPartBox(bool exact);
        object GetBodies2(int bodyType, bool visibleOnly);
        bool ExportToDWG2(string filePath, string modelName, int action, bool exportToSingleFile, object alignment, bool isXDirFlipped, bool isYDirFlipped, int sheetMetalOptions, object views);
    }
    public interface PartDoc : IPartDoc { }

    public interface IAssemblyDoc
    {
        object GetComponents(bool toplevelOnly);
        object GetComponentByName(string compName);
        bool ResolveAllLightWeightComponents(bool warnUser);
        bool ForceRebuild2(bool topOnly);
    }
    public interface AssemblyDoc : IAssemblyDoc { }

    public interface IDrawingDoc
    {
        object GetSheetNames();
        bool ActivateSheet(string name);
        object GetCurrentSheet();
        View CreateDrawViewFromModelView3(string modelName, string viewName, double locX, double locY, double locZ);
        object GetFirstView();
        object InsertModelAnnotations3(int source, int types, bool allViews, bool duplicateDims, bool hiddenFeatureDims, bool usePlacementInSketch);
        object InsertModelAnnotations4(int source, int types, bool allViews, bool duplicateDims, bool hiddenFeatureDims, bool usePlacementInSketch, bool hiddenSketchDims, bool hiddenAnnotations);
    }
    public interface DrawingDoc : IDrawingDoc { }

    public interface IModelDocExtension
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
    public interface Callout { }
    public interface ModelDocExtension : IModelDocExtension { }

    public interface ICustomPropertyManager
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
    public interface CustomPropertyManager : ICustomPropertyManager { }

    public interface IConfiguration
    {
        string Name { get; set; }
        string Description { get; set; }
        string AlternateName { get; set; }
        int BOMPartNoSource { get; set; }
        object GetParent();
        Component2 GetRootComponent3(bool resolve);
    }
    public interface Configuration : IConfiguration { }

    public interface IConfigurationManager
    {
        Configuration ActiveConfiguration { get; }
    }
    public interface ConfigurationManager : IConfigurationManager { }

    public interface IComponent2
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

    public interface IMathTransform
    {
        object ArrayData { get; set; }
    }
    public interface MathTransform : IMathTransform { }
    public interface Component2 : IComponent2 { }
}

namespace SolidWorks.Interop.sldworks
{
    public interface IFeature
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
    public interface Feature : IFeature { }

    public interface IDisplayDimension
    {
        string GetText(int whichText);
        string GetLinkedText();
        string GetLowerText();
        bool SetUnits(bool useDoc, int uType, int fractBase, int fractDenom, bool roundToFraction);
        bool IsHoleCallout();
        object GetNext5();
        string GetNameForSelection();
        object GetDimension2(int index);
        object GetAnnotation();
    }
    public interface DisplayDimension : IDisplayDimension { }

    public interface IDimension
    {
        string Name { get; set; }
        string FullName { get; }
        double SystemValue { get; set; }
    }
    public interface Dimension : IDimension { }

    public interface IAnnotation
    {
        int Visible { get; set; }
    }
    public interface Annotation : IAnnotation { }
    public interface ISelectionMgr
    {
        int GetSelectedObjectCount2(int mark);
        int GetSelectedObjectType3(int index, int mark);
        object GetSelectedObject6(int index, int mark);
        object GetSelectedObjectsComponent4(int index, int mark);
    }
    public interface SelectionMgr : ISelectionMgr { }

    public interface IMassProperty
    {
        bool UseSystemUnits { get; set; }
        double Mass { get; }
        double Volume { get; }
        double SurfaceArea { get; }
        double Density { get; }
        object CenterOfMass { get; }
    }
    public interface MassProperty : IMassProperty { }

    public interface IEntity
    {
        bool Select4(bool append, SelectData data);
    }
    public interface Entity : IEntity { }
    public interface ISelectData { int Mark { get; set; } }
    public interface SelectData : ISelectData { }

    public interface IFace2
    {
        double GetArea();
        object Normal { get; }
        object GetSurface();
        object GetBody();
        object GetFeature();
        object GetBox();
    }
    public interface Face2 : IFace2 { }

    public interface ISurface
    {
        bool IsPlane();
        bool IsCylinder();
        bool IsCone();
        bool IsSphere();
        bool IsTorus();
        object PlaneParams { get; }
        object CylinderParams { get; }
    }
    public interface Surface : ISurface { }
    public interface ISketch { }
    public interface Sketch : ISketch { }
    public interface IBody2
    {
        string Name { get; set; }
        object GetFaces();
        int GetFaceCount();
        object GetBodyBox();
    }
    public interface Body2 : IBody2 { }
}

namespace SolidWorks.Interop.sldworks
{
    public interface IFeatureManager
    {
        TreeControlItem GetFeatureTreeRootItem2(int whichPane);
    }
    public interface FeatureManager : IFeatureManager { }

    public interface ITreeControlItem
    {
        int ObjectType { get; }
        object Object { get; }
        string Text { get; }
        TreeControlItem GetFirstChild();
        TreeControlItem GetNext();
    }
    public interface TreeControlItem : ITreeControlItem { }
}

namespace SolidWorks.Interop.sldworks
{
    public interface ISheetMetalFeatureData
    {
        double Thickness { get; set; }
        double BendRadius { get; set; }
    }
    public interface SheetMetalFeatureData : ISheetMetalFeatureData { }
}

namespace SolidWorks.Interop.sldworks
{
    public interface ISheet
    {
        string GetName();
        string GetTemplateName();
    }
    public interface Sheet : ISheet { }

    public interface IView
    {
        string Name { get; set; }
        object GetNextView();
        string GetReferencedModelName();
        string GetOrientationName();
        string ReferencedConfiguration { get; set; }
        object ScaleRatio { get; set; }
        double ScaleDecimal { get; set; }
        object Position { get; set; }
        bool UseSheetScale { get; set; }
        DisplayDimension GetFirstDisplayDimension5();
    }
    public interface View : IView { }

    public interface IExportPdfData
    {
        bool ExportAs3D { get; set; }
        bool SetSheets(int which, object sheets);
    }
    public interface ExportPdfData : IExportPdfData { }

    public interface IMBD3DPdfData
    {
        string FilePath { get; set; }
        string ThemeName { get; set; }
        bool ViewPdfAfterSaving { get; set; }
        bool SetStandardViews(object views);
    }
    public interface MBD3DPdfData : IMBD3DPdfData { }
}
