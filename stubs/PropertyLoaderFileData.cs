// Stand-in for the rows that TestStand's Property Loader framework (NationalInstruments.TestStand.PropertyLoader.Utility)
// writes to and reads from a property source, part of the host program that loads the plug-in.
// The sheet layout, the same for writing and reading: a row whose first cell starts with "//" is a comment; blank rows
// are skipped; the first other row is the header (Sequence, Category, Property or Alias, Value, Type, in any order;
// Sequence, Category and Type optional); every later row is one property.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace NationalInstruments.TestStand.PropertyLoader.Utility
{
    public class PropertyLoaderFileDataCreator
    {
        public PropertyLoaderFileDataCreator(PropertyLoaderContext propertyLoaderContext, SequenceFileLoader sequenceFileLoader, ExportPluginOptions exportPluginOptions)
        {
            mSequenceFileLoader = sequenceFileLoader;
            mOptions = exportPluginOptions;
        }

        /// <summary>
        /// The comment rows, the header, then one row per property.
        /// </summary>
        public List<List<CellData>> GetDataToInsertInFile()
        {
            var rows = mSequenceFileLoader.Comments.Select(comment => comment.Select(cell => new CellData(CellDataType.String, cell)).ToList()).ToList();
            rows.Add(CreateRow("Sequence", "Category", mOptions.UseAliasNameColumn ? "Alias" : "Property", "Value", CellDataType.String, "Type"));
            foreach (PropertyItem property in mSequenceFileLoader.Properties)
            {
                rows.Add(CreateRow(property.Sequence, property.Category, mOptions.UseAliasNameColumn ? property.Alias : property.Name,
                                   property.Value, Enum.Parse<CellDataType>(property.Type), property.Type));
            }
            return rows;
        }

        private List<CellData> CreateRow(string sequence, string category, string name, string value, CellDataType valueType, string type)
        {
            var row = new List<CellData>();
            if (mOptions.AddSequenceInformation)
                row.Add(new CellData(CellDataType.String, sequence));
            if (mOptions.AddCategoryInformation)
                row.Add(new CellData(CellDataType.String, category));
            row.Add(new CellData(CellDataType.String, name));
            row.Add(new CellData(valueType, value));
            if (mOptions.AddTypeInformation)
                row.Add(new CellData(CellDataType.String, type));
            return row;
        }

        private SequenceFileLoader mSequenceFileLoader;
        private ExportPluginOptions mOptions;
    }

    public class PropertyLoaderFileDataInterpreter
    {
        /// <summary>
        /// The two flags after readOnlyComments do not change the stand-in's sheet layout.
        /// </summary>
        public PropertyLoaderFileDataInterpreter(PropertyLoaderContext propertyLoaderContext, SequenceFileLoader sequenceFileLoader, SourceContents sourceContents,
                                                 ImportPluginOptions importPluginOptions, bool readOnlyComments, bool skipBlankLines, bool columnsByName,
                                                 PropertyLoaderSource propertyLoaderSource)
        {
            mPropertyLoaderContext = propertyLoaderContext;
            mSequenceFileLoader = sequenceFileLoader;
            mSourceContents = sourceContents;
            mOptions = importPluginOptions;
            mReadOnlyComments = readOnlyComments;
        }

        public void InterpretLine(List<string> cells, int lineNumber)
        {
            if (cells.All(string.IsNullOrWhiteSpace))
                return;

            if (cells[0].TrimStart().StartsWith("//", StringComparison.Ordinal))
            {
                mComments.Add(cells);
                return;
            }

            if (mReadOnlyComments)
                return;

            if (mColumns == null)
            {
                ReadHeader(cells, lineNumber);
                return;
            }

            var row = new PropertyItem { Sequence = GetCell(cells, "Sequence"), Category = GetCell(cells, "Category"), Name = GetCell(cells, "Property"),
                                         Alias = GetCell(cells, "Alias"), Type = GetCell(cells, "Type"), Value = GetCell(cells, "Value") };
            PropertyItem property = null;
            if (mSequenceFileLoader != null)
            {
                property = mSequenceFileLoader.Properties.FirstOrDefault(p => (!mColumns.ContainsKey("Sequence") || p.Sequence == row.Sequence)
                                                                             && (!mColumns.ContainsKey("Category") || p.Category == row.Category)
                                                                             && (mColumns.ContainsKey("Property") ? p.Name == row.Name : p.Alias == row.Alias));
                if (property == null)
                    throw new InvalidDataException(Describe("PROPERTY_NOT_FOUND", lineNumber.ToString(CultureInfo.CurrentCulture), row.Name + row.Alias));
                if (!IsValidValue(row.Value, property.Type))
                    throw new InvalidDataException(Describe("INVALID_VALUE", lineNumber.ToString(CultureInfo.CurrentCulture), row.Value, property.Type));
            }
            mRows.Add(Tuple.Create(property, row));
        }

        /// <summary>
        /// Sets the values on the loader's properties (not when validating), or adds the rows to the source's contents.
        /// </summary>
        public void ProcessEndOfSource()
        {
            foreach (var propertyAndRow in mRows)
            {
                if (propertyAndRow.Item1 == null)
                    mSourceContents.ImportPropertyItems.Add(propertyAndRow.Item2);
                else if (mPropertyLoaderContext.Operation != Operation.Validate)
                    propertyAndRow.Item1.Value = propertyAndRow.Item2.Value;
            }
        }

        public void ValidateEndOfFile()
        {
            if (!mReadOnlyComments && mColumns == null)
                throw new InvalidDataException(Describe("HEADER_NOT_FOUND"));
        }

        public void HandleUnprocessedCommentsAtEndOfFile()
        {
            if (mReadOnlyComments)
                mSequenceFileLoader.Comments.AddRange(mComments);
        }

        private void ReadHeader(List<string> cells, int lineNumber)
        {
            mColumns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < cells.Count; index++)
                mColumns[cells[index].Trim()] = index;

            if (!(mColumns.ContainsKey("Property") || mColumns.ContainsKey("Alias")) || !mColumns.ContainsKey("Value"))
                throw new InvalidDataException(Describe("INVALID_HEADER", lineNumber.ToString(CultureInfo.CurrentCulture)));
        }

        private string GetCell(List<string> cells, string column)
        {
            int index;
            return mColumns.TryGetValue(column, out index) && index < cells.Count ? cells[index] : "";
        }

        /// <summary>
        /// Number: a decimal with the options' decimal point, or a 0x, 0b or 0c integer. Boolean: True or False, any case.
        /// </summary>
        private bool IsValidValue(string value, string type)
        {
            if (type == "Boolean")
                return value.StringEqualsIgnoreCase("True") || value.StringEqualsIgnoreCase("False");
            if (type != "Number")
                return true;

            string prefix = value.Length > 2 ? value.Substring(0, 2).ToLowerInvariant() : "";
            string digits = value.Substring(prefix.Length);
            switch (prefix)
            {
                case "0x": return digits.All(Uri.IsHexDigit);
                case "0b": return digits.All(c => c == '0' || c == '1');
                case "0c": return digits.All(c => c >= '0' && c <= '7');
            }
            var format = new NumberFormatInfo { NumberDecimalSeparator = mOptions.DecimalPoint.ToString() };
            return double.TryParse(value, NumberStyles.Float, format, out _);
        }

        private string Describe(string key, params string[] args)
        {
            return ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, key, args);
        }

        private PropertyLoaderContext mPropertyLoaderContext;
        private SequenceFileLoader mSequenceFileLoader;
        private SourceContents mSourceContents;
        private ImportPluginOptions mOptions;
        private bool mReadOnlyComments;
        private Dictionary<string, int> mColumns;                                   // Column of each header name; null until the header is read.
        private List<List<string>> mComments = new List<List<string>>();
        private List<Tuple<PropertyItem, PropertyItem>> mRows = new List<Tuple<PropertyItem, PropertyItem>>();  // Loader's property (null without a loader) and the row.
    }
}
