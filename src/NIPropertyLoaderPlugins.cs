/*
 * Publishes, through MEF, a collection holding one spreadsheet property-loader plugin, and defines
 * that plugin's host entry points. GetPluginInformation gives its identity and file type, and
 * GetPluginSpecificOptions creates the options container for the requested operation. Import,
 * ValidateImport and GetImportPropertyItems each build an ExcelFileFormatOptions and then an
 * ExcelReader, while Export pairs the options with an ExcelWriter. Each entry point checks its
 * arguments for null before doing anything else.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.TestStand.PropertyLoader.DradeDex
{
    /// <summary>
    /// The MEF Export attribute lets the host discover this class when it composes
    /// IPropertyLoaderPlugins implementations.
    /// </summary>
    [Export(typeof(IPropertyLoaderPlugins))]
    public class NIPropertyLoaderPlugins : NationalInstruments.TestStand.PropertyLoader.IPropertyLoaderPlugins
    {
        public NIPropertyLoaderPlugins()
        {
            // The list is filled only here, so Count is 1 and enumeration yields only the
            // spreadsheet plugin.
            IPropertyLoaderPlugin propertyLoaderPlugin = new ExcelPropertyLoaderPlugin();
            mPropertyLoaderPlugins.Add(propertyLoaderPlugin);
        }

        #region NIPropertyLoaderPlugins Members

        public int Count
        {
            get { return mPropertyLoaderPlugins.Count; }
        }

        #endregion

        #region IEnumerable<IPropertyLoaderPlugin> and IEnumerable Members

        public IEnumerator<IPropertyLoaderPlugin> GetEnumerator()
        {
            return mPropertyLoaderPlugins.GetEnumerator();
        }

        /// <summary>
        /// The non-generic enumerator returns the same list enumerator as the generic one.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return mPropertyLoaderPlugins.GetEnumerator();
        }

        #endregion

        private List<IPropertyLoaderPlugin> mPropertyLoaderPlugins = new List<IPropertyLoaderPlugin>();
    }

    internal class ExcelPropertyLoaderPlugin : NationalInstruments.TestStand.PropertyLoader.IPropertyLoaderPlugin
    {
        public ExcelPropertyLoaderPlugin()
        {
        }

        #region IPropertyLoaderPlugin Members

        public void GetPluginInformation(NationalInstruments.TestStand.PropertyLoader.PropertyLoaderPluginInfo pluginInformation)
        {
            if (pluginInformation == null)
            {
                throw new ArgumentNullException("pluginInformation");
            }

            // Fixed identifier string for this plugin. It is always set together with the other
            // identity fields below.
            pluginInformation.Id = "B4334892-570C-43CA-8170-D403522BB71F";
            pluginInformation.Type = NationalInstruments.TestStand.PropertyLoader.SourceType.File;
            pluginInformation.Description = "NI Excel File Format";
            pluginInformation.FormatDescription = "NI Excel File (*.xlsx)";
            pluginInformation.Extension = "xlsx";
            pluginInformation.IconName = "ni_file.ico";
        }

        /// <summary>
        /// Import and Validate get one container type name and Export another. Any other operation
        /// returns null. ExcelFileFormatOptions later reads the Worksheet, OptionalColumnsToExport
        /// and FileFormatType entries from the object returned here.
        /// </summary>
        public PropertyObject GetPluginSpecificOptions(NationalInstruments.TestStand.PropertyLoader.PropertyLoaderContext propertyLoaderContext)
        {
            if (propertyLoaderContext == null)
            {
                throw new ArgumentNullException("propertyLoaderContext");
            }

            PropertyObject propertyObject = null;
            if (propertyLoaderContext.Operation == NationalInstruments.TestStand.PropertyLoader.Operation.Import
                || propertyLoaderContext.Operation == NationalInstruments.TestStand.PropertyLoader.Operation.Validate)
            { // Options for import and validation
                propertyObject = propertyLoaderContext.Engine.NewPropertyObject(PropertyValueTypes.PropValType_Container, false, "DradeDexFileImportOptions", 0);
            }
            else if (propertyLoaderContext.Operation == NationalInstruments.TestStand.PropertyLoader.Operation.Export)
            { // Spreadsheet option for export
                propertyObject = propertyLoaderContext.Engine.NewPropertyObject(PropertyValueTypes.PropValType_Container, false, "DradeDexFileExportOptions", 0);
            }

            return propertyObject;
        }

        /// <summary>
        /// Only propertyLoaderOverrideOptions is checked for null. The context is not used.
        /// </summary>
        public void GetOverrideOption(NationalInstruments.TestStand.PropertyLoader.PropertyLoaderContext propertyLoaderContext, NationalInstruments.TestStand.PropertyLoader.OverrideOptions propertyLoaderOverrideOptions)
        {
            if (propertyLoaderOverrideOptions == null)
            {
                throw new ArgumentNullException("propertyLoaderOverrideOptions");
            }

            // Both aliases and groups are reported as supported, whatever the context.
            propertyLoaderOverrideOptions.SupportsAliases = true;
            propertyLoaderOverrideOptions.SupportsGroups = true;
        }

        public void Import(NationalInstruments.TestStand.PropertyLoader.PropertyLoaderContext propertyLoaderContext,
                            NationalInstruments.TestStand.PropertyLoader.SequenceFileLoader sequenceFileLoader, NationalInstruments.TestStand.PropertyLoader.ImportOptions importOptions,
                            PropertyObject pluginSpecificOptions, out string importSummary)
        {
            if (propertyLoaderContext == null)
            {
                throw new ArgumentNullException("propertyLoaderContext");
            }
            if (sequenceFileLoader == null)
            {
                throw new ArgumentNullException("sequenceFileLoader");
            }
            if (importOptions == null)
            {
                throw new ArgumentNullException("importOptions");
            }
            if (pluginSpecificOptions == null)
            {
                throw new ArgumentNullException("pluginSpecificOptions");
            }

            // Passing the loader lets the options decide on the alias column. Invalid options
            // throw here, before the file is opened.
            ExcelFileFormatOptions fileFormatOptions = new ExcelFileFormatOptions(propertyLoaderContext, pluginSpecificOptions, sequenceFileLoader);
            // No SourceContents is passed, because rows are interpreted into the sequence file
            // loader. Comment-only mode is off, so a missing worksheet throws.
            ExcelReader fileReader = new ExcelReader(propertyLoaderContext, sequenceFileLoader, null, fileFormatOptions, false);

            fileReader.Import();

            // The out parameter must be assigned, and it is always set to an empty string.
            importSummary = "";     // No summary for this plugin.
        }

        public void Export(NationalInstruments.TestStand.PropertyLoader.PropertyLoaderContext propertyLoaderContext,
                            NationalInstruments.TestStand.PropertyLoader.SequenceFileLoader sequenceFileLoader, NationalInstruments.TestStand.PropertyLoader.ExportOptions exportOptions,
                            PropertyObject pluginSpecificOptions, out string exportSummary)
        {
            if (propertyLoaderContext == null)
            {
                throw new ArgumentNullException("propertyLoaderContext");
            }
            if (sequenceFileLoader == null)
            {
                throw new ArgumentNullException("sequenceFileLoader");
            }
            if (exportOptions == null)
            {
                throw new ArgumentNullException("exportOptions");
            }
            if (pluginSpecificOptions == null)
            {
                throw new ArgumentNullException("pluginSpecificOptions");
            }

            // Export builds the same options, so its check that a category or alias column is
            // present runs here, before ExcelWriter is created.
            ExcelFileFormatOptions excelFileFormatOptions = new ExcelFileFormatOptions(propertyLoaderContext, pluginSpecificOptions, sequenceFileLoader);
            ExcelWriter excelWriter = new ExcelWriter(propertyLoaderContext, sequenceFileLoader, excelFileFormatOptions);
            excelWriter.Export();

            exportSummary = "";     // No summary for this plugin.
        }

        public void ValidateImport(NationalInstruments.TestStand.PropertyLoader.PropertyLoaderContext propertyLoaderContext,
                                    NationalInstruments.TestStand.PropertyLoader.SequenceFileLoader sequenceFileLoader, NationalInstruments.TestStand.PropertyLoader.ImportOptions importOptions,
                                    PropertyObject pluginSpecificOptions)
        {
            if (propertyLoaderContext == null)
            {
                throw new ArgumentNullException("propertyLoaderContext");
            }
            if (sequenceFileLoader == null)
            {
                throw new ArgumentNullException("sequenceFileLoader");
            }
            if (importOptions == null)
            {
                throw new ArgumentNullException("importOptions");
            }
            if (pluginSpecificOptions == null)
            {
                throw new ArgumentNullException("pluginSpecificOptions");
            }

            // Built exactly as in Import, with the same reader and options, except that no summary
            // is returned.
            ExcelFileFormatOptions fileFormatOptions = new ExcelFileFormatOptions(propertyLoaderContext, pluginSpecificOptions, sequenceFileLoader);
            ExcelReader fileReader = new ExcelReader(propertyLoaderContext, sequenceFileLoader, null, fileFormatOptions, false);

            fileReader.Import();
        }

        public void GetImportPropertyItems(NationalInstruments.TestStand.PropertyLoader.PropertyLoaderContext propertyLoaderContext,
                                            NationalInstruments.TestStand.PropertyLoader.ImportPropertyItems importPropertyItems, NationalInstruments.TestStand.PropertyLoader.PropertySourceGroups propertySourceGroups,
                                            NationalInstruments.TestStand.PropertyLoader.Options options, PropertyObject pluginSpecificOptions)
        {
            if (propertyLoaderContext == null)
            {
                throw new ArgumentNullException("propertyLoaderContext");
            }
            if (importPropertyItems == null)
            {
                throw new ArgumentNullException("importPropertyItems");
            }
            if (propertySourceGroups == null)
            {
                throw new ArgumentNullException("propertySourceGroups");
            }
            if (pluginSpecificOptions == null)
            {
                throw new ArgumentNullException("pluginSpecificOptions");
            }

            // With no loader, UseAliasNameColumn stays false. The reader is given a SourceContents
            // made from the item and group collections, so the interpreted rows go there instead
            // of into a sequence file loader.
            ExcelFileFormatOptions fileFormatOptions = new ExcelFileFormatOptions(propertyLoaderContext, pluginSpecificOptions, null);
            var sourceContents = new NationalInstruments.TestStand.PropertyLoader.Utility.SourceContents(importPropertyItems, propertySourceGroups);
            ExcelReader fileReader = new ExcelReader(propertyLoaderContext, null, sourceContents, fileFormatOptions, false);

            fileReader.Import();
        }

        #endregion
    }
}
