// Stand-in for SolidWorks: the swconst enumerations the add-in uses.
namespace SolidWorks.Interop.swconst
{
    public enum swDocumentTypes_e { swDocNONE = 0, swDocPART = 1, swDocASSEMBLY = 2, swDocDRAWING = 3 }
    public enum swOpenDocOptions_e { swOpenDocOptions_Silent = 1, swOpenDocOptions_ReadOnly = 2, swOpenDocOptions_LoadLightweight = 128 }
    public enum swCustomInfoType_e { swCustomInfoUnknown = 0, swCustomInfoText = 30, swCustomInfoDate = 64, swCustomInfoNumber = 3, swCustomInfoDouble = 5, swCustomInfoYesOrNo = 11 }
    public enum swCustomPropertyAddOption_e { swCustomPropertyOnlyIfNew = 0, swCustomPropertyDeleteAndAdd = 1, swCustomPropertyReplaceValue = 2 }
    public enum swComponentSuppressionState_e { swComponentSuppressed = 0, swComponentLightweight = 1, swComponentFullyResolved = 2, swComponentResolved = 3 }
    public enum swSaveAsOptions_e { swSaveAsOptions_Silent = 1, swSaveAsOptions_Copy = 2, swSaveAsOptions_OverrideSaveEmodel = 1048576 }
    public enum swSaveAsVersion_e { swSaveAsCurrentVersion = 0 }
    public enum swSelectType_e { swSelNOTHING = 0, swSelEDGES = 1, swSelFACES = 2, swSelVERTICES = 3, swSelSKETCHES = 9, swSelCOMPONENTS = 20, swSelBODYFEATURES = 22 }
    public enum swDocTemplateTypes_e { swDocTemplateTypeNONE = 0, swDocTemplateTypePART = 1, swDocTemplateTypeASSEMBLY = 2, swDocTemplateTypeDRAWING = 3 }
    public enum swBodyType_e { swAllBodies = -1, swSolidBody = 0, swSheetBody = 1 }
    public enum swFeatMgrPane_e { swFeatMgrPaneTop = 0, swFeatMgrPaneBottom = 1, swFeatMgrPaneTopHidden = 2, swFeatMgrPaneBottomHidden = 3 }
    public enum swTreeControlItemType_e { swFeatureManagerItem_Unsupported = 0, swFeatureManagerItem_Feature = 1, swFeatureManagerItem_Component = 2 }
    public enum swRebuildOnActivation_e { swUserDecision = 0, swDontRebuildActiveDoc = 1, swRebuildActiveDoc = 2 }
    public enum swInConfigurationOpts_e { swConfigPropertySuppressFeatures = 0, swThisConfiguration = 1, swAllConfiguration = 2, swSpecifyConfiguration = 3 }
    public enum swFeatureSuppressionAction_e { swSuppressFeature = 0, swUnSuppressFeature = 1, swUnSuppressDependent = 2 }
    public enum swUserPreferenceStringValue_e { swFileLocationsDocumentTemplates = 0, swDefaultTemplatePart = 8, swDefaultTemplateAssembly = 9, swDefaultTemplateDrawing = 10 }
    public enum swDwgPaperSizes_e { swDwgPaperAsize = 0, swDwgPaperA4size = 6, swDwgPaperA3size = 7, swDwgPaperA2size = 8, swDwgPaperA1size = 9, swDwgPaperA0size = 10, swDwgPapersUserDefined = 11 }
    public enum swExportDataFileType_e { swExportPdfData = 1 }
    public enum swExportDataSheetsToExport_e { swExportData_ExportCurrentSheet = 1, swExportData_ExportAllSheets = 2, swExportData_ExportSpecifiedSheets = 3 }
    public enum swStandardViews_e { swFrontView = 1, swBackView = 2, swLeftView = 3, swRightView = 4, swTopView = 5, swBottomView = 6, swIsometricView = 7, swTrimetricView = 8, swDimetricView = 9 }
    public enum swPublishTo3DPDFError_e { swPublishTo3DPDFError_NoError = 0, swPublishTo3DPDFError_InvalidFilePath = 1, swPublishTo3DPDFError_ThemeNotInitialized = 2, swPublishTo3DPDFError_LicenseUnavailable = 3, swPublishTo3DPDFError_NoPublishableDataFound = 4 }
    /// <summary>Toggles are passed as plain numbers by the add-in (see sw-surface notes); no named member is used.</summary>
    public enum swUserPreferenceToggle_e { }
    public enum swImportModelItemsSource_e { swImportModelItemsFromEntireModel = 0, swImportModelItemsFromSelectedComponent = 1, swImportModelItemsFromSelectedFeature = 2 }
    public enum swUserPreferenceOption_e { swDetailingNoOptionSpecified = 0 }
    public enum swToolboxPartType_e { swNotAToolboxPart = 0, swToolboxStandardPart = 1, swToolboxCopiedPart = 2 }
    public enum swLengthUnit_e { swMM = 0, swCM = 1, swMETER = 2, swINCHES = 3, swFEET = 4, swFEETINCHES = 5, swMICRON = 8, swMIL = 9 }
}
