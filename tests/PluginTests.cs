/*
 * Tests the spreadsheet property-loader plug-in the way the host reaches it: through MEF
 * discovery, then the plug-in's own calls with a context, a sequence file loader and the options
 * object the plug-in gives. Each test writes its sequence file as tab-separated text for the stub
 * loader. It builds or reads workbooks directly with the Open XML SDK, so each assertion checks
 * the cells or values the plug-in produced, not its own reading of them.
 */
using System;
using System.ComponentModel.Composition.Hosting;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.PropertyLoader;
using NationalInstruments.TestStand.PropertyLoader.DradeDex;
using Xunit;

namespace DradeDex.Tests
{
    /// <summary>
    /// Reaches the plug-in as TestStand does: through MEF, with a context, a loader and the options object that it gives.
    /// </summary>
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own folder, and
        /// Dispose removes it with its contents.
        /// </summary>
        readonly string mDir = Directory.CreateTempSubdirectory("dradedex").FullName;
        /// <summary>
        /// GetExportedValue throws unless the plug-in assembly's catalog yields exactly one
        /// IPropertyLoaderPlugins export.
        /// </summary>
        readonly IPropertyLoaderPlugins mPlugins = new CompositionContainer(new AssemblyCatalog(typeof(NIPropertyLoaderPlugins).Assembly))
                                                       .GetExportedValue<IPropertyLoaderPlugins>();

        public void Dispose()
        {
            Directory.Delete(mDir, true);
        }

        /// <summary>
        /// Single throws unless the discovered collection holds exactly one plug-in.
        /// </summary>
        IPropertyLoaderPlugin Plugin { get { return mPlugins.Single(); } }

        string SequenceFilePath { get { return Path.Combine(mDir, "sequence.txt"); } }

        /// <summary>
        /// Each argument is one line holding Sequence, Category, Name, Type, Value and an optional
        /// Alias, separated by tabs. The file is rewritten on each call, so a second call in a test
        /// replaces the properties.
        /// </summary>
        SequenceFileLoader Loader(params string[] properties)
        {
            File.WriteAllLines(SequenceFilePath, properties);
            return new SequenceFileLoader(SequenceFilePath);
        }

        /// <summary>
        /// The sequence context always names SequenceFilePath, so the stub FindFile resolves a
        /// relative source location inside the test folder.
        /// </summary>
        PropertyLoaderContext Context(Operation operation, string source)
        {
            return new PropertyLoaderContext { Engine = new Engine(), Operation = operation, SourceLocation = source,
                                               SequenceContext = new SequenceContext { SequenceFile = new SequenceFile { Path = SequenceFilePath } } };
        }

        /// <summary>
        /// OptionalColumnsToExport is a bit sum: the assertions show that 2 exports only the
        /// Category column and 7 exports all three optional columns.
        /// </summary>
        PropertyObject Options(PropertyLoaderContext context, string worksheet, int optionalColumns = 0)
        {
            PropertyObject options = Plugin.GetPluginSpecificOptions(context);
            options.SetValString("Worksheet", 0, worksheet);
            options.SetValNumber("OptionalColumnsToExport", 0, optionalColumns);
            return options;
        }

        void Export(SequenceFileLoader loader, string path, string worksheet, int optionalColumns)
        {
            PropertyLoaderContext context = Context(Operation.Export, path);
            Plugin.Export(context, loader, new ExportOptions(), Options(context, worksheet, optionalColumns), out _);
        }

        void Import(Operation operation, SequenceFileLoader loader, string path, string worksheet)
        {
            PropertyLoaderContext context = Context(operation, path);
            // ValidateImport has no summary parameter, so Validate takes this separate call.
            if (operation == Operation.Validate)
                Plugin.ValidateImport(context, loader, new ImportOptions(), Options(context, worksheet));
            else
                Plugin.Import(context, loader, new ImportOptions(), Options(context, worksheet), out _);
        }

        /// <summary>
        /// Writes a workbook of text cells, one worksheet per name.
        /// </summary>
        static void WriteWorkbook(string path, params (string Name, string[][] Rows)[] worksheets)
        {
            // Cells are written with the String data type, which stores the text in the cell
            // itself rather than in a shared string table.
            using (SpreadsheetDocument document = SpreadsheetDocument.Create(path, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new Workbook(new Sheets());
                foreach (var worksheet in worksheets)
                {
                    WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                    worksheetPart.Worksheet = new Worksheet(new SheetData(worksheet.Rows.Select((row, index) => new Row(
                        row.Select(text => new Cell { CellValue = new CellValue(text), DataType = CellValues.String })) { RowIndex = (uint)index + 1 })));
                    // SheetId counts the sheets already appended, giving 1, 2, … in argument
                    // order; the listing tests expect the names back in that order.
                    workbookPart.Workbook.Sheets.Append(new Sheet { Id = workbookPart.GetIdOfPart(worksheetPart), Name = worksheet.Name,
                                                                    SheetId = (uint)workbookPart.Workbook.Sheets.Count() + 1 });
                }
            }
        }

        /// <summary>
        /// Reads a worksheet's cells as "data type:text", Number where the cell has no data type.
        /// </summary>
        static List<string[]> ReadWorksheet(string path, string worksheet)
        {
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(path, false))
            {
                WorkbookPart workbookPart = document.WorkbookPart;
                Sheet sheet = workbookPart.Workbook.Descendants<Sheet>().Single(s => s.Name == worksheet);
                return ((WorksheetPart)workbookPart.GetPartById(sheet.Id)).Worksheet.Descendants<Row>().Select(row => row.Elements<Cell>().Select(cell =>
                {
                    string text = cell.CellValue.Text;
                    // For a shared string, the cell's text is an index into the shared string
                    // table, so the text is looked up there.
                    if (cell.DataType?.Value == CellValues.SharedString)
                        text = workbookPart.SharedStringTablePart.SharedStringTable.ElementAt(int.Parse(text)).InnerText;
                    // In Open XML a cell with no data type attribute holds a number, so it is
                    // labelled Number. For example, 42 reads as "Number:42" and true reads as
                    // "Boolean:1".
                    return (cell.DataType?.Value.ToString() ?? "Number") + ":" + text;
                }).ToArray()).ToList();
            }
        }

