// Stand-in for the Utility part of TestStand's Property Loader framework (NationalInstruments.TestStand.PropertyLoader.Utility),
// part of the host program that loads the plug-in. It holds only the members that the plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.TestStand.PropertyLoader.Utility
{
    public enum CellDataType { Number, Boolean, String }

    public enum FlattenPropertyLoaderFile { AllProperties }

    public enum PropertyLoaderSource { Spreadsheet }

    public class CellData
    {
        public CellData(CellDataType cellType, string cellValue)
        {
            CellType = cellType;
            CellValue = cellValue;
        }

        public CellDataType CellType { get; private set; }
        public string CellValue { get; private set; }
    }

    public class ExportPluginOptions
    {
        public bool AddCategoryInformation { get; set; }
        public bool AddSequenceInformation { get; set; }
        public bool AddTypeInformation { get; set; }
        public char DecimalPoint { get; set; }
        public FlattenPropertyLoaderFile FlattenPropertyLoaderFile { get; set; }
        public bool UseAliasNameColumn { get; set; }
    }

    public class ImportPluginOptions
    {
        public char DecimalPoint { get; set; }
    }

    /// <summary>
    /// Where the rows of a source go when there is no sequence file loader. The stand-in's sheet layout has no groups.
    /// </summary>
    public class SourceContents
    {
        public SourceContents(ImportPropertyItems importPropertyItems, PropertySourceGroups propertySourceGroups)
        {
            ImportPropertyItems = importPropertyItems;
        }

        public ImportPropertyItems ImportPropertyItems { get; private set; }
    }

    public static class ExportDataHelper
    {
        public static bool DoesEntireIntermediateStructureHasAliasName(SequenceFileLoader sequenceFileLoader)
        {
            return sequenceFileLoader.Properties.Count > 0 && sequenceFileLoader.Properties.All(p => !string.IsNullOrEmpty(p.Alias));
        }
    }

    public static class MiscHelper
    {
        public static void ValidateFileExtension(Engine engine, string path, string extension)
        {
            if (!Path.GetExtension(path).StringEqualsIgnoreCase(extension))
                throw new InvalidDataException(ErrorStringHelper.GetErrorDescription(engine, "INVALID_FILE_EXTENSION", path, extension));
        }

        public static void ValidateIfAbsolutePath(Engine engine, string path)
        {
            if (!Path.IsPathFullyQualified(path))
                throw new InvalidDataException(ErrorStringHelper.GetErrorDescription(engine, "PATH_NOT_ABSOLUTE", path));
        }

        public static void BackupFile(string path)
        {
            File.Copy(path, path + ".bak", true);
        }
    }

    public static class ErrorStringHelper
    {
        /// <summary>
        /// The English message for the key, with the arguments put in.
        /// </summary>
        public static string GetErrorDescription(Engine engine, string key, params string[] args)
        {
            return string.Format(mMessages[key], args);
        }

        private static readonly Dictionary<string, string> mMessages = new Dictionary<string, string>
        {
            { "EMPTY_FILE_LOCATION", "The location of the property file is empty." },
            { "WORKSHEET_NAME_EMPTY", "The name of the worksheet is empty." },
            { "CATAGORY_COL_WITHOUT_ALIAS", "Export the Category column, or give every property an alias." },
            { "FILE_PATH_DESCRIPTION", "File: {0}" },
            { "LINE_NO_DESCRIPTION", "Line: {0}" },
            { "ERROR_DESCRIPTION", "Error: {0}" },
            { "FILE_NOT_EXISTS", "The file '{0}' does not exist." },
            { "WORKSHEET_DOES_NOT_EXIST", "The worksheet '{0}' does not exist in '{1}'." },
            { "INVALID_FILE_EXTENSION", "The file '{0}' does not have the extension '{1}'." },
            { "PATH_NOT_ABSOLUTE", "The path '{0}' is not absolute." },
            { "INVALID_HEADER", "Line {0}: the header has no Property or Alias column, or no Value column." },
            { "HEADER_NOT_FOUND", "The source has no header row." },
            { "PROPERTY_NOT_FOUND", "Line {0}: the property '{1}' does not exist in the sequence file." },
            { "INVALID_VALUE", "Line {0}: '{1}' is not a {2} value." },
        };
    }

    public static class StringExtensions
    {
        public static bool StringEqualsIgnoreCase(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }
    }
}
