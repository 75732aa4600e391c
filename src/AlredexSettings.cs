using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace GarsaLor
{
    /// <summary>
    /// The add-in's settings: one JSON file in DataFolder holding a section per tool. Current is
    /// read once and shared; Save writes it back. A missing or unreadable file gives the defaults.
    /// </summary>
    [DataContract]
    public sealed class AlredexSettings
    {
        private static readonly object Sync = new object();
        private static AlredexSettings _current;

        [DataMember] public CostEstimatorSettings CostEstimator { get; set; } = new CostEstimatorSettings();
        [DataMember] public CompanySettings Company { get; set; } = new CompanySettings();
        [DataMember] public AIAgentSettings AIAgent { get; set; } = new AIAgentSettings();
        [DataMember] public DfmSettings Dfm { get; set; } = new DfmSettings();
        [DataMember] public ListaProduccionSettings ListaProduccion { get; set; } = new ListaProduccionSettings();
        [DataMember] public ExportToolSettings ExportTool { get; set; } = new ExportToolSettings();
        [DataMember] public ChapaDxfSettings ChapaDxf { get; set; } = new ChapaDxfSettings();
        [DataMember] public GeneradorPlanosSettings GeneradorPlanos { get; set; } = new GeneradorPlanosSettings();

        /// <summary>%LOCALAPPDATA%\AlredexTools: settings, licence and logs.</summary>
        public static string DataFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AlredexTools");

        private static string FilePath => Path.Combine(DataFolder, "settings.json");

        public static AlredexSettings Current
        {
            get
            {
                lock (Sync)
                {
                    if (_current == null) _current = Load();
                    return _current;
                }
            }
        }

        public static void Save()
        {
            lock (Sync)
            {
                AlredexSettings settings = Current;
                Directory.CreateDirectory(DataFolder);
                string temp = FilePath + ".tmp";
                using (var stream = File.Create(temp))
                using (var writer = JsonReaderWriterFactory.CreateJsonWriter(stream, Encoding.UTF8, true, true))
                {
                    CreateSerializer().WriteObject(writer, settings);
                }
                if (File.Exists(FilePath)) File.Delete(FilePath);
                File.Move(temp, FilePath);
            }
        }

        private static AlredexSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    using (var stream = File.OpenRead(FilePath))
                    {
                        if (CreateSerializer().ReadObject(stream) is AlredexSettings loaded) return loaded;
                    }
                }
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "Settings", "Load");
            }
            return new AlredexSettings();
        }

        private static DataContractJsonSerializer CreateSerializer()
        {
            return new DataContractJsonSerializer(typeof(AlredexSettings),
                new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
        }

        /// <summary>Deserialization runs no initializers: a section missing from an older file gets its defaults.</summary>
        [OnDeserialized]
        private void FillMissingSections(StreamingContext context)
        {
            if (CostEstimator == null) CostEstimator = new CostEstimatorSettings();
            if (Company == null) Company = new CompanySettings();
            if (AIAgent == null) AIAgent = new AIAgentSettings();
            if (Dfm == null) Dfm = new DfmSettings();
            if (ListaProduccion == null) ListaProduccion = new ListaProduccionSettings();
            if (ExportTool == null) ExportTool = new ExportToolSettings();
            if (ChapaDxf == null) ChapaDxf = new ChapaDxfSettings();
            if (GeneradorPlanos == null) GeneradorPlanos = new GeneradorPlanosSettings();
        }
    }
}
