/*
 * Carries one file-system change: its kind, the new path in full and relative form, and the
 * previous path forms used for renames.
 */
namespace SOLNOTEC.Support
{
    public class SOLNOTECFileEvent
    {
        private SOLNOTECFileChange changeValue;
        public SOLNOTECFileChange change
        {
            get { return changeValue; }
            set { changeValue = value; }
        }
        private string fullPathValue;
        public string fullPath
        {
            get { return fullPathValue; }
            set { fullPathValue = value; }
        }
        private string relativePathValue;
        public string relativePath
        {
            get { return relativePathValue; }
            set { relativePathValue = value; }
        }
        private string folderValue;
        public string folder
        {
            get { return folderValue; }
            set { folderValue = value; }
        }
        private string nameValue;
        public string name
        {
            get { return nameValue; }
            set { nameValue = value; }
        }
        private bool isDirectoryValue;
        public bool isDirectory
        {
            get { return isDirectoryValue; }
            set { isDirectoryValue = value; }
        }
        private string oldFullPathValue;
        public string oldFullPath
        {
            get { return oldFullPathValue; }
            set { oldFullPathValue = value; }
        }
        private string oldRelativePathValue;
        public string oldRelativePath
        {
            get { return oldRelativePathValue; }
            set { oldRelativePathValue = value; }
        }
        private string oldNameValue;
        public string oldName
        {
            get { return oldNameValue; }
            set { oldNameValue = value; }
        }
        /// <summary>
        /// The old relative path is used only for Renamed, giving "Change=Renamed:a.txt -&gt;
        /// b.txt"; other kinds give "Change=Created:a.txt".
        /// </summary>
        public override string ToString()
        {
            return change != SOLNOTECFileChange.Renamed
                   ? $"Change={change}:{relativePath}"
                   : $"Change={change}:{oldRelativePath} -> {relativePath}";
        }
    }

    public enum SOLNOTECFileChange
    {
        Created,
        Changed,
        Deleted,
        Renamed
    }
}
