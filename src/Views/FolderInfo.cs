/*
 * Holds a folder path and a display name: the last path segment, or the whole path when no segment
 * exists.
 */
namespace SolleTec.Views
{
    public class FolderInfo
    {
        public string Name { get; set; }

        public string Path { get; set; }

        public FolderInfo(string path)
        {
            Path = path;
            Name = System.IO.Path.GetFileName(path);
            if (string.IsNullOrEmpty(Name))
            {
                Name = path;
            }
        }
    }
}
