using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using NationalInstruments.TestStand.PropertyLoader.Utility;

namespace NationalInstruments.TestStand.PropertyLoader.DradeDex
{
    /// <summary>
    /// Writer for Excel sequences (.xlsx)
    /// </summary>
    class ExcelWriter
    {
        PropertyLoaderContext mPropertyLoaderContext;
        ExcelFileFormatOptions mPluginOptions;
        SequenceFileLoader mSequenceFileLoader;

        ///<summary> Class constructor </summary>
        internal ExcelWriter(PropertyLoaderContext propertyLoaderContext, SequenceFileLoader sequenceFileLoader, ExcelFileFormatOptions excelFileFormatOptions)
        {
            mPropertyLoaderContext = propertyLoaderContext;
            mPluginOptions = excelFileFormatOptions;
            mSequenceFileLoader = sequenceFileLoader;
        }

        /// <summary>
        /// Writes a file to the given path.
        /// </summary>
        internal void Export()
        {
            // Both checks run before anything on disk is touched.
            MiscHelper.ValidateFileExtension(mPropertyLoaderContext.Engine, mPluginOptions.Path, ExcelPluginConstants.FileExtension);
            MiscHelper.ValidateIfAbsolutePath(mPropertyLoaderContext.Engine, mPluginOptions.Path);

            // An existing file is never recreated, whatever the option said. It is backed up, and
            // only the target worksheet is replaced.
            if (File.Exists(mPluginOptions.Path))
            {
                //if mPluginOptions.OverwriteExistingFile == false, all sequences in the input sequence are added to the existing results file.
                mPluginOptions.OverwriteExistingFile = false;
            }

            if (!mPluginOptions.OverwriteExistingFile)
            {
                //Backup target file because we will modify it later. Note that if user supplies same input and output path, input sequence in ProcessModel/property loaded data is modified.
                MiscHelper.BackupFile(mPluginOptions.Path);

                // Reads only comment rows of the target sheet, and a missing sheet is not an error
                // in this mode.
                ExcelReader reader = new ExcelReader(mPropertyLoaderContext, mSequenceFileLoader, null, mPluginOptions, readOnlyComments: true);
                reader.Import();
            }

            PropertyLoaderFileDataCreator fileDataCreator = new PropertyLoaderFileDataCreator(mPropertyLoaderContext, mSequenceFileLoader, mPluginOptions.GetExportPluginOptions());
            // Built after the read above, so whatever that read stored in the loader is part of
            // the data.
            var dataToInsertInSheet = fileDataCreator.GetDataToInsertInFile();

            string directoryLocation = Path.GetDirectoryName(mPluginOptions.Path);
            Directory.CreateDirectory(directoryLocation);

            // A new workbook already holds an empty sheet with this name, which is then replaced
            // below like any existing one.
            if(File.Exists(mPluginOptions.Path) == false)
            {
                //create excel file
                CreateWorkbook(mPluginOptions.Path, mPluginOptions.Worksheet);
            }

            using (SpreadsheetDocument spreadsheetDocument = SpreadsheetDocument.Open(mPluginOptions.Path, true))
            {
                //working with the excel file
                WorkbookPart workbookPart = spreadsheetDocument.WorkbookPart;
                Sheets sheets = spreadsheetDocument.WorkbookPart.Workbook.GetFirstChild<Sheets>();
                Sheet sheet = workbookPart.Workbook.Descendants<Sheet>().Where(s => s.Name == mPluginOptions.Worksheet).FirstOrDefault();

                //delete existing sheet if any, add new sheet/worksheet
                if (sheet != null)
                {
                    // Replacing instead of editing drops every row that is not in the new data.
                    workbookPart.Workbook.Sheets.RemoveChild(sheet);
                }

                WorksheetPart worksheetPart = spreadsheetDocument.WorkbookPart.AddNewPart<WorksheetPart>();
                worksheetPart.Worksheet = new Worksheet(new SheetData());

                // Get a unique ID for the new sheet.
                string relationshipId = spreadsheetDocument.WorkbookPart.GetIdOfPart(worksheetPart);

                // Sheet ids must be unique: the highest remaining id plus one, e.g. ids 1 and 3
                // give 4. The id is 1 when no sheet is left.
                uint sheetId = 1;
                if (sheets.Elements<Sheet>().Count() > 0)
                {
                    sheetId = sheets.Elements<Sheet>().Select(s => s.SheetId.Value).Max() + 1;
                }

                //Create excel sheet
                sheet = new Sheet() { Id = relationshipId, SheetId = sheetId, Name = mPluginOptions.Worksheet };
                // Appended last, so a replaced worksheet moves to the end of the tabs.
                sheets.Append(sheet);

                // Get the sheetPart inserted just now
                WorksheetPart justInsertedSheetPart = (WorksheetPart)workbookPart.GetPartById(sheet.Id);

                //creating sharedStringPart as we need to save string in between.
                SharedStringTablePart shareStringPart;
                // An existing table is reused, since cells of other worksheets refer to it by
                // index.
                if (spreadsheetDocument.WorkbookPart.GetPartsOfType<SharedStringTablePart>().Count() > 0)
                {
                    shareStringPart = spreadsheetDocument.WorkbookPart.GetPartsOfType<SharedStringTablePart>().First();
                }
                else
                {
                    shareStringPart = spreadsheetDocument.WorkbookPart.AddNewPart<SharedStringTablePart>();
                }

                //insert value in each cell of each row
                uint index = 0;
                foreach (List<CellData> rowData in dataToInsertInSheet)
                {
                    index++;
                    Row rowToInsertInExcel = new Row();
                    // Rows are numbered 1, 2, 3 without gaps, in the order of the data.
                    rowToInsertInExcel.RowIndex = index;

                    for (int cellIndex = 0; cellIndex < rowData.Count; cellIndex++)
                    {
                        // Cells get no CellReference, so the reader places them side by side from
                        // column A.
                        Cell cell = CreateCell(rowData[cellIndex], shareStringPart);
                        rowToInsertInExcel.AppendChild(cell);
                    }

                    //Insert new row in the appropriate sheet.
                    justInsertedSheetPart.Worksheet.GetFirstChild<SheetData>().AppendChild(rowToInsertInExcel);
                }

                //Saving insertion
                justInsertedSheetPart.Worksheet.Save();
                workbookPart.Workbook.Save();
            }
        }

