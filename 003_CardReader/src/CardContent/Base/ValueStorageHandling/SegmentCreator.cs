using CardReader.Application;
using CardReader.Extenstions;
using CardReader.Files;
using CardReader.Logging;
using CardReader.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace CardReader.CardContent.Base.ValueStorageHandling
{
    /// <summary>
    /// Base for loaders that read a card memory layout definition into FileContent; getAllCaptions
    /// needs regCaption set before it is called.
    /// </summary>
    public class SegmentCreator
    {
        protected const string RessourceNamespace = "ElroRo.Resources.";
        protected const string RessourceNamespace_Loader = "CardReaderAufwerter.Resources.";

        protected string[] FileContent;
        protected MemoryHandling _memoryHandling => Application_Values_CardReader.ReaderSetting.MemoryHandling;

        private static string ResourceKey => "RESOURCE_KEY_PLACEHOLDER";

        /// <summary>
        /// Lookup order is the first resource namespace, then the loader namespace, then a plain
        /// file on disk; the first match wins. Returns false only when an exception is caught; if
        /// nothing is found it still returns true and leaves FileContent unchanged.
        /// </summary>
        protected bool FillContent(string fileName)
        {
            var retValue = true;
            try
            {
                string base64String = string.Empty;
                Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(RessourceNamespace + fileName);
                // Both streams are opened up front even though at most one is read.
                Stream manifestResourceStream_Loader = Assembly.GetExecutingAssembly().GetManifestResourceStream(RessourceNamespace_Loader + fileName);
                if (manifestResourceStream != null)
                {
                    // Lines are joined without separators, so a base64 payload wrapped across
                    // lines becomes one string.
                    using (StreamReader sr = new StreamReader(manifestResourceStream, Encoding.Default))
                    {
                        while (!sr.EndOfStream) base64String += sr.ReadLine();
                    }
                    var EntschluesseltString = StaticFun.StringEntschluesseln(base64String, ResourceKey);
                    if (EntschluesseltString != null)
                    {
                        // RemoveEmptyEntries drops blank lines, so indexes in FileContent do not
                        // match line numbers in the source text.
                        FileContent = EntschluesseltString.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                        if (_memoryHandling.CreateBackup) File.WriteAllText(Path.GetFileNameWithoutExtension(fileName) + ".bak", EntschluesseltString);
                    }
                }
                else if (manifestResourceStream_Loader != null)
                {
                    using (StreamReader sr = new StreamReader(manifestResourceStream_Loader, Encoding.Default))
                    {
                        while (!sr.EndOfStream) base64String += sr.ReadLine();
                    }
                    var EntschluesseltString = StaticFun.StringEntschluesseln(base64String, ResourceKey);
                    if (EntschluesseltString != null) FileContent = EntschluesseltString.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                    // Unlike the first branch, this backup write also runs when decryption
                    // returned null.
                    if (_memoryHandling.CreateBackup) File.WriteAllText(Path.GetFileNameWithoutExtension(fileName) + ".bak", EntschluesseltString);
                }
                else if (File.Exists(fileName))
                {
                    var temp = new List<string>();
                    using (StreamReader sr = new StreamReader(fileName, Encoding.Default))
                    {
                        while (!sr.EndOfStream) temp.Add(sr.ReadLine());
                    }
                    FileContent = temp.ToArray();
                    var str = string.Empty;
                    foreach (var item in FileContent) str += item + Environment.NewLine;
                    // A plain file is encrypted with the same key before writing the backup, so
                    // its backup has the same format as an embedded resource.
                    var EntschluesseltString = StaticFun.StringVerschluesseln(str, ResourceKey);
                    if (_memoryHandling.CreateBackup) File.WriteAllText(Path.GetFileNameWithoutExtension(fileName) + ".bak", EntschluesseltString);
                }
            }
            catch (Exception ex)
            {
                Logger_Reader.WriteError(ex, DebugLevel.None);
                retValue = false;
            }
            return retValue;
        }


        public Dictionary<int, Dictionary<string, CardMemoryValueBase>> ContainingValues = new Dictionary<int, Dictionary<string, CardMemoryValueBase>>();
        public Dictionary<int, List<CardMemoryCrcBase>> Containingcrcs = new Dictionary<int, List<CardMemoryCrcBase>>();
        public Dictionary<int, Dictionary<string, CardMemoryValueBase>> InputNeeded = new Dictionary<int, Dictionary<string, CardMemoryValueBase>>();

        protected string regCommentStr = "";
        protected Regex regCaption = null;
        protected string CommentCharacters = ":";
        protected int CaptionByteCount = 0;

        /// <summary>
        /// Every line is tested, so duplicate captions appear more than once in the result, in file
        /// order.
        /// </summary>
        public List<string> getAllCaptions()
        {
            var retlist = new List<string>();
            for (int i = 0; i < FileContent.Length; i++)
            {
                var m = regCaption.Match(FileContent[i]);
                if (m.Success) retlist.Add(m.Groups["caption"].Value.Trim());
            }
            return retlist;
        }

        /// <summary>
        /// Returns 0 both when the key is missing and when DecString_To_Byte yields null, so a
        /// stored value of 0 cannot be told apart from an absent or unparsable one.
        /// </summary>
        protected byte GetValue(SortedList<string, string> liste, string type)
        {
            string InputValue;
            if (!liste.TryGetValue(type, out InputValue)) return 0;
            var data = InputValue.DecString_To_Byte();
            if (data == null)
            {
                return 0;
            }
            else return (byte)data;
        }
    }
}
