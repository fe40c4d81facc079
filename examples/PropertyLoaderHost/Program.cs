/*
 * Runs one property-loader job from the command line: it builds a MEF container over the plug-in's
 * assembly, takes the plug-in collection it exports and dispatches on the first argument. Every
 * command except info works with the first plug-in in that collection. CreateContext and
 * CreateOptions give each command a fresh context and worksheet-bearing options. The exit code is
 * 0 on success; it is 1 after printing the usage text for an unknown command, or after printing
 * the message of any exception.
 */
using System;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.PropertyLoader;
using NationalInstruments.TestStand.PropertyLoader.DradeDex;

namespace PropertyLoaderHost
{
    /// <summary>
    /// Does TestStand's part, with the TestStand stand-in of stubs/: finds the plug-in through MEF and runs one of its jobs.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The optional columns value is a sum of flags; for example, 3 exports the Sequence and
        /// Category columns, and 6 exports Category and Type.
        /// </summary>
        const string Usage = "usage: info | export <sequence file> <workbook.xlsx> <worksheet> <optional columns: 1 Sequence + 2 Category + 4 Type>"
                             + " | import|validate <sequence file> <workbook.xlsx> <worksheet> | summary <workbook.xlsx> <worksheet> | worksheets <workbook.xlsx>";

        static int Main(string[] args)
        {
            try
            {
                // The catalog scans only the assembly that defines NIPropertyLoaderPlugins.
                // GetExportedValue throws unless exactly one IPropertyLoaderPlugins export
                // matches, and the catch below reports that failure.
                var container = new CompositionContainer(new AssemblyCatalog(typeof(NIPropertyLoaderPlugins).Assembly));
                IPropertyLoaderPlugins plugins = container.GetExportedValue<IPropertyLoaderPlugins>();
                // First() throws on an empty collection, before any argument is looked at.
                IPropertyLoaderPlugin plugin = plugins.First();
                PropertyLoaderContext context;
                PropertyObject options;
                SequenceFileLoader loader;
                string summary;

                // With no arguments the switch value is "", which matches no case, so the usage
                // text is printed.
                switch (args.Length == 0 ? "" : args[0])
                {
                    case "info":
                        foreach (IPropertyLoaderPlugin each in plugins)
                        {
                            var info = new PropertyLoaderPluginInfo();
                            each.GetPluginInformation(info);
                            Console.WriteLine($"{info.Id}: {info.Description}, {info.Type} {info.FormatDescription}, extension {info.Extension}, icon {info.IconName}");
                            var overrideOptions = new OverrideOptions();
                            // No workbook or sequence file is needed only to query options, so
                            // both are passed as null.
                            each.GetOverrideOption(CreateContext(Operation.Import, null, null), overrideOptions);
                            Console.WriteLine($"  supports aliases: {overrideOptions.SupportsAliases}, groups: {overrideOptions.SupportsGroups}");
                            foreach (Operation operation in new[] { Operation.Import, Operation.Export })
                                Console.WriteLine($"  {operation} options: {each.GetPluginSpecificOptions(CreateContext(operation, null, null))?.GetType().Name ?? "none"}");
                        }
                        return 0;

                    case "export":
                        // The sequence file is args[1] and the workbook is args[2]. Missing
                        // arguments throw IndexOutOfRangeException, which ends in exit code 1.
                        context = CreateContext(Operation.Export, args[2], args[1]);
                        options = CreateOptions(plugin, context, args[3]);
                        // double.Parse follows the current culture, and a non-numeric value
                        // throws.
                        options.SetValNumber("OptionalColumnsToExport", 0, double.Parse(args[4]));
                        loader = new SequenceFileLoader(args[1]);
                        plugin.Export(context, loader, new ExportOptions(), options, out summary);
                        Console.WriteLine($"Exported {loader.Properties.Count} properties to worksheet {args[3]} of {args[2]}.");
                        return 0;

                    case "import":
                    case "validate":
                        context = CreateContext(args[0] == "import" ? Operation.Import : Operation.Validate, args[2], args[1]);
                        options = CreateOptions(plugin, context, args[3]);
                        loader = new SequenceFileLoader(args[1]);
                        // Validation only checks the worksheet against the sequence file, so
                        // nothing is listed afterwards. Any failure reaches the catch as an
                        // exception.
                        if (context.Operation == Operation.Validate)
                        {
                            plugin.ValidateImport(context, loader, new ImportOptions(), options);
                            Console.WriteLine($"Worksheet {args[3]} of {args[2]} is valid for {args[1]}.");
                            return 0;
                        }
                        plugin.Import(context, loader, new ImportOptions(), options, out summary);
                        foreach (PropertyItem property in loader.Properties)
                            Console.WriteLine($"{property.Sequence}\t{property.Category}.{property.Name} = {property.Value}");
                        return 0;

                    case "summary":
                        // Summary reads the workbook alone, so the context carries no sequence
                        // file, and the worksheet is args[2].
                        context = CreateContext(Operation.Import, args[1], null);
                        var items = new ImportPropertyItems();
                        plugin.GetImportPropertyItems(context, items, new PropertySourceGroups(), new Options(), CreateOptions(plugin, context, args[2]));
                        foreach (PropertyItem item in items)
                            Console.WriteLine($"{item.Sequence}\t{item.Category}\t{item.Name}{item.Alias}\t{item.Value}\t{item.Type}");
                        return 0;

                    case "worksheets":
                        foreach (string worksheet in ExcelPluginHelper.GetWorksheetsInFile(args[1]))
                            Console.WriteLine(worksheet);
                        return 0;
                }
                // Reached only when args[0] matches no case.
                Console.Error.WriteLine(Usage);
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception.Message);
            }
            return 1;
        }

        static PropertyLoaderContext CreateContext(Operation operation, string workbook, string sequenceFile)
        {
            // Each call creates a new Engine. A null sequenceFile still yields a SequenceContext,
            // whose SequenceFile is null.
            return new PropertyLoaderContext { Engine = new Engine(), Operation = operation, SourceLocation = workbook,
                                               SequenceContext = new SequenceContext { SequenceFile = sequenceFile == null ? null : new SequenceFile { Path = sequenceFile } } };
        }

        static PropertyObject CreateOptions(IPropertyLoaderPlugin plugin, PropertyLoaderContext context, string worksheet)
        {
            // Options are taken from the plug-in for this context's operation, and the worksheet
            // name is then stored under "Worksheet".
            PropertyObject options = plugin.GetPluginSpecificOptions(context);
            options.SetValString("Worksheet", 0, worksheet);
            return options;
        }
    }
}
