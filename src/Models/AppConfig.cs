/*
 * Saves and loads user settings as XML through XmlSerializer. Save overwrites the file with the
 * serialized object. Load reads it back, and if that first attempt throws
 * InvalidOperationException, it reopens the file and retries under an older root element name.
 * Both load paths return a default config when deserialization yields null, and every collection
 * or settings property starts as an empty instance.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;
using FuelMapTuner.ViewModels;

namespace FuelMapTuner.Models
{
    /// <summary>
    /// User-level configuration persisted as XML.
    /// </summary>
    [XmlRoot("TortarixTunerToolkitConfig")]
    public sealed class AppConfig
    {
        public bool ReverseYAxis { get; set; }

        public static void Save(string path, AppConfig cfg)
        {
            var serializer = new XmlSerializer(typeof(AppConfig));
            // File.Create truncates an existing file, so a shorter config never keeps trailing
            // bytes from an earlier, longer one.
            using var stream = File.Create(path);
            serializer.Serialize(stream, cfg);
        }

        public static AppConfig Load(string path)
        {
            try
            {
                // Only InvalidOperationException is caught, so a missing or unreadable file raises
                // its IO exception to the caller. XmlSerializer reports both a wrong root element
                // and malformed XML through that exception, and malformed XML fails again in the
                // retry.
                using var stream = File.OpenRead(path);
                var serializer = new XmlSerializer(typeof(AppConfig));
                return (AppConfig?)serializer.Deserialize(stream) ?? new AppConfig();
            }
            catch (InvalidOperationException)
            {
                // Older files use a different root element name.
                using var stream = File.OpenRead(path);
                // The override replaces only the root element name from the class's XmlRoot
                // attribute; every property keeps the same mapping.
                var legacyRoot = new XmlRootAttribute("FuelMapTunerConfig");
                var serializer = new XmlSerializer(typeof(AppConfig), legacyRoot);
                return (AppConfig?)serializer.Deserialize(stream) ?? new AppConfig();
            }
        }

        public string ProjectId { get; set; } = "";
        public List<MapAction> MapActions { get; set; } = new();
        public List<MathChannelDefinition> MathChannels { get; set; } = new();
        public List<TimeChannelDefinition> TimeChannels { get; set; } = new();
        public List<CustomFilterDefinition> CustomFilters { get; set; } = new();
        public CellFilterSettings CellFilters { get; set; } = new();
        public SmartFillSettings SmartFill { get; set; } = new();
        public PowerTorqueSettings PowerTorque { get; set; } = new();
        public List<HealthRuleDefinition> HealthRules { get; set; } = new();
        public List<MacroDefinition> Macros { get; set; } = new();
        public Workspace.WorkspaceDefinition Workspace { get; set; } = new();
        public List<NamedMapTable> WorkspaceMapTables { get; set; } = new();
    }
}
