/*
 * Builds a tree of keyed name/text nodes on NamedString. Each node holds a key and a read-only
 * list of children, which can be walked by enumeration, searched by key through the indexer,
 * compared recursively in Equals and printed as an indented outline by ToString.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace X2Sdk.Models
{
    /// <summary>
    /// Represents meta data.
    /// </summary>
    public class Metadata : NamedString, IEnumerable<Metadata>
    {
        /// <summary>
        /// Gets the key.
        /// </summary>
        public string Key { get; private set; }

        /// <summary>
        /// Gets the child nodes, if any.
        /// </summary>
        public ReadOnlyCollection<Metadata> Children { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance has child nodes.
        /// </summary>
        /// <value><c>true</c> if this instance has children; otherwise, <c>false</c>.</value>
        public bool HasChildren
        {
            get
            {
                // Children is set on every constructor path and cannot be null, so this only
                // checks for an empty list.
                return this.Children.Count > 0;
            }
        }

        /// <summary>
        /// Gets the child node of the specified key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        public Metadata this[string key]
        {
            get
            {
                // Searches direct children only; returns null if no child has the key and throws
                // InvalidOperationException if more than one does.
                return this.Children.SingleOrDefault(t => t.Key == key);
            }
        }

        /// <summary>
        /// Leaf node: passes a new empty child list.
        /// </summary>
        internal Metadata(string key, string name, string text)
            : this(key, name, text, new Collection<Metadata>())
        {
        }

        /// <summary>
        /// Name and text are checked by the NamedString constructor before this body runs.
        /// </summary>
        internal Metadata(string key, string name, string text, Collection<Metadata> children) : base(name, text)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            if (children == null)
            {
                throw new ArgumentNullException("children");
            }

            if (children.Contains(null))
            {
                throw new ArgumentNullException("children");
            }

            this.Key = key;
            this.Children = new ReadOnlyCollection<Metadata>(children);
        }

        public IEnumerator<Metadata> GetEnumerator()
        {
            return this.Children.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public override bool Equals(object obj)
        {
            var val = obj as Metadata;
            if (val == null)
            {
                return false;
            }

            // Compares Name and Text, then Key, then the children in order; SequenceEqual calls
            // Equals on each child, so the whole subtree is compared.
            bool b = base.Equals(obj);
            bool k = this.Key.Equals(val.Key);
            bool c = Enumerable.SequenceEqual<Metadata>(this.Children, val.Children);

            return b && k && c;
        }

        public override int GetHashCode()
        {
            // Children are not part of the hash, only the key, name and text.
            return this.Key.GetHashCode() ^ base.GetHashCode();
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            RecurseMetaBuild(sb, 0, this);
            return sb.ToString();
        }

        /// <summary>
        /// Writes one line per node, depth first. A node with children starts with "+" before its
        /// indentation of two spaces per level. Example: a root keyed "root" with one leaf keyed
        /// "leaf", both named n with text t, gives "+root: n: t" then "  leaf: n: t", each ending
        /// in a newline.
        /// </summary>
        private static void RecurseMetaBuild(StringBuilder builder, int depth, Metadata metadata)
        {
            if (metadata.HasChildren)
            {
                builder.Append("+");
            }

            for (int i = 0; i < depth; i++)
            {
                builder.Append("  ");
            }

            builder.Append(String.Format("{0}: {1}: {2}\n", metadata.Key, metadata.Name, metadata.Text));

            foreach (var child in metadata)
            {
                RecurseMetaBuild(builder, depth + 1, child);
            }
        }
    }
}
