using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.TestStand.PropertyLoader.Utility;
using System.IO;
using System.Text.RegularExpressions;

using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.TestStand.PropertyLoader.DradeDex
{
    public static class ExcelPluginHelper
    {
        /// <summary>
        /// Returns the workbook's sheet names in workbook order, or an empty list when the file
        /// does not exist or any step fails.
        /// </summary>
        public static IList<string> GetWorksheetsInFile(string filePath)
        {
            List<string> worksheets = new List<string>();

            if (File.Exists(filePath))
            {
                try
                {
                    // Open a copy of the file in a temporary folder so we don't lock the original file
                    string fileName = Path.GetFileName(filePath);
                    string tempDir = Path.Combine(Path.GetTempPath(), "TestStand");
                    // Remembered so that only a folder created here is removed again afterwards.
                    bool dirExists = Directory.Exists(tempDir);
                    if (!dirExists)
                        Directory.CreateDirectory(tempDir);
                    string tempPath = Path.Combine(tempDir, fileName);
                    if (File.Exists(tempPath))
                    {
                        // A read-only leftover copy would make File.Delete throw, so its
                        // attributes are reset first.
                        File.SetAttributes(tempPath, FileAttributes.Normal);
                        File.Delete(tempPath);
                    }
                    File.Copy(filePath, tempPath, true);

                    // Get the worksheet names from the file
                    using (SpreadsheetDocument spreadsheetDocument = SpreadsheetDocument.Open(tempPath, false))
                    {
                        WorkbookPart workbookPart = spreadsheetDocument.WorkbookPart;
                        foreach (Sheet sheet in workbookPart.Workbook.Sheets)
                        {
                            worksheets.Add(sheet.Name);
                        }
                    }

                    // Delete the temporary copy
                    if (File.Exists(tempPath))
                    {
                        // The copy takes the original's attributes, and a read-only copy would
                        // block File.Delete.
                        File.SetAttributes(tempPath, FileAttributes.Normal);
                        File.Delete(tempPath);
                    }
                    if (!dirExists)
                        Directory.Delete(tempDir);
                }
                catch
                {
                    // No partial list: a failure after some names were read still returns empty.
                    worksheets.Clear();
                }
            }

            return worksheets;
        }

        /// <summary>
        /// Preceed all backslash and carraige returns and new lines with a backslash to escape their meaning
        /// </summary>
        internal static string EscapeCellValue(string cellValue)
        {
            // Backslashes go first. Done last, they would double the ones just added, so a line
            // break would read back as a backslash and an n.
            cellValue = cellValue.Replace("\\", "\\\\");
            cellValue = cellValue.Replace("\r", "\\r");
            cellValue = cellValue.Replace("\n", "\\n");
            return cellValue;
        }

        /// <summary>
        /// Opposite of EscapeCellValue
        /// Unescape escape characters in one pass from the left, so that an escaped backslash followed by an "r" gives a backslash and an "r" and not our control character
        /// </summary>
        internal static string UnescapeCellValue(string cellValue)
        {
            cellValue = Regex.Replace(cellValue, @"\\([\\rn])", m => m.Value == "\\r" ? "\r" : m.Value == "\\n" ? "\n" : "\\");
            return cellValue;
        }
    }
}
