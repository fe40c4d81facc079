/*
 * Collects the settings for one import, export or validation run of the spreadsheet plugin and
 * checks them before any file is touched. The constructor works in a fixed order: set defaults,
 * take the file path from the context's SourceLocation, decide whether to use the alias column
 * from the sequence file loader, read the worksheet name, optional-column bitmask and flatten mode
 * from the plugin options, then validate. Each step overwrites what the one before it set. The
 * reader and writer then read these properties, and GetExportPluginOptions and
 * GetImportPluginOptions turn them into the shared utility option objects.
 */
using System;
using System.IO;
using NationalInstruments.TestStand.PropertyLoader.Utility;
using NationalInstruments.TestStand.Interop.API;

#pragma warning disable 0649

namespace NationalInstruments.TestStand.PropertyLoader.DradeDex
{
    internal class ExcelFileFormatOptions
    {
        internal ExcelFileFormatOptions(PropertyLoaderContext propertyLoaderContext, PropertyObject pluginSpecificOptions,
                                            SequenceFileLoader sequenceFileLoader)
        {
            // Defaults must come first so the reads below can replace them. Worksheet gets no
            // default, so if pluginSpecificOptions is null it stays null and ValidateOptions
            // throws WORKSHEET_NAME_EMPTY.
            SetDefaultValues();

            mPropertyLoaderContext = propertyLoaderContext;
            mSequenceFileLoader = sequenceFileLoader;

            // Runs after both fields are assigned, because it reads them.
            ReadPropertyLoaderContextData();

            if (pluginSpecificOptions != null)
                ReadPluginSpecificOption(pluginSpecificOptions);

            // Runs last so it checks the final merged values. A bad option therefore throws from
            // the constructor, before any reader or writer exists.
            ValidateOptions();
        }

        internal ExportPluginOptions GetExportPluginOptions()
        {
            var exportPluginOptions = new ExportPluginOptions();

            exportPluginOptions.AddCategoryInformation = AddCategoryInformation;
            exportPluginOptions.AddSequenceInformation = AddSequenceInformation;
            exportPluginOptions.AddTypeInformation = AddTypeInformation;
            // The decimal point is fixed to '.' rather than taken from the culture, and
            // GetImportPluginOptions uses the same character, so numbers written on export parse
            // back on import.
            exportPluginOptions.DecimalPoint = '.';
            exportPluginOptions.FlattenPropertyLoaderFile = FlattenPropertyLoaderFile;
            exportPluginOptions.UseAliasNameColumn = UseAliasNameColumn;

            return exportPluginOptions;
        }

        internal static ImportPluginOptions GetImportPluginOptions()
        {
            var importPluginOptions = new ImportPluginOptions();

            importPluginOptions.DecimalPoint = '.';

            return importPluginOptions;
        }

        private void SetDefaultValues()
        {
            Path = "";

            OverwriteExistingFile = true;
            FlattenPropertyLoaderFile = FlattenPropertyLoaderFile.AllProperties;
            UseAliasNameColumn = false;
        }

        private void ReadPropertyLoaderContextData()
        {
            Path = mPropertyLoaderContext.SourceLocation;

            // GetImportPropertyItems passes no loader, so in that case UseAliasNameColumn keeps
            // its false default.
            if (mSequenceFileLoader != null)
                UseAliasNameColumn = ExportDataHelper.DoesEntireIntermediateStructureHasAliasName(mSequenceFileLoader);
        }

        private void ReadPluginSpecificOption(PropertyObject options)
        {
            Worksheet = options.GetValString("Worksheet", 0);

            // Without this key the bitmask stays 0, so all three Add*Information properties are
            // false.
            if (options.Exists("OptionalColumnsToExport", 0))
                mOptionalInformations = (long)options.GetValNumber("OptionalColumnsToExport", 0);
            if (options.Exists("FileFormatType", 0))
                FlattenPropertyLoaderFile = (FlattenPropertyLoaderFile)(int)options.GetValNumber("FileFormatType", 0);
        }

        // Validate that all the necessary options are present and valid.
        private void ValidateOptions()
        {
            if (string.IsNullOrEmpty(Path))
                throw new InvalidDataException(ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "EMPTY_FILE_LOCATION"));

            if (string.IsNullOrEmpty(Worksheet))
                throw new InvalidDataException(ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "WORKSHEET_NAME_EMPTY"));

            // Export needs a category column or an alias column. For example, bitmask 0 on a
            // structure without aliases throws here.
            if (mPropertyLoaderContext.Operation == Operation.Export)
            {
                if (AddCategoryInformation == false && UseAliasNameColumn == false)
                {
                    throw new InvalidDataException(ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "CATAGORY_COL_WITHOUT_ALIAS"));
                }
            }
        }

        internal string Path { get; private set; }
        internal string Worksheet { get; private set; }

        /// <summary>
        /// Each flag tests one bit of the stored mask. For example, a mask of 5 makes Sequence and
        /// Type true and Category false.
        /// </summary>
        internal bool AddSequenceInformation { get { return ((mOptionalInformations & ExcelOptionalColumns.Sequence) != 0); } }
        internal bool AddCategoryInformation { get { return ((mOptionalInformations & ExcelOptionalColumns.Category) != 0); } }
        internal bool AddTypeInformation { get { return ((mOptionalInformations & ExcelOptionalColumns.Type) != 0); } }

        internal bool OverwriteExistingFile { get; set; }
        internal FlattenPropertyLoaderFile FlattenPropertyLoaderFile { get; set; }
        internal bool UseAliasNameColumn { get; set; }

        private PropertyLoaderContext mPropertyLoaderContext;
        private SequenceFileLoader mSequenceFileLoader;
        private long mOptionalInformations;

        /// <summary>
        /// These bit values are combined in mOptionalInformations, so one number can select any mix
        /// of the three optional columns.
        /// </summary>
        private abstract class ExcelOptionalColumns
        {
            internal const int None = 0x00;
            internal const int Sequence = 0x01;
            internal const int Category = 0x02;
            internal const int Type = 0x04;
        }
    }
}
