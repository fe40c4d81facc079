// Stand-in for TestStand's Property Loader framework (NationalInstruments.TestStand.PropertyLoader), part of the
// host program that loads the plug-in. It holds only the members that the plug-in, its tests and the example host call.
using System.Collections.Generic;
using System.IO;
using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.TestStand.PropertyLoader
{
    public interface IPropertyLoaderPlugins : IEnumerable<IPropertyLoaderPlugin>
    {
        int Count { get; }
    }

    public interface IPropertyLoaderPlugin
    {
        void GetPluginInformation(PropertyLoaderPluginInfo pluginInformation);
        PropertyObject GetPluginSpecificOptions(PropertyLoaderContext propertyLoaderContext);
        void GetOverrideOption(PropertyLoaderContext propertyLoaderContext, OverrideOptions propertyLoaderOverrideOptions);
        void Import(PropertyLoaderContext propertyLoaderContext, SequenceFileLoader sequenceFileLoader, ImportOptions importOptions,
                    PropertyObject pluginSpecificOptions, out string importSummary);
        void Export(PropertyLoaderContext propertyLoaderContext, SequenceFileLoader sequenceFileLoader, ExportOptions exportOptions,
                    PropertyObject pluginSpecificOptions, out string exportSummary);
        void ValidateImport(PropertyLoaderContext propertyLoaderContext, SequenceFileLoader sequenceFileLoader, ImportOptions importOptions,
                            PropertyObject pluginSpecificOptions);
        void GetImportPropertyItems(PropertyLoaderContext propertyLoaderContext, ImportPropertyItems importPropertyItems, PropertySourceGroups propertySourceGroups,
                                    Options options, PropertyObject pluginSpecificOptions);
    }

    public enum SourceType { File }

    public enum Operation { Import, Export, Validate }

    public class PropertyLoaderPluginInfo
    {
        public string Id { get; set; }
        public SourceType Type { get; set; }
        public string Description { get; set; }
        public string FormatDescription { get; set; }
        public string Extension { get; set; }
        public string IconName { get; set; }
    }

    public class OverrideOptions
    {
        public bool SupportsAliases { get; set; }
        public bool SupportsGroups { get; set; }
    }

    public class PropertyLoaderContext
    {
        public Engine Engine { get; set; }
        public Operation Operation { get; set; }
        public string SourceLocation { get; set; }
        public SequenceContext SequenceContext { get; set; }
    }

    public class ImportOptions { }

    public class ExportOptions { }

    public class Options { }

    /// <summary>
    /// A property of a sequence file, or a row of a property source: where it is, what it is and its value as text.
    /// </summary>
    public class PropertyItem
    {
        public string Sequence { get; set; }
        public string Category { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
        public string Type { get; set; }    // Number, Boolean or String
        public string Value { get; set; }
    }

    /// <summary>
    /// The properties of a sequence file, as an import sets them and an export reads them.
    /// </summary>
    public class SequenceFileLoader
    {
        /// <summary>
        /// Loads a plain text sequence file: one property a line, tab-separated Sequence, Category, Name, Type, Value and an optional Alias.
        /// </summary>
        public SequenceFileLoader(string sequenceFilePath)
        {
            foreach (string line in File.ReadLines(sequenceFilePath))
            {
                if (line.Trim().Length == 0)
                    continue;
                string[] fields = line.Split('\t');
                Properties.Add(new PropertyItem { Sequence = fields[0], Category = fields[1], Name = fields[2], Type = fields[3], Value = fields[4],
                                                  Alias = fields.Length > 5 ? fields[5] : "" });
            }
        }

        public List<PropertyItem> Properties { get; } = new List<PropertyItem>();

        /// <summary>
        /// The comment rows of the worksheet that an export replaces.
        /// </summary>
        public List<List<string>> Comments { get; } = new List<List<string>>();
    }

    public class ImportPropertyItems : List<PropertyItem> { }

    public class PropertySourceGroups : List<string> { }
}