        [Fact]
        public void Discovery_gives_one_plugin_that_describes_itself_and_its_options()
        {
            Assert.Equal(1, mPlugins.Count);
            var information = new PropertyLoaderPluginInfo();
            Plugin.GetPluginInformation(information);
            Assert.Equal(("B4334892-570C-43CA-8170-D403522BB71F", SourceType.File, "xlsx"), (information.Id, information.Type, information.Extension));

            var overrideOptions = new OverrideOptions();
            Plugin.GetOverrideOption(Context(Operation.Import, ""), overrideOptions);
            Assert.True(overrideOptions.SupportsAliases && overrideOptions.SupportsGroups);
            Assert.NotNull(Plugin.GetPluginSpecificOptions(Context(Operation.Import, "")));
            Assert.NotNull(Plugin.GetPluginSpecificOptions(Context(Operation.Export, "")));
        }

        [Fact]
        public void Export_writes_a_new_workbook_with_typed_cells()
        {
            SequenceFileLoader loader = Loader("Main\tLocals\tLimit\tNumber\t42", "Main\tLocals\tMask\tNumber\t0x1F",
                                               "Main\tLocals\tOn\tBoolean\ttrue", "Main\tFileGlobals\tText\tString\t");
            // The value is set after loading because a line break cannot be stored in the
            // one-line-per-property sequence file.
            loader.Properties[3].Value = "a\nb";
            string path = Path.Combine(mDir, "new", "book.xlsx");

            Export(loader, path, "Props", 1 + 2 + 4);

            List<string[]> rows = ReadWorksheet(path, "Props");
            Assert.Equal(new[] { "Sequence", "Category", "Property", "Value", "Type" }.Select(h => "SharedString:" + h), rows[0]);
            // 42 becomes a number cell, while the hex 0x1F on the next row stays text, and a
            // Boolean is stored as 1.
            Assert.Equal(new[] { "SharedString:Main", "SharedString:Locals", "SharedString:Limit", "Number:42", "SharedString:Number" }, rows[1]);
            Assert.Equal("SharedString:0x1F", rows[2][3]);
            Assert.Equal("Boolean:1", rows[3][3]);
            // The newline is expected to come back as the two characters backslash and n.
            Assert.Equal("SharedString:a\\nb", rows[4][3]);
        }

        [Fact]
        public void Export_into_an_existing_workbook_replaces_only_its_worksheet_and_keeps_the_comments()
        {
            string path = Path.Combine(mDir, "book.xlsx");
            WriteWorkbook(path, ("Other", new[] { new[] { "keep" } }), ("Props", new[] { new[] { "// note" }, new[] { "Property", "Value" }, new[] { "Old", "1" } }));

            // Every property has an alias, and only the Category column is requested, so the new
            // header is Category, Alias, Value.
            Export(Loader("Main\tLocals\tLimit\tNumber\t42\tLimitAlias"), path, "Props", 2);

            Assert.Equal(new[] { "Other", "Props" }, ExcelPluginHelper.GetWorksheetsInFile(path));
            Assert.Equal("String:keep", ReadWorksheet(path, "Other").Single().Single());
            // Split(':')[1] drops the data type label; none of these texts contains a colon. The
            // comment row from the old worksheet stays ahead of the new header, and the old rows
            // are gone.
            Assert.Equal(new[] { "// note", "Category Alias Value", "Locals LimitAlias 42" },
                         ReadWorksheet(path, "Props").Select(row => string.Join(" ", row.Select(cell => cell.Split(':')[1]))));
            Assert.True(File.Exists(path + ".bak"));
        }