        /// <summary>
        /// Creates and returns a workbook cell, after putting in cell value.
        /// </summary>
        /// <param name="cellData">CellData</param>
        /// <param name="shareStringPart">Placeholder for cell data of type string</param>
        /// <returns>Created and modified cell</returns>
        static Cell CreateCell(CellData cellData, SharedStringTablePart shareStringPart)
        {
            Cell cell = new Cell();

            // A cell type not listed here leaves a cell with no value.
            switch (cellData.CellType)
            {
                case CellDataType.Number:
                    // A value containing 0x, 0b or 0c anywhere, e.g. "0x1F", is stored as a shared
                    // string so the text is kept as given. Unlike String cells, it is not escaped.
                    if (cellData.CellValue.Contains("0c") || cellData.CellValue.Contains("0C") || cellData.CellValue.Contains("0b") || cellData.CellValue.Contains("0B") || cellData.CellValue.Contains("0x") || cellData.CellValue.Contains("0X"))
                    {
                        //The prefixes 0c, 0b and 0x are generally interpreted as a number; hence insert this as shared string item.
                        int index = InsertSharedStringItem(cellData.CellValue, shareStringPart);
                        cell.CellValue = new CellValue(index.ToString(CultureInfo.CurrentCulture));
                        cell.DataType = new EnumValue<CellValues>(CellValues.SharedString);
                    }
                    else
                    {
                        // No data type means numeric, and the text goes in unchanged.
                        cell.CellValue = new CellValue(cellData.CellValue);
                    }

                    break;

                case CellDataType.Boolean:
                    string booleanCellValue = "0";
                    // Any value other than "true", in any case, is written as false.
                    if (cellData.CellValue.StringEqualsIgnoreCase("true"))
                    {
                        booleanCellValue = "1";
                    }
                    cell.CellValue = new CellValue(booleanCellValue);
                    cell.DataType = new EnumValue<CellValues>(CellValues.Boolean);
                    break;

                case CellDataType.String:
                    // Escaping keeps backslashes and line breaks intact for ExcelReader, which
                    // unescapes every cell.
                    string newCellValue = ExcelPluginHelper.EscapeCellValue(cellData.CellValue);
                    int sharedStringIndex = InsertSharedStringItem(newCellValue, shareStringPart);
                    cell.CellValue = new CellValue(sharedStringIndex.ToString(CultureInfo.CurrentCulture));
                    cell.DataType = new EnumValue<CellValues>(CellValues.SharedString);
                    break;
            }

            return cell;
        }

        /// <summary>
        /// For every new string (shared string item) add it to shareStringPart (xml file to store any string).
        /// </summary>
        /// <param name="text">Shared string</param>
        /// <param name="shareStringPart">Shared string part (xml file to store any string)</param>
        /// <returns>Index</returns>
        static int InsertSharedStringItem(string text, SharedStringTablePart shareStringPart)
        {
            // If the part does not contain a SharedStringTable, create one.
            if (shareStringPart.SharedStringTable == null)
            {
                shareStringPart.SharedStringTable = new SharedStringTable();
            }

            // The index is the position in the table: that of the first equal item, or the table
            // size for a new item. For example, with [a, b], "b" gives 1, and "c" gives 2 and is
            // appended.
            bool exists = false;
            int index = 0;
            foreach (SharedStringItem item in shareStringPart.SharedStringTable.Elements<SharedStringItem>())
            {
                if (item.InnerText == text)
                {
                    exists = true;
                    break;
                }

                index++;
            }

            if (!exists)
            {
                var item = new Text(text);
                // Preserve keeps leading and trailing spaces, which XML readers could otherwise
                // drop.
                item.Space = new EnumValue<SpaceProcessingModeValues>(SpaceProcessingModeValues.Preserve);
                shareStringPart.SharedStringTable.AppendChild(new SharedStringItem(item));
                shareStringPart.SharedStringTable.Save();
            }

            return index;
        }

        /// <summary>
        /// Create a new Excel file to store export results.
        /// </summary>
        /// <param name="filePath">File path</param>
        /// <param name="worksheetName">Worksheet name</param>
        static void CreateWorkbook(string filePath, string worksheetName)
        {
            // Create a spreadsheet document by supplying the file path. By default, AutoSave is set to true.
            using (SpreadsheetDocument spreadsheetDocument = SpreadsheetDocument.Create(filePath, SpreadsheetDocumentType.Workbook))
            {
                // Add another empty workbook
                WorkbookPart workbookPart = spreadsheetDocument.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();

                WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                worksheetPart.Worksheet = new Worksheet(new SheetData());

                // Export looks the Sheets element up with GetFirstChild, so it must exist.
                Sheets sheets = spreadsheetDocument.WorkbookPart.Workbook.AppendChild(new Sheets());

                // It is the only sheet, so SheetId is 1. Id ties the sheet to its worksheet part.
                Sheet sheet = new Sheet() { Id = spreadsheetDocument.WorkbookPart.GetIdOfPart(worksheetPart), SheetId = 1, Name = worksheetName };
                sheets.Append(sheet);

                workbookPart.Workbook.Save();
            }
        }
    }
}
