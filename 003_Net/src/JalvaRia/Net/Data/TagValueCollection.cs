/*
 * Holds an ordered list of name/value pairs plus an optional leading value, as in a MIME header
 * made of a main value followed by parameters. Parse turns a header string into this state,
 * ToString rebuilds the string, and the IList members edit the list directly. Mutating members
 * raise the internal Changed event so an owner can react to edits, and name lookups ignore case
 * and act on the first match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace JalvaRia.Net.Data
{
    /// <summary>
    /// A collection of <see cref="TagValue"/>
    /// </summary>
    public sealed class TagValueCollection : IList<TagValue>
    {
        /// <summary>
        /// Never null, because the setter and Parse store an empty string instead; ToString reads
        /// its Length without a check.
        /// </summary>
        string defaultValue = string.Empty;
        List<TagValue> items = new List<TagValue>();

        /// <summary>
        /// Creates a new instance of <see cref="TagValueCollection"/>
        /// </summary>
        public TagValueCollection()
        { }

        /// <summary>
        /// Creates a new instance of <see cref="TagValueCollection"/>
        /// </summary>
        public TagValueCollection(string input)
        {
            // Parse begins with Clear, and a null input throws from the splitter when it reads the
            // length.
            Parse(input);
        }

        /// <summary>
        /// Gets or sets the value that precedes the tag/value pairs
        /// </summary>
        public string DefaultValue
        {
            get { return defaultValue; }
            set { defaultValue = value == null ? string.Empty : value; }
        }


        /// <summary>
        /// Example: text/plain; charset="utf-8"; format=flowed gives DefaultValue text/plain and
        /// two pairs: charset marked Quoted with value utf-8, and format left Auto with value
        /// flowed.
        /// </summary>
        void Parse(string input)
        {
            Clear();

            // Semicolons inside double quotes do not split, and empty pieces are dropped, so an
            // empty input leaves no pairs and an empty DefaultValue.
            string[] pairs = StringSplitter.SplitQuotedByChar(input, ';');
            if (pairs.Length == 0)
            {
                defaultValue = string.Empty;
                return;
            }

            int z = 0;
            // Only the first piece can become the leading value, and only when it has no equals
            // sign; a later piece without one becomes a pair with an empty value.
            if (pairs[0].IndexOf('=') == -1)
            {
                z = 1;
                defaultValue = pairs[0].Trim(StringTrimer.WSP_CRLF);
            }
            else 
                defaultValue = string.Empty;

            for (; z < pairs.Length; z++)
            {
                // The cut is at the first equals sign only, so a=b=c keeps b=c as the value.
                string[] nameValue = StringSplitter.SplitOnce(pairs[z], '=');
                string n = nameValue[0].Trim(StringTrimer.WSP_CRLF);
                string v = nameValue[1];
                // The quote style is read from the untrimmed value, so name="x" stays Quoted but
                // name= "x" falls back to Auto; the quotes are then stripped along with
                // surrounding whitespace.
                TagValueWrapOptions w = v.Length > 0 && v[0] == '"' ? TagValueWrapOptions.Quoted : TagValueWrapOptions.Auto;
                v = v.Trim(StringTrimer.WSP_CRLF_Quote);
                TagValue tv = new TagValue(n, v, w);

                Add(tv);
            }
        }

        /// <summary>
        /// Convert <see cref="TagValueCollection"/> to string
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            // A leading value is followed by "; ", giving for example text/plain; charset=utf-8;.
            if (defaultValue.Length > 0)
            {
                sb.Append(defaultValue);
                sb.Append("; ");
            }

            // Each pair gets ";" and all but the last a space too, e.g. two pairs give a=1;
            // b=2;.
            for (int x = 0; x < Count; x++)
            {
                sb.Append(items[x].ToString());
                sb.Append(";");
                if (x < Count - 1)
                    sb.Append(" ");
            }

            return sb.ToString();
        }

        
        /// <inheritdoc />
        public int FindIndex(Predicate<TagValue> match)
        {
            return items.FindIndex(match);
        }

        /// <inheritdoc />
        public TagValue Find(Predicate<TagValue> match)
        {
            return items.Find(match);
        }

        /// <inheritdoc />
        public TagValue FindLast(Predicate<TagValue> match)
        {
            return items.FindLast(match);
        }

        /// <inheritdoc />
        public TagValue[] FindAll(Predicate<TagValue> match)
        {
            return items.FindAll(match).ToArray();
        }

        /// <summary>
        /// Copied all items to new collection
        /// </summary>
        public TagValue[] ToArray()
        {
            return items.ToArray();
        }

        /// <summary>
        /// Removes values based on specified match predicate
        /// </summary>
        public int RemoveAll(Predicate<TagValue> match)
        {
            // Returns the number removed and, unlike the other removal members, raises no Changed
            // event.
            return items.RemoveAll(match);
        }

        /// <inheritdoc />
        public int IndexOf(TagValue item)
        {
            if (item == null)
                throw new ArgumentNullException(nameof(item));

            // TagValue overrides only ToString, so equality here is reference identity and an
            // identical-looking pair built elsewhere is not found.
            return items.IndexOf(item);
        }

        /// <inheritdoc />
        public void Insert(int index, TagValue item)
        {
            if (item == null)
                throw new ArgumentNullException(nameof(item));

            items.Insert(index, item);
            FireChanged();
        }

        /// <summary>
        /// Inserst a sequence of new items
        /// </summary>
        public void InsertRange(int index, IEnumerable<TagValue> collection)
        {
            items.InsertRange(index, collection);
            FireChanged();
        }

        /// <inheritdoc />
        public void RemoveAt(int index)
        {
            items.RemoveAt(index);
            FireChanged();
        }

        /// <inheritdoc />
        public TagValue this[int index]
        {
            get { return items[index]; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException(nameof(value));

                // Storing the same instance again is skipped, so no Changed event fires.
                if (items[index] != value)
                {
                    items[index] = value;
                    FireChanged();
                }
            }
        }

        /// <summary>
        /// Gets Tag value based on name
        /// </summary>
        public TagValue this[string index] 
        {
            get 
            {
                var item = items.Find((a) => string.Compare(a.Tag, index, true) == 0);

                // A missing tag yields a new pair with an empty value that is not added to the
                // list, so writing to its Value changes nothing stored.
                if (item == null)
                    return new TagValue(index, string.Empty);

                return item;
            } 
            set
            {
                if (value == null)
                    throw new ArgumentNullException(nameof(value));

                // Replaces the first match in place, keeping its position, or appends; Changed
                // fires either way, and the stored pair keeps its own Tag even if it differs from
                // the index name.
                int r = items.FindIndex((a) => string.Compare(a.Tag, index, true) == 0);
                if (r >= 0 && r < Count)
                    items[r] = value;
                else
                    items.Add(value);

                FireChanged();
            }

        }

        /// <inheritdoc />
        public void Add(TagValue item)
        {
            if (item == null)
                throw new ArgumentNullException(nameof(item));

            items.Add(item);
            FireChanged();
        }

        /// <inheritdoc />
        public void AddRange(IEnumerable<TagValue> items)
        {
            if(items == null)
                throw new ArgumentNullException(nameof(items));

            // Elements are appended directly rather than through Add, so Changed fires once for
            // the whole batch.
            foreach (var item in items)
                this.items.Add(item);

            FireChanged();
        }

        /// <inheritdoc />
        public void Clear()
        {
            items.Clear();
            FireChanged();
        }

        /// <inheritdoc />
        public bool Contains(TagValue item)
        {
            if (item == null)
                throw new ArgumentNullException(nameof(item));

            return items.Contains(item);
        }

        /// <inheritdoc />
        public void CopyTo(TagValue[] array, int arrayIndex)
        {
            items.CopyTo(array, arrayIndex);
        }

        /// <inheritdoc />
        public bool Remove(TagValue item)
        {
            if (item == null)
                throw new ArgumentNullException(nameof(item));

            if (items.Remove(item))
            {
                FireChanged();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the first tag with the specified name
        /// </summary>
        public bool Remove(string tagName)
        {
            if (tagName == null)
                throw new ArgumentNullException(nameof(tagName));

            // The name indexer never returns null; for a missing tag it returns a new pair the
            // list does not hold, so the removal finds nothing and false is returned.
            TagValue tv = this[tagName];
            if (tv != null)
            {
                if (items.Remove(tv))
                {
                    FireChanged();
                    return true;
                }
            }
            return false;
        }

        /// <inheritdoc />
        public int Count
        {
            get { return items.Count; }
        }

        /// <inheritdoc />
        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <inheritdoc />
        public IEnumerator<TagValue> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return items.GetEnumerator();
        }

        /// <summary>
        /// Raised synchronously after inserts, adds, Clear, RemoveAt, successful Remove calls and
        /// indexer writes.
        /// </summary>
        internal event EventHandler Changed;

        void FireChanged()
        {
            if (Changed != null)
                Changed(this, EventArgs.Empty);
        }
    }
}
