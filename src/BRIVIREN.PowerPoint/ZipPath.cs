using System.Text;

namespace BRIVIREN.PowerPoint;

/// <summary>
/// Struct-less string path.
/// </summary>
internal static class ZipPath
{
    public static CIString[] Split(CIString path) => path.Split('/');

    /// <summary>
    /// With no slash, the whole path is the file name.
    /// </summary>
    public static CIString GetFileName(CIString path)
    {
        var lastSlash = path.LastIndexOf('/');
        if (lastSlash >= 0) return path.Substring(lastSlash + 1);
        return path;
    }

    /// <summary>
    /// Goes up one level by default, pass an up value to go any number of levels up.
    /// Lookup is always from the slash closest to the end.
    /// Thus, GetDirectoryName("b/c/d/", 2) = "b/c"
    /// and GetDirectoryName("b/c/d", 1) = "b/c"
    /// </summary>
    public static CIString GetDirectoryName(CIString path, int up = 1)
    {
        // Scans back from the end and stops on the up-th slash. Asking for more levels than there
        // are slashes leaves i at -1.
        var i = path.Length;
        while (up > 0 && --i >= 0) if (path[i] == '/') up--;
        // Both a path with no slash and one whose only slash is at index 0 return the empty
        // string.
        if (i <= 0) return "";
        // The slash at i is dropped, so "b/c/d" gives "b/c", not "b/c/".
        return path.Substring(0, i);
    }

    public static CIString Combine(CIString pathStart, CIString pathEnd)
    {
        // An empty side returns the other unchanged; otherwise exactly one slash is kept at the
        // join, e.g. "a/" + "/b" gives "a/b".
        if (pathStart == "") return pathEnd;
        if (pathEnd == "") return pathStart;

        if (!pathStart.EndsWith("/"))
        {
            return pathStart + (pathEnd.StartsWith("/") ? pathEnd : '/' + pathEnd);
        }
        return pathStart + (pathEnd.StartsWith("/") ? pathEnd.TrimStart('/') : pathEnd);
    }

    /// <summary>
    /// Folds left with the two-argument Combine. An empty array throws, and a single path comes
    /// back unchanged.
    /// </summary>
    public static CIString Combine(params CIString[] paths) => paths.Aggregate(Combine);

    public static CIString MakeRelativePath(CIString currentPath, CIString absolutePath)
    {
        // This prefix shortcut holds only for whole segments, so "ppt/slide" does not match
        // "ppt/slides/x".
        if (absolutePath.StartsWith(currentPath) && (currentPath == "" || absolutePath.Length == currentPath.Length || absolutePath[currentPath.Length] == '/'))
        {
            // A path below the current one loses the prefix, e.g. "ppt" to "ppt/slides/a.xml"
            // gives "slides/a.xml"; the same path gives ".".
            if (absolutePath.Length != currentPath.Length) return absolutePath.Substring(currentPath.Length).TrimStart('/');
            return ".";
        }

        CIString[] current = Split(currentPath);
        CIString[] absolute = Split(absolutePath);

        var builder = new StringBuilder();

        var equalPart = 0;
        for (; equalPart < current.Length && equalPart < absolute.Length; equalPart++)
        {
            if (current[equalPart] != absolute[equalPart]) break;
        }

        // One "../" per remaining segment of the current path, e.g. "a/b" to "a/c/d" gives
        // "../c/d".
        var ups = current.Length - equalPart;
        for (var i = 0; i < ups; i++) builder.Append("../");

        for (var i = equalPart; i < absolute.Length; i++)
        {
            if (i > equalPart) builder.Append('/');
            builder.Append((string)absolute[i]);
        }
        
        return builder.Length == 0 ? "." : builder.ToString();
    }

    /// <summary>
    /// Every ".." moves one level up; "." is treated as an ordinary segment and appended. A path
    /// starting with "/" is taken from the package root.
    /// </summary>
    public static CIString ResolveRelativePath(CIString currentPath, CIString relativePath)
    {
        // A rooted target ignores the current path, e.g. "/ppt/media/a.png" gives
        // "ppt/media/a.png".
        if (relativePath.StartsWith("/")) return relativePath.TrimStart('/');
        // A trailing slash is trimmed so that the first ".." removes a real segment.
        if (currentPath.EndsWith("/")) currentPath = currentPath.TrimEnd('/');

        // E.g. "ppt/slides" with "../media/a.png" gives "ppt/media/a.png". A ".." above the root
        // leaves the empty string, since GetDirectoryName of a path without a slash is empty.
        foreach (var part in Split(relativePath))
        {
            if (part == "..")
            {
                currentPath = GetDirectoryName(currentPath);
            }
            else
            {
                currentPath = currentPath == "" ? part : currentPath + '/' + part;
            }
        }

        return currentPath;
    }
}
