namespace dalviNo.UserControls
{
    /// <summary>
    /// An entry of the content folder listing: a file or a folder. The extension is upper case
    /// without its dot (empty for a file without one, null for a folder); a folder has size 0.
    /// </summary>
    public class FileObject
    {
        public string Path { get; }
        public bool IsDirectory { get; }
        public string Name { get; }
        public string? Extension { get; }
        public long Size { get; }

        public FileObject(string path, bool isDirectory, string name, string? extension, long size)
        {
            Path = path;
            IsDirectory = isDirectory;
            Name = name;
            Extension = extension;
            Size = size;
        }
    }
}
