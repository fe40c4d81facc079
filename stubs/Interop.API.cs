// Stand-in for TestStand's engine API (NationalInstruments.TestStand.Interop.API), part of the host program that
// loads the plug-in. It holds only the members that the plug-in, its tests and the example host call.
using System.Collections.Generic;
using System.IO;

namespace NationalInstruments.TestStand.Interop.API
{
    public enum PropertyValueTypes { PropValType_Container }
    public enum FindFilePromptOptions { FindFilePromptOptions_PromptNever }
    public enum FindFileSearchListOptions { FindFileSearchListOptions_SearchSequenceFileDir }

    public class Engine
    {
        /// <summary>
        /// Creates a new, empty container.
        /// </summary>
        public PropertyObject NewPropertyObject(PropertyValueTypes valueType, bool asArray, string typeNameParam, int options)
        {
            return new PropertyObject();
        }

        /// <summary>
        /// Looks for a file in the folder of the given sequence file. It never prompts.
        /// </summary>
        public bool FindFile(string fileToFind, out string absolutePath, out bool userCancelled, FindFilePromptOptions promptOption,
                             FindFileSearchListOptions searchListOptions, bool isCommand, object currentSequenceFile)
        {
            absolutePath = null;
            userCancelled = false;
            SequenceFile sequenceFile = currentSequenceFile as SequenceFile;
            if (sequenceFile != null)
            {
                string candidate = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(sequenceFile.Path)), fileToFind);
                if (File.Exists(candidate))
                    absolutePath = Path.GetFullPath(candidate);
            }
            return absolutePath != null;
        }
    }

    /// <summary>
    /// A container of named values. Reading a name that does not exist throws.
    /// </summary>
    public class PropertyObject
    {
        public string GetValString(string lookupString, int options)
        {
            return (string)GetValue(lookupString);
        }

        public double GetValNumber(string lookupString, int options)
        {
            return (double)GetValue(lookupString);
        }

        public bool Exists(string lookupString, int options)
        {
            return mValues.ContainsKey(lookupString);
        }

        public void SetValString(string lookupString, int options, string newValue)
        {
            mValues[lookupString] = newValue;
        }

        public void SetValNumber(string lookupString, int options, double newValue)
        {
            mValues[lookupString] = newValue;
        }

        private object GetValue(string lookupString)
        {
            object value;
            if (!mValues.TryGetValue(lookupString, out value))
                throw new KeyNotFoundException("Unknown variable or property name '" + lookupString + "'.");
            return value;
        }

        private Dictionary<string, object> mValues = new Dictionary<string, object>();
    }

    public class SequenceContext
    {
        public SequenceFile SequenceFile { get; set; }
    }

    public class SequenceFile
    {
        public string Path { get; set; }
    }
}
