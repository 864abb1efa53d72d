using System;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.TagSubscription
{
    /// <summary>
    /// Pairs the tag path with a workspace to uniquely identify a tag
    /// </summary>
    internal class TagInWorkspace
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="path">The path of the tag</param>
        /// <param name="workspace">The workspace that the tag is in</param>
        public TagInWorkspace(string path, string workspace)
        {
            // Path and Workspace are get-only, so the hash code stays the same while an instance
            // sits in a HashSet.
            Path = path;
            Workspace = workspace;
        }

        /// <summary>
        /// The path of the tag
        /// </summary>
        public string Path { get; }
        /// <summary>
        /// The workspace that the tag is in
        /// </summary>
        public string Workspace { get; }

        /// <summary>
        /// Checks equality of path and workspace
        /// </summary>
        /// <param name="obj">The object to check against</param>
        public override bool Equals(Object obj)
        {
            var other = obj as TagInWorkspace;
            // Ordinal string comparison: tags differing only in case, or in workspace, count as
            // different.
            return other != null && Path == other.Path && Workspace == other.Workspace;
        }

        /// <summary>
        /// Get hashcode of path + workspace
        /// </summary>
        public override int GetHashCode()
        {
            // Combines both fields with the usual seed-and-multiply pattern; null fields hash to 0
            // through EqualityComparer, so a null workspace is allowed.
            int hashCode = 731042926;
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Path);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Workspace);
            return hashCode;
        }

        /// <summary>
        /// Checks equality with two TagInWorkspace
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        public static bool operator ==(TagInWorkspace left, TagInWorkspace right)
        {
            // Going through EqualityComparer handles null operands without recursing into this
            // operator.
            return EqualityComparer<TagInWorkspace>.Default.Equals(left, right);
        }

        /// <summary>
        /// Checks non-equality with two TagInWorkspace
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        public static bool operator !=(TagInWorkspace left, TagInWorkspace right)
        {
            return !(left == right);
        }
    }
}
