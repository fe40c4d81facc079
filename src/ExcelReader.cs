/*
 * Reads one worksheet of an .xlsx file and feeds it, row by row, to
 * PropertyLoaderFileDataInterpreter as lists of cell strings. Import wraps ReadFile and turns
 * every failure except FileNotFoundException into an InvalidDataException that names the path, the
 * current line number and the original message. ReadFile finds the file, opening it read-only,
 * locating the named sheet, padding skipped cells with empty strings and unescaping each value
 * before passing the row on. mLineNo is the state shared by the two: ReadFile advances it and
 * Import reads it for error text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;

using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using NationalInstruments.TestStand.PropertyLoader.Utility;
using NationalInstruments.TestStand.Interop.API;
using System.Globalization;
using System.ComponentModel.Design;
using DocumentFormat.OpenXml;

namespace NationalInstruments.TestStand.PropertyLoader.DradeDex
{
    /// <summary>
    /// Gets either a sequence file loader for import and validation, or SourceContents for a
    /// property summary, and passes whichever one was given on to the interpreter.
    /// </summary>
    internal class ExcelReader
    {
        internal ExcelReader(PropertyLoaderContext propertyLoaderContext, SequenceFileLoader sequenceFileLoader, SourceContents sourceContents,
                                 ExcelFileFormatOptions excelFileFormatOptions, bool readOnlyComments)
        {
            this.mPropertyLoaderContext = propertyLoaderContext;
            this.mPluginOptions = excelFileFormatOptions;
            this.mSequenceFileLoader = sequenceFileLoader;
            this.mSourceContents = sourceContents;
            this.mReadOnlyComments = readOnlyComments;

            // A value of 0 means no row has been handed over yet, and Import uses that to leave
            // out the line description.
            this.mLineNo = 0;
        }

        internal void Import()
        {
            try
            {
                ReadFile();
            }
            catch (FileNotFoundException)
            {
                // Rethrown as is, so the message built in ReadFile, which names the configured
                // path, reaches the caller unchanged.
                throw; // Don't wrap in another Exception.
            }
            catch (Exception exception)
            {
                string fileDescription = ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "FILE_PATH_DESCRIPTION", mPluginOptions.Path);
                // Only the line part is left empty when no row was reached. Both newlines are
                // still added. For example, a failure while interpreting row 7 adds
                // LINE_NO_DESCRIPTION with "7".
                string lineDescription = mLineNo <= 0 ? String.Empty :
                                                        ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "LINE_NO_DESCRIPTION", Convert.ToString(mLineNo, System.Globalization.CultureInfo.CurrentCulture));
                string errorDescription = ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "ERROR_DESCRIPTION", exception.Message);

                string errorMessage = fileDescription + Environment.NewLine
                                      + lineDescription + Environment.NewLine
                                      + errorDescription;

                throw new InvalidDataException(errorMessage);
            }


        }

        private void ReadFile()
        {
            var filePath = mPluginOptions.Path;

            // Find properties file in search directories if not exists.
            if (!File.Exists(filePath))
            {
                string foundFilePath;
                bool searchWasSuccessfull;
                // A relative or moved path is searched for, never prompting, in the sequence
                // file's directory. The userCancelled result is not read.
                searchWasSuccessfull = mPropertyLoaderContext.Engine.FindFile(mPluginOptions.Path, out foundFilePath, out bool userCancelled, FindFilePromptOptions.FindFilePromptOptions_PromptNever,
                                                                         FindFileSearchListOptions.FindFileSearchListOptions_SearchSequenceFileDir, false
                                                                         , mPropertyLoaderContext.SequenceContext.SequenceFile);
                if (searchWasSuccessfull)
                    filePath = foundFilePath;
            }

            // If the search failed, filePath is still the original value, so the error reports the
            // configured path.
            if (!File.Exists(filePath))
            {
                string fileDoesNotExistException = ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "FILE_NOT_EXISTS", mPluginOptions.Path);
                throw new FileNotFoundException(fileDoesNotExistException);
            }

            // The extension is checked against the resolved path, after the search.
            MiscHelper.ValidateFileExtension(mPropertyLoaderContext.Engine, filePath, ExcelPluginConstants.FileExtension);

            // Open the spreadsheet in readonly mode
            using (SpreadsheetDocument spreadsheetDocument = SpreadsheetDocument.Open(filePath, false))
            {
                //Get the worksheet data 
                WorkbookPart workbookPart = spreadsheetDocument.WorkbookPart;

                // Takes the first sheet whose name equals the configured worksheet name, comparing
                // as strings.
                Sheet plSheet = workbookPart.Workbook.Descendants<Sheet>().Where((s) => s.Name == mPluginOptions.Worksheet).FirstOrDefault();
                WorksheetPart plWorksheetPart = null;
                Worksheet worksheet = null;
                if (plSheet != null)
                {
                    plWorksheetPart = (WorksheetPart)workbookPart.GetPartById(plSheet.Id);
                    if (plWorksheetPart != null)
                    {
                        worksheet = plWorksheetPart.Worksheet;
                    }
                }

                if (plSheet == null || worksheet == null)
                {
                    // When only comments are wanted, a missing sheet is not an error and nothing
                    // is read. In every other mode it throws WORKSHEET_DOES_NOT_EXIST.
                    if (mReadOnlyComments)
                        return;
                    else
                    {
                        string worksheetNotAvailable = ErrorStringHelper.GetErrorDescription(mPropertyLoaderContext.Engine, "WORKSHEET_DOES_NOT_EXIST", mPluginOptions.Worksheet, mPluginOptions.Path);
                        throw new InvalidDataException(worksheetNotAvailable);
                    }
                }

                // The interpreter gets the static import options, so decimal parsing uses '.' to
                // match export. It is given the loader or the SourceContents, whichever this
                // reader was built with.
                PropertyLoaderFileDataInterpreter propertyLoaderFileDataInterpretor = new PropertyLoaderFileDataInterpreter(
                                                                                                                            mPropertyLoaderContext, mSequenceFileLoader,
                                                                                                                            mSourceContents, ExcelFileFormatOptions.GetImportPluginOptions(),
                                                                                                                            mReadOnlyComments, true, true,
                                                                                                                            PropertyLoaderSource.Spreadsheet
                                                                                                                           );
                foreach (Row r in worksheet.Descendants<Row>())
                {
                    List<string> lineData = new List<string>();

                    // Loop through each cell in the row and insert an "" for each empty cell - they can also not exist at all
                    foreach (Cell c in r)
                    {
                        // A cell without a reference is appended at the next position with no
                        // padding.
                        if (c.CellReference != null)
                        {
                            int columnIndex = GetColumnIndexOfCell(c);
                            // Skipped cells are filled with empty strings so each value lands at
                            // its column's zero-based index. For example, a row with only A1 and
                            // D1: after A the count is 1, D gives index 4, so two "" are added and
                            // D goes in at index 3.
                            while ((columnIndex - 1) != lineData.Count)
                            {
                                lineData.Add("");
                            }
                        }
                        // The cell's text goes back through the unescape step, because the file
                        // stores backslashes and line breaks as two-character escapes.
                        var cellValue = GetCellValue(c, workbookPart);
                        // Unescape the string we take from the file.
                        cellValue = ExcelPluginHelper.UnescapeCellValue(cellValue);
                        lineData.Add(cellValue);
                    }
                    // Take the line number from the row index when it is present, otherwise count the rows
                    if (r.RowIndex != null)
                        mLineNo = (int)r.RowIndex.Value;
                    else
                        ++mLineNo;
                    propertyLoaderFileDataInterpretor.InterpretLine(lineData, mLineNo);
                }

                // These three end-of-source steps run once, after every row, in this order.
                propertyLoaderFileDataInterpretor.ProcessEndOfSource();
                propertyLoaderFileDataInterpretor.ValidateEndOfFile();
                propertyLoaderFileDataInterpretor.HandleUnprocessedCommentsAtEndOfFile();
            }

        }

        /// <summary>
        /// Returns the stored text when the cell has no data type. Shared strings are looked up by
        /// index, and booleans become "False" for "0" and "True" for anything else. All other data
        /// types return the raw text.
        /// </summary>
        private static string GetCellValue(Cell cell, WorkbookPart wbPart)
        {
            // Falls back to the cell's whole inner text when it has no CellValue child.
            string value = cell.CellValue?.InnerText ?? cell.InnerText; // the string or the reference to a shared string
            if (cell.DataType == null) return value;

            switch (cell.DataType.Value)
            {
                case CellValues.SharedString:
                    // Lookup value in shared string table
                    var stringTable = wbPart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();
                    if (stringTable != null)
                    {
                        value =
                            stringTable.SharedStringTable
                                .ElementAt(int.Parse(value, System.Globalization.CultureInfo.CurrentCulture)).InnerText;
                    }
                    break;
                case CellValues.Boolean:
                    if (value == "0")
                        value = "False";
                    else
                        value = "True";
                    break;
            }
            return value;
        }

        private static int GetColumnIndexOfCell(Cell cell)
        {
            // Strips the digits of the row part, so "AB12" becomes "AB".
            string columnReference = Regex.Replace(cell.CellReference.Value, ExcelPluginConstants.NumbersRegex, ""); //remove row reference

            // CellReference is now something like B, AA, BCZ, just need to convert this to a number
            return columnReference.Aggregate(0, (s, c) => s * 26 + c - 65 + 1);
        }

        private PropertyLoaderContext mPropertyLoaderContext;                   // The PropertyLoaderContext.
        private ExcelFileFormatOptions mPluginOptions;                           // The Excel plugin options for this operation.
        private SequenceFileLoader mSequenceFileLoader;                         // The intermediate structure during an import. Not used for validation or properties summary.
        private SourceContents mSourceContents;                                // The properties file contents during a property summary. Not used for validation or import.
        private bool mReadOnlyComments;                                         // If we are only looking for comments.
        private int mLineNo;                                                    // The line number we are currently at in the properties file.
    }
}
