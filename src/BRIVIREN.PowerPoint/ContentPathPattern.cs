/*
 * Splits a part path into a base prefix and an extension around its trailing digits. This lets
 * numbered sibling paths be matched and new numbered paths be built. Equality, hashing and
 * ordering use both pieces, compared as CIString values.
 */
using System;
using System.Text.RegularExpressions;

namespace BRIVIREN.PowerPoint
{
    public class ContentPathPattern : IEquatable<ContentPathPattern>, IComparable<ContentPathPattern>
    {
        private readonly CIString _basePath;
        private readonly CIString _extension;

        public ContentPathPattern(CIString basePath, CIString extension)
        {
            _basePath = basePath;
            _extension = extension;
        }

        public bool Equals(ContentPathPattern other) =>
            other is not null &&
            _basePath == other._basePath &&
            _extension == other._extension;

        public override bool Equals(object obj) =>
            Equals(obj as ContentPathPattern);

        public override int GetHashCode()
        {
            var hash = _basePath.GetHashCode();
            return ((hash << 5) + hash) ^ _extension.GetHashCode();
        }

        public int CompareTo(ContentPathPattern other)
        {
            var cmp = _basePath.CompareTo(other._basePath);
            return cmp == 0 ? _extension.CompareTo(other._extension) : cmp;
        }

        public override string ToString() =>
            (_basePath + "*" + _extension);

        public CIString MakeContentPath(int value) => _basePath + value + _extension;

        public bool HasExtension => !string.IsNullOrEmpty(_extension);

        /// <summary>
        /// Group 1 lazily takes the dot-free text before any trailing digits, and group 2 takes the
        /// optional extension. For "/ppt/slides/slide12.xml" the base is "/ppt/slides/slide" and
        /// the extension is ".xml".
        /// </summary>
        private static readonly Regex ContentPathPartRegex = new Regex(@"^([^.]*?)[0-9]*(\.[.a-z0-9]+)?$", RegexOptions.IgnoreCase);

        public static ContentPathPattern MakePattern(CIString contentPath)
        {
            var match = ContentPathPartRegex.Match(contentPath);
            return match.Success && match.Groups.Count == 3 ? new ContentPathPattern((CIString)match.Groups[1].Value, (CIString)match.Groups[2].Value) : null;
        }

        public bool IsMatch(CIString contentPath)
        {
            // Only the prefix and the suffix are checked, so any text between them matches,
            // whether or not it is digits.
            return contentPath.StartsWith(_basePath)  && contentPath.EndsWith(_extension);
        }
    }
}
