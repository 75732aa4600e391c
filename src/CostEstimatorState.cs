/*
 * Holds the persisted settings for cost estimates and quotes, the company block and the AI agent.
 * Every property carries [DataMember] and gets its default from an initializer; nested lists hang
 * off CostEstimatorSettings and a provider-keyed dictionary off AIAgentSettings. The default lists
 * come from two static factories called in the initializers, so each new settings object gets
 * lists of its own. If these types are read with DataContractSerializer, which skips constructors,
 * the initializers do not run and members missing from the stored data stay null, zero or false.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Windows.Forms;
using Color = System.Drawing.Color;
using Font = System.Drawing.Font;
using SolidWorks.Interop.sldworks;
using SWConst = SolidWorks.Interop.swconst;

namespace GarsaLor
{
    /// <summary>
    /// One material's prices, keyed by MaterialKey; FinishCostPerSquareMeter stays zero unless set,
    /// as in every default entry but GALVANIZADA.
    /// </summary>
    [DataContract]
    public sealed class CostMaterialRateSettings
    {
        [DataMember] public string MaterialKey { get; set; } = "";
        [DataMember] public double CostPerKg { get; set; } = 0.0;
        [DataMember] public double CostPerSquareMeter { get; set; } = 0.0;
        [DataMember] public double FinishCostPerSquareMeter { get; set; } = 0.0;
    }

    /// <summary>
    /// A customer catalog entry; the discount is a double defaulting to 0.0, while payment terms
    /// and lead time are free text.
    /// </summary>
    [DataContract]
    public sealed class CostCustomerSettings
    {
        [DataMember] public string Name { get; set; } = "";
        [DataMember] public string TaxId { get; set; } = "";
        [DataMember] public string ContactName { get; set; } = "";
        [DataMember] public string Email { get; set; } = "";
        [DataMember] public string Phone { get; set; } = "";
        [DataMember] public string Address { get; set; } = "";
        [DataMember] public double DefaultDiscountPercent { get; set; } = 0.0;
        [DataMember] public string DefaultPaymentTerms { get; set; } = "";
        [DataMember] public string DefaultDeliveryLeadTime { get; set; } = "";
    }

    /// <summary>
    /// A manual change to one row, carrying several identifying fields (SelectId, FilePath, Config,
    /// FileName, PartNumber) beside the purchased flag, unit price, group key and line discount;
    /// every member defaults to empty, false or zero.
    /// </summary>
    [DataContract]
    public sealed class CostManualRowOverrideSettings
    {
        [DataMember] public string SelectId { get; set; } = "";
        [DataMember] public string FilePath { get; set; } = "";
        [DataMember] public string Config { get; set; } = "";
        [DataMember] public string FileName { get; set; } = "";
        [DataMember] public string PartNumber { get; set; } = "";
        [DataMember] public bool IsPurchased { get; set; } = false;
        [DataMember] public double ManualUnitPrice { get; set; } = 0.0;
        [DataMember] public string GroupKey { get; set; } = "";
        [DataMember] public double LineDiscountPercent { get; set; } = 0.0;
    }

    /// <summary>
    /// A saved quote record; SavedAt, IssueDate and ValidUntil are strings, not DateTime values, so
    /// their format is whatever the writer produced.
    /// </summary>
    [DataContract]
    public sealed class CostQuoteHistoryEntrySettings
    {
        [DataMember] public string SavedAt { get; set; } = "";
        [DataMember] public string ExportKind { get; set; } = "";
        [DataMember] public string QuoteNumber { get; set; } = "";
        [DataMember] public string CustomerName { get; set; } = "";
        [DataMember] public string ProjectName { get; set; } = "";
        [DataMember] public string Revision { get; set; } = "";
        /// <summary>
        /// The literal "Borrador" is also the default of CostQuoteScenarioSettings.Status and
        /// CostEstimatorSettings.QuoteStatus, so changing one leaves the other two as they were.
        /// </summary>
        [DataMember] public string Status { get; set; } = "Borrador";
        [DataMember] public string ConfigName { get; set; } = "";
        [DataMember] public int LotQuantity { get; set; } = 1;
        [DataMember] public string CurrencySymbol { get; set; } = "USD";
        [DataMember] public string IssueDate { get; set; } = "";
        [DataMember] public string ValidUntil { get; set; } = "";
        [DataMember] public string DeliveryLeadTime { get; set; } = "";
        [DataMember] public string PaymentTerms { get; set; } = "";
        [DataMember] public double DiscountPercent { get; set; } = 0.0;
        [DataMember] public double TaxPercent { get; set; } = 0.0;
        [DataMember] public double FinalTotal { get; set; } = 0.0;
        [DataMember] public string Notes { get; set; } = "";
        [DataMember] public string Terms { get; set; } = "";
    }

    /// <summary>
    /// A named set of quote parameters; QuantityBreaksCsv keeps the breaks as one comma-separated
    /// string, "1,5,10,50" by default, the same default as
    /// CostEstimatorSettings.QuoteQuantityBreaksCsv.
    /// </summary>
    [DataContract]
    public sealed class CostQuoteScenarioSettings
    {
        [DataMember] public string Key { get; set; } = "";
        [DataMember] public string Name { get; set; } = "";
        [DataMember] public int LotQuantity { get; set; } = 1;
        [DataMember] public double DiscountPercent { get; set; } = 0.0;
        [DataMember] public double TaxPercent { get; set; } = 0.0;
        [DataMember] public string Status { get; set; } = "Borrador";
        [DataMember] public string DeliveryLeadTime { get; set; } = "";
        [DataMember] public string PaymentTerms { get; set; } = "";
        [DataMember] public string QuantityBreaksCsv { get; set; } = "1,5,10,50";
    }

    /// <summary>
    /// The root settings object: its scalar members cover lot size, rates, quote header fields and
    /// export switches, and its lists hold material rates, row overrides, customers, quote history
    /// and scenarios.
    /// </summary>
    [DataContract]
    public sealed class CostEstimatorSettings
    {
        [DataMember] public string LastOutputFolder { get; set; } = "";
        [DataMember] public string CurrencySymbol { get; set; } = "USD";
        [DataMember] public bool IncludeSubassemblies { get; set; } = true;
        [DataMember] public bool OmitSuppressed { get; set; } = true;
        [DataMember] public bool OmitVirtual { get; set; } = true;
        [DataMember] public bool PreferSheetAreaPricing { get; set; } = true;
        [DataMember] public bool GroupRepeatedItems { get; set; } = true;
        [DataMember] public int LotQuantity { get; set; } = 1;
        [DataMember] public string QuoteCustomerName { get; set; } = "";
        [DataMember] public string QuoteQuantityBreaksCsv { get; set; } = "1,5,10,50";
        [DataMember] public string QuoteNumber { get; set; } = "";
        [DataMember] public bool QuoteAutoNumberEnabled { get; set; } = true;
        /// <summary>
        /// Both start at 0, so the sequence year and counter hold no real value until something
        /// writes them.
        /// </summary>
        [DataMember] public int QuoteSequenceYear { get; set; } = 0;
        [DataMember] public int QuoteSequenceCounter { get; set; } = 0;
        [DataMember] public string QuoteProjectName { get; set; } = "";
        [DataMember] public string QuoteIssueDate { get; set; } = "";
        [DataMember] public string QuoteValidUntil { get; set; } = "";
        [DataMember] public string QuoteNotes { get; set; } = "";
        [DataMember] public string QuoteRevision { get; set; } = "Rev. 0";
        [DataMember] public string QuoteStatus { get; set; } = "Borrador";
        [DataMember] public double QuoteDiscountPercent { get; set; } = 0.0;
        [DataMember] public double QuoteTaxPercent { get; set; } = 0.0;
        [DataMember] public string QuoteDeliveryLeadTime { get; set; } = "";
        [DataMember] public string QuotePaymentTerms { get; set; } = "";
        [DataMember] public string QuoteCommercialTerms { get; set; } = "";
        /// <summary>
        /// These stand apart from the material table: 1.85 and 14.00 match no entry built by
        /// CreateDefaultMaterialRates.
        /// </summary>
        [DataMember] public double DefaultMaterialCostPerKg { get; set; } = 1.85;
        [DataMember] public double DefaultSheetCostPerSquareMeter { get; set; } = 14.00;
        [DataMember] public double DefaultFinishCostPerSquareMeter { get; set; } = 0.0;
        [DataMember] public double SheetCutCostPerMeter { get; set; } = 1.2;
        [DataMember] public double BendCostPerBend { get; set; } = 0.35;
        [DataMember] public double SolidProcessCostPerKg { get; set; } = 2.25;
        [DataMember] public double SetupCostPerLot { get; set; } = 12.0;
        /// <summary>
        /// Both hold whole-number values, 10.0 and 18.0, rather than fractions such as 0.10.
        /// </summary>
        [DataMember] public double IndirectPercent { get; set; } = 10.0;
        [DataMember] public double MarkupPercent { get; set; } = 18.0;
        [DataMember] public double MinimumLeafCost { get; set; } = 0.5;
        [DataMember] public bool OpenExportedDocumentAfterExport { get; set; } = false;
        [DataMember] public bool OpenExportFolderAfterExport { get; set; } = false;
        /// <summary>
        /// A new object starts with the seven default material rates and, two lines down, the two
        /// default scenarios, while overrides, customers and history start empty.
        /// </summary>
        [DataMember] public List<CostMaterialRateSettings> MaterialRates { get; set; } = CreateDefaultMaterialRates();
        [DataMember] public List<CostManualRowOverrideSettings> ManualRowOverrides { get; set; } = new List<CostManualRowOverrideSettings>();
        [DataMember] public List<CostCustomerSettings> CustomerCatalog { get; set; } = new List<CostCustomerSettings>();
        [DataMember] public List<CostQuoteHistoryEntrySettings> QuoteHistory { get; set; } = new List<CostQuoteHistoryEntrySettings>();
        [DataMember] public List<CostQuoteScenarioSettings> QuoteScenarios { get; set; } = CreateDefaultQuoteScenarios();

        /// <summary>
        /// Builds a new list on each call, so no two settings objects share it. "SAE 1010" and
        /// "1010" carry identical rates (CostPerKg 1.95, CostPerSquareMeter 14.50), and only
        /// GALVANIZADA sets a finish cost, 0.20.
        /// </summary>
        internal static List<CostMaterialRateSettings> CreateDefaultMaterialRates()
        {
            return new List<CostMaterialRateSettings>
            {
                new CostMaterialRateSettings { MaterialKey = "SAE 1010", CostPerKg = 1.95, CostPerSquareMeter = 14.50 },
                new CostMaterialRateSettings { MaterialKey = "1010", CostPerKg = 1.95, CostPerSquareMeter = 14.50 },
                new CostMaterialRateSettings { MaterialKey = "A36", CostPerKg = 1.88, CostPerSquareMeter = 13.80 },
                new CostMaterialRateSettings { MaterialKey = "DECAPADA", CostPerKg = 1.92, CostPerSquareMeter = 14.10 },
                new CostMaterialRateSettings { MaterialKey = "GALVANIZADA", CostPerKg = 2.28, CostPerSquareMeter = 16.20, FinishCostPerSquareMeter = 0.20 },
                new CostMaterialRateSettings { MaterialKey = "INOX 304", CostPerKg = 5.80, CostPerSquareMeter = 40.50 },
                new CostMaterialRateSettings { MaterialKey = "VERMICULITA", CostPerKg = 1.35, CostPerSquareMeter = 9.50 }
            };
        }

        /// <summary>
        /// Builds a fresh list with scenarios A and B; they differ only in key, name and lot
        /// quantity, 1 against 10, and both keep zero discount and tax and the same breaks.
        /// </summary>
        internal static List<CostQuoteScenarioSettings> CreateDefaultQuoteScenarios()
        {
            return new List<CostQuoteScenarioSettings>
            {
                new CostQuoteScenarioSettings { Key = "A", Name = "Escenario A", LotQuantity = 1, DiscountPercent = 0.0, TaxPercent = 0.0, Status = "Borrador", DeliveryLeadTime = "", PaymentTerms = "", QuantityBreaksCsv = "1,5,10,50" },
                new CostQuoteScenarioSettings { Key = "B", Name = "Escenario B", LotQuantity = 10, DiscountPercent = 0.0, TaxPercent = 0.0, Status = "Borrador", DeliveryLeadTime = "", PaymentTerms = "", QuantityBreaksCsv = "1,5,10,50" }
            };
        }
    }

    /// <summary>
    /// Company details as plain strings, each empty by default.
    /// </summary>
    [DataContract]
    public sealed class CompanySettings
    {
        [DataMember] public string Name { get; set; } = "";
        [DataMember] public string Tagline { get; set; } = "";
        [DataMember] public string Address { get; set; } = "";
        [DataMember] public string Phone { get; set; } = "";
        [DataMember] public string Email { get; set; } = "";
        [DataMember] public string Website { get; set; } = "";
        [DataMember] public string VatNumber { get; set; } = "";
    }

    /// <summary>
    /// Connection data for one provider, stored as the values of AIAgentSettings.Providers; all
    /// three strings default to empty.
    /// </summary>
    [DataContract]
    public sealed class AIProviderCredentials
    {
        [DataMember] public string ApiKeyEncrypted { get; set; } = "";
        [DataMember] public string BaseUrl { get; set; } = "";
        [DataMember] public string Model { get; set; } = "";
    }

    /// <summary>
    /// Agent behavior settings: turn, tool, retry and context limits default to 50, 18, 2 and 24;
    /// confirmation on mutating tools and remembered history start off, while planning,
    /// verification and rollback start on.
    /// </summary>
    [DataContract]
    public sealed class AIAgentSettings
    {
        [DataMember] public int ArchitectureVersion { get; set; } = 1;
        /// <summary>
        /// Providers starts empty, so this default key "openai" has no entry until one is added; a
        /// lookup must allow for a missing key, and the dictionary's default comparer is
        /// case-sensitive.
        /// </summary>
        [DataMember] public string ActiveProvider { get; set; } = "openai";
        [DataMember] public Dictionary<string, AIProviderCredentials> Providers { get; set; } = new Dictionary<string, AIProviderCredentials>();
        [DataMember] public int MaxTurns { get; set; } = 50;
        [DataMember] public bool RequireConfirmationOnMutating { get; set; } = false;
        [DataMember] public string ExtraSystemPrompt { get; set; } = "";
        [DataMember] public bool RememberHistory { get; set; } = false;
        [DataMember] public bool EnableStructuredPlanning { get; set; } = true;
        [DataMember] public bool VerifyBeforeFinish { get; set; } = true;
        [DataMember] public bool VerifyEveryMutation { get; set; } = true;
        [DataMember] public bool EnableVisualVerification { get; set; } = true;
        [DataMember] public bool RollbackFailedTasks { get; set; } = true;
        /// <summary>
        /// These limits are plain ints with no range check here, so zero or negative values are
        /// kept as stored.
        /// </summary>
        [DataMember] public int MaxRetriesPerOperation { get; set; } = 2;
        [DataMember] public int MaxToolsPerTurn { get; set; } = 18;
        [DataMember] public int RecentContextMessages { get; set; } = 24;
    }
}
