// Stand-in for the engine's path helpers (Hi.Common.PathUtils): they do their real work.
namespace Hi.Common.PathUtils
{
    public static class PathUtil
    {
        /// <summary>Whether the path lies below the base directory (the directory itself is not).</summary>
        public static bool IsDescendant(string path, string baseDirectory)
        {
            string rel = Path.GetRelativePath(Path.GetFullPath(baseDirectory), Path.GetFullPath(path));
            return rel != "." && rel != ".." && !Path.IsPathRooted(rel)
                && !rel.StartsWith(".." + Path.DirectorySeparatorChar)
                && !rel.StartsWith(".." + Path.AltDirectorySeparatorChar);
        }

        /// <summary>The path written relative to the base directory.</summary>
        public static string GetRelativePath(string baseDirectory, string path)
            => Path.GetRelativePath(baseDirectory, path);
    }
}
