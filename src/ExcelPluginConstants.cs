namespace NationalInstruments.TestStand.PropertyLoader.DradeDex
{
    /// <summary>
    /// Constants class
    /// </summary>
    static class ExcelPluginConstants
    {
        /// <summary>
        /// Unanchored and allows zero digits, so IsMatch succeeds on any string.
        /// </summary>
        internal const string NumbersRegex = "[0-9]*";

        /// <summary>
        /// Folder name which exists in the language directory, e.g. "English\TestStand"
        /// </summary>
        internal const string TestStandDir = "TestStand";

        /// <summary>
        /// Includes the leading dot.
        /// </summary>
        internal const string FileExtension = ".xlsx";
    }
}
