// Stand-in for SolidWorks: the swconst enumerations the add-in uses.
namespace SolidWorks.Interop.swconst
{
    /// <summary>
    /// Each enum here declares only some of the members its SolidWorks counterpart has, so a member
    /// missing here does not exist in this stub, while SolidWorks defines it.
    /// </summary>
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
    public enum swAddComponentConfigOptions_e { swAddComponentConfigOptions_CurrentSelectedConfig = 0 }
    public enum swAddMateError_e { swAddMateError_NoError = 0 }
    public enum swBOMConfigurationAnchorType_e { swBOMConfigurationAnchor_TopLeft = 0 }
    public enum swBendAllowanceTypes_e { swBendAllowanceKFactor = 0 }
    public enum swBodyOperationType_e { SWBODYADD = 15901, SWBODYCUT = 15902, SWBODYINTERSECT = 15903 }
    public enum swBomType_e { swBomType_TopLevelOnly = 0, swBomType_PartsOnly = 1, swBomType_Indented = 2 }
    public enum swChamferType_e { swChamferAngleDistance = 0 }
    public enum swDeleteSelectionOptions_e { swDelete_Absorbed = 1, swDelete_Children = 2 }
    public enum swDwgTemplates_e { swDwgTemplateA4size = 0, swDwgTemplateA3size = 1, swDwgTemplateA2size = 2, swDwgTemplateA1size = 3, swDwgTemplateA0size = 4, swDwgTemplateCustom = 12 }
    /// <summary>
    /// swEndCondMidPlane is 2 in this stub, unlike SolidWorks, where 2 is swEndCondThroughNext and
    /// mid-plane is 6.
    /// </summary>
    public enum swEndConditions_e { swEndCondBlind = 0, swEndCondThroughAll = 1, swEndCondMidPlane = 2 }
    public enum swExportToDWG_e { swExportToDWG_ExportSheetMetal = 0 }
    public enum swFeatureChamferType_e { swFeatureChamferAngleDistance = 0 }
    public enum swFeatureError_e { swFeatureErrorNone = 0 }
    public enum swHelixDefinedBy_e { swHelixDefinedByHeightAndPitch = 2 }
    public enum swLeaderStyle_e { swNO_LEADER = 0 }
    public enum swMateAlign_e { swMateAlignALIGNED = 0, swMateAlignANTI_ALIGNED = 1, swMateAlignCLOSEST = 2 }
    /// <summary>
    /// The numbering differs from SolidWorks, where swMateCOINCIDENT is 0 and concentric is 1, so a
    /// raw integer taken from real code names a different mate here.
    /// </summary>
    public enum swMateType_e { swMateCONCENTRIC = 0, swMateDISTANCE = 1, swMateANGLE = 2, swMateLOCK = 3, swMatePARALLEL = 4, swMatePERPENDICULAR = 5, swMateTANGENT = 6 }
    public enum swMateWidthOptions_e { swMateWidth_Centered = 0 }
    public enum swRefPlaneReferenceConstraints_e { swRefPlaneReferenceConstraint_Distance = 1, swRefPlaneReferenceConstraint_OptionFlip = 2 }
    public enum swSelectOption_e { swSelectOptionDefault = 0 }
    public enum swSheetMetalFlangeDimensionOrigin_e { swFlangeOrigin_OuterVirtual_Sharp = 0 }
    public enum swSketchTrimChoice_e { swSketchTrimClosest = 0, swSketchTrimCorner = 1, swSketchTrimInside = 2, swSketchTrimOutside = 3 }
    public enum swSmTopHemLocation_e { swSmTopHemFromInside = 0, swSmTopHemFromOutside = 1 }
    public enum swSmTopHemType_e { swSmTopHemClosed = 0, swSmTopHemOpen = 1, swSmTopHemTeardrop = 2, swSmTopHemRolled = 3, swSmTopHemDouble = 4 }
    public enum swStartConditions_e { swStartSketchPlane = 0 }
    public enum swTangencyType_e { swTangencyNone = 0 }
    public enum swThinWallType_e { swThinWallOneDirection = 0 }
    public enum SheetMetalLimitTypeConstants { swSmLimitTypeNone = 0 }
    public enum swSuppressionError_e { swSuppressionBadComponent = 0, swSuppressionBadState = 1, swSuppressionChangeOk = 2 }
    public enum swReplaceComponentsConfiguration_e { swReplaceComponentsConfiguration_MatchName = 0, swReplaceComponentsConfiguration_ManuallySelect = 1 }
    public enum swAnnotationVisibilityState_e { swAnnotationVisible = 0, swAnnotationHidden = 1 }
}
