/*
 * Provides file helpers rooted at a fixed data directory. Writes go to a sibling .tmp file first,
 * and the destination is swapped in only after the text is written; List hides those temp files.
 */
using System;
using System.IO;

namespace SOLNOTEC.Support
{
    public class SOLNOTECFile
    {
        public const string getSOLNOTECDirectory = "/user/Data/ThirdParty/SOLNOTEC/";
        public const string getSOLNOTECLogger = "/user/Data/ThirdParty/SOLNOTEC/logs/";
        public const string tempExtension = ".tmp";
        public static Action<string> onConsole;
        /// <summary>
        /// Returns at once when the SOLNOTEC directory exists; otherwise creates /user/Data and
        /// then that directory.
        /// </summary>
        public static void checkDirectory()
        {
            onConsole?.Invoke($"SOLNOTECFile.checkDirectory()");
            DirectoryInfo solnotecDir = new DirectoryInfo(getSOLNOTECDirectory);
            if (solnotecDir.Exists)
                return;
            DirectoryInfo dataDir = new DirectoryInfo($"/user/Data");
            if (!dataDir.Exists)
                dataDir.Create();
            if (!solnotecDir.Exists)
                solnotecDir.Create();
        }
        public static void EnsureDirectory(string directory)
        {
            onConsole?.Invoke($"SOLNOTECFile.EnsureDirectory() - {directory}");
            checkDirectory();
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
        }
        /// <summary>
        /// The temp file sits in the same directory as the destination, so Replace or Move only
        /// renames within it. If the destination vanishes between the Exists check and Replace, the
        /// FileNotFoundException falls back to Move.
        /// </summary>
        public static void WriteAtomic(string directory, string fileName, string contents)
        {
            onConsole?.Invoke($"SOLNOTECFile.WriteAtomic() - {directory}{fileName}");
            EnsureDirectory(directory);
            string tempPath = Path.Combine(directory, fileName + tempExtension);
            string destPath = Path.Combine(directory, fileName);
            File.WriteAllText(tempPath, contents);
            if (File.Exists(destPath))
            {
                try { File.Replace(tempPath, destPath, null); }
                catch (FileNotFoundException) { File.Move(tempPath, destPath); }
            }
            else
                File.Move(tempPath, destPath);
        }
        public static void Delete(string directory, string fileName)
        {
            onConsole?.Invoke($"SOLNOTECFile.Delete() - {directory}{fileName}");
            string filePath = Path.Combine(directory, fileName);
            if (File.Exists(filePath)) File.Delete(filePath);
        }
        public static bool Exists(string directory, string fileName)
        {
            onConsole?.Invoke($"SOLNOTECFile.Exists() - {directory}{fileName}");
            string filePath = Path.Combine(directory, fileName);
            return File.Exists(filePath);
        }
        /// <summary>
        /// A flag is the file's presence; turning it on writes a timestamp only when the file is
        /// missing, so an existing file keeps its content.
        /// </summary>
        public static void SetFlag(string directory, string fileName, bool on)
        {
            onConsole?.Invoke($"SOLNOTECFile.SetFlag() - {directory} {fileName} {on}");
            if (on)
            {
                if (Exists(directory, fileName)) return;
                WriteAtomic(directory, fileName, $"touched at {DateTime.Now}");
            }
            else
                Delete(directory, fileName);
        }
        /// <summary>
        /// Returns bare file names sorted ordinally, skipping names ending in .tmp in any letter
        /// case; a missing directory gives an empty array.
        /// </summary>
        public static string[] List(string directory, string filter = "*")
        {
            onConsole?.Invoke($"SOLNOTECFile.List() - {directory}{filter}");
            if (!Directory.Exists(directory)) 
                return new string[0];
            string[] files = Directory.GetFiles(directory, filter);
            int found = 0;
            string[] names = new string[files.Length];
            foreach (string path in files)
            {
                if (!path.EndsWith(tempExtension, StringComparison.OrdinalIgnoreCase))
                    names[found++] = Path.GetFileName(path);
            }
            Array.Resize(ref names, found);
            Array.Sort(names, StringComparer.Ordinal);
            return names;
        }
    }
}