        [Fact]
        public void Import_sets_values_by_name_and_by_alias_from_a_workbook_beside_the_sequence_file()
        {
            string path = Path.Combine(mDir, "beside.xlsx");
            // The ByAlias worksheet is written first; the export then adds ByName to the same
            // workbook.
            WriteWorkbook(path, ("ByAlias", new[] { new[] { "Alias", "Value" }, new[] { "LimitAlias", "0x10" } }));
            SequenceFileLoader exported = Loader("Main\tLocals\tLimit\tNumber\t2.5\tLimitAlias", "Main\tLocals\tOn\tBoolean\tFalse", "Main\tLocals\tText\tString\t");
            // The text holds a real newline and a literal backslash-r, so the round trip must keep
            // the two apart.
            exported.Properties[2].Value = "a\nb\\r";
            Export(exported, path, "ByName", 1 + 2);

            // The values differ from the exported ones, so the assertion shows that the import
            // changed them.
            SequenceFileLoader loader = Loader("Main\tLocals\tLimit\tNumber\t0\tLimitAlias", "Main\tLocals\tOn\tBoolean\tTrue", "Main\tLocals\tText\tString\tx");
            // The bare file name resolves beside the sequence file through Engine.FindFile.
            Import(Operation.Import, loader, "beside.xlsx", "ByName");
            Assert.Equal(new[] { "2.5", "False", "a\nb\\r" }, loader.Properties.Select(p => p.Value));

            Import(Operation.Import, loader, "beside.xlsx", "ByAlias");
            // A hex integer passes the Number check and is stored as the text it was given.
            Assert.Equal("0x10", loader.Properties[0].Value);
        }

        [Fact]
        public void Validate_leaves_the_values_and_refuses_a_bad_one_naming_the_file_and_its_line()
        {
            string path = Path.Combine(mDir, "book.xlsx");
            WriteWorkbook(path, ("Good", new[] { new[] { "Property", "Value" }, new[] { "Limit", "7" } }),
                                ("Bad", new[] { new[] { "// comment" }, new[] { "Property", "Value" }, new[] { "Limit", "seven" } }));
            SequenceFileLoader loader = Loader("Main\tLocals\tLimit\tNumber\t1");

            Import(Operation.Validate, loader, path, "Good");
            // Validation reads the value 7 but leaves the loader's value at 1.
            Assert.Equal("1", loader.Properties[0].Value);

            var exception = Assert.Throws<InvalidDataException>(() => Import(Operation.Validate, loader, path, "Bad"));
            Assert.Contains(path, exception.Message);
            Assert.Contains("Line: 3" + Environment.NewLine, exception.Message);
        }

        [Fact]
        public void Summary_lists_the_rows_of_a_worksheet_without_a_loader()
        {
            string path = Path.Combine(mDir, "book.xlsx");
            // There is no Category column, and with no loader the row is not matched against any
            // property.
            WriteWorkbook(path, ("Props", new[] { new[] { "Sequence", "Property", "Value", "Type" }, new[] { "Main", "Limit", "5", "Number" } }));
            PropertyLoaderContext context = Context(Operation.Import, path);
            var items = new ImportPropertyItems();

            // Options is written in full because inside this class the bare name means the Options
            // helper method.
            Plugin.GetImportPropertyItems(context, items, new PropertySourceGroups(), new NationalInstruments.TestStand.PropertyLoader.Options(), Options(context, "Props"));

            PropertyItem item = items.Single();
            Assert.Equal(("Main", "Limit", "5", "Number"), (item.Sequence, item.Name, item.Value, item.Type));
        }

        [Fact]
        public void Worksheets_of_a_workbook_are_listed_and_a_missing_file_has_none()
        {
            string path = Path.Combine(mDir, "book.xlsx");
            WriteWorkbook(path, ("First", new string[0][]), ("Second", new string[0][]));

            Assert.Equal(new[] { "First", "Second" }, ExcelPluginHelper.GetWorksheetsInFile(path));
            // A missing file is expected to list no worksheets rather than throw.
            Assert.Empty(ExcelPluginHelper.GetWorksheetsInFile(Path.Combine(mDir, "missing.xlsx")));
        }

        [Fact]
        public void Errors_name_what_is_wrong()
        {
            string path = Path.Combine(mDir, "book.xlsx");
            WriteWorkbook(path, ("Props", new[] { new[] { "Property", "Value" } }));
            SequenceFileLoader loader = Loader("Main\tLocals\tLimit\tNumber\t1");

            // An absolute path to a file that does not exist throws FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => Import(Operation.Import, loader, Path.Combine(mDir, "missing.xlsx"), "Props"));
            Assert.Contains("'Nope' does not exist", Assert.Throws<InvalidDataException>(() => Import(Operation.Import, loader, path, "Nope")).Message);
            Assert.Contains("worksheet is empty", Assert.Throws<InvalidDataException>(() => Import(Operation.Import, loader, path, "")).Message);
            // A relative path is refused on export, although import accepted the bare name
            // "beside.xlsx".
            Assert.Contains("not absolute", Assert.Throws<InvalidDataException>(() => Export(loader, "book.xlsx", "Props", 2)).Message);
            Assert.Contains("extension", Assert.Throws<InvalidDataException>(() => Export(loader, Path.Combine(mDir, "book.csv"), "Props", 2)).Message);
            // The value 1 + 4 leaves out the Category column, and the property has no alias, so
            // the export is refused.
            Assert.Contains("Category", Assert.Throws<InvalidDataException>(() => Export(loader, path, "Props", 1 + 4)).Message);
        }
    }
}
