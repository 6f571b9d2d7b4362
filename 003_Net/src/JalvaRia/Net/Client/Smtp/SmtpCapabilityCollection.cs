using System;
using System.Collections.Generic;

namespace JalvaRia.Net.Client.Smtp
{
	/// <summary>
    /// A collection of <see cref="SmtpCapability"/> objects instances. 
	/// </summary>
	/// <remarks>Everytime the collection is changed, the <see cref="Changed"/> is notified.</remarks>
	public sealed  class SmtpCapabilityCollection : IList<SmtpCapability>
    {
        private List<SmtpCapability> _capabilitis = new List<SmtpCapability>();

        public SmtpCapabilityCollection()
        {
        }

        /// <summary>
        /// Replaces the contents with the capabilities parsed from an EHLO-style reply. The first
        /// occurrence of a keyword wins, and unknown keywords are dropped.
        /// </summary>
        public void Load(IEnumerable<SmtpResponseLine> capabilityList)
        {
            this._capabilitis.Clear();

            Dictionary<string, string> distinct = new Dictionary<string, string>();

            foreach (var item in capabilityList)
            {
                string line = item.ResponseMessage;

                //
                // Assume following ?
                //
                // 250-ENHANCEDSTATUSCODES
                // 250-STARTTLS
                // 250-AUTH LOGIN PLAIN XOAUTH
                // 250 
                //
                // Set to 250 if last line
                if (line.Length > 3)
                {
                    // Parsed response
                    // ::= <status-code> <sp> <text>
                    // 3-digits  <ws>

                    int i = line.IndexOfAny(" -".ToCharArray());
                    // The scan starts at the first space or '-' after the status code. For
                    // example, in "250-AUTH LOGIN PLAIN" the scan starts at index 3. The next
                    // space is at 8, so keyword "AUTH" gets parameter "LOGIN PLAIN". Later passes
                    // read "LOGIN", which maps to Unknown and is skipped; the loop stops at the
                    // end of the line.
                    int offset = -1;

                    while (offset != i && i < line.Length)
                    {
                        offset = i;
                        // A keyword ends at a ';', a space or the end of the line, as in
                        // "250-STARTTLS", and the parameter is everything after that separator,
                        // upper-cased and with the line ending trimmed.
                        i = line.IndexOfAny("; ".ToCharArray(), offset + 1);
                        if (i == -1)
                        {
                            i = line.Length;
                        }

                        string sKeyword = line.Substring(offset + 1, i - offset - 1).TrimEnd(" \r\n".ToCharArray()).ToUpperInvariant();
                        string sParameter = line.Substring(Math.Min(i + 1, line.Length)).ToUpperInvariant();
                        sParameter = sParameter.TrimEnd(" \r\n".ToCharArray());
                        // A keyword already recorded keeps its first parameter; later repeats are
                        // ignored.
                        if (distinct.ContainsKey(sKeyword))
                        {
                            continue;
                        }

                        SmtpCapabilityId id = SmtpCapability.StringToCapabilityId(sKeyword);

                        if (id == SmtpCapabilityId.Unknown)
                        {
                            continue;
                        }

                        distinct.Add(sKeyword, sParameter);
                        SmtpCapability capability = new SmtpCapability(id, sParameter);
                        // Add raises Changed once per parsed capability, while the Clear at the
                        // start of Load goes straight to the list and raises nothing.
                        this.Add(capability);
                    }
                }

            }
        }

        public int FindIndex(Predicate<SmtpCapability> match)
        {
            return this._capabilitis.FindIndex(match);
        }

        public SmtpCapability Find(Predicate<SmtpCapability> match)
        {
            return this._capabilitis.Find(match);
        }

        public SmtpCapability FindLast(Predicate<SmtpCapability> match)
        {
            return this._capabilitis.FindLast(match);
        }

        public SmtpCapability[] FindAll(Predicate<SmtpCapability> match)
        {
            return this._capabilitis.FindAll(match).ToArray();
        }

        public SmtpCapability[] ToArray()
        {
            return this._capabilitis.ToArray();
        }

        public int RemoveAll(Predicate<SmtpCapability> match)
        {
            // Changed fires only when something was actually removed.
            int n = this._capabilitis.RemoveAll(match);
            if (n > 0)
            {
                NotifyChanged();
            }

            return n;
        }

        /// <summary>
        /// Determines the index of a specific item in the <see cref="IList{SmtpCapability}"/>.
        /// </summary>
        /// <param name="item">The object to locate in the <see cref="IList{SmtpCapability}"/>.</param>
        /// <returns>The index of item if found in the list; otherwise, -1.</returns>
        /// <exception cref="ArgumentNullException">When item is null.</exception>
        public int IndexOf(SmtpCapability item)
        {
            if (item == null)
                throw new ArgumentNullException("item");

            return _capabilitis.IndexOf(item);
        }

        /// <summary>
        /// Inserts an item to the <see cref="IList{SmtpCapability}"/> at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index at which item should be inserted.</param>
        /// <param name="item">The object to insert into the <see cref="IList{SmtpCapability}"/>.</param>
        /// <exception cref="ArgumentOutOfRangeException">When index is not a valid index in the <see cref="IList{SmtpCapability}"/>.</exception>
        /// <exception cref="ArgumentNullException">When item is null.</exception>
        public void Insert(Int32 index, SmtpCapability item)
        {
            if (item is null)
                throw new ArgumentNullException("item");

            _capabilitis.Insert(index, item);
            NotifyChanged();
        }

        /// <summary>
        /// Insert the elements of a collection into the <see cref="IList{SmtpCapability}"/> at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index at which the new elements should be inserted.</param>
        /// <param name="collection">The collection whose elements should be inserted into the List</param>
        /// <exception cref="ArgumentOutOfRangeException">When index is not a valid index in the <see cref="IList{SmtpCapability}"/>.</exception>
        public void InsertRange(int index, IEnumerable<SmtpCapability> collection)
        {
            _capabilitis.InsertRange(index, collection);
            NotifyChanged();
        }

        /// <summary>
        /// Removes the object at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index of the item to remove.</param>
        /// <exception cref="ArgumentOutOfRangeException">When index is not a valid index in the <see cref="IList{SmtpCapability}"/>.</exception>
        public void RemoveAt(Int32 index)
        {
            _capabilitis.RemoveAt(index);
            NotifyChanged();
        }

        /// <summary>
        /// Gets or sets the <see cref="SmtpCapability"/> at the specified index.
        /// </summary>
        /// <value>The <see cref="SmtpCapability"/>.</value>
        public SmtpCapability this[int index]
        {
            get
            {
                return _capabilitis[index];
            }

            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");

                // Assigning the same instance is a no-op and raises no Changed event.
                if (_capabilitis[index] == value)
                    return;

                _capabilitis[index] = value;
                NotifyChanged();
            }
        }

        /// <summary>
        /// Adds an item to the <see cref="IList{SmtpCapability}"/>.
        /// </summary>
        /// <param name="item">The object to add to the <see cref="IList{SmtpCapability}"/>.</param>
        /// <exception cref="ArgumentNullException">When <paramref name="item"/> is null.</exception>
        public void Add(SmtpCapability item)
        {
            if (item is null)
                throw new ArgumentNullException("item");

            _capabilitis.Add(item);
            NotifyChanged();
        }

        /// <summary>
        /// Adds the elements of the specified collection to the end of the <see cref="IList{SmtpCapability}"/>.
        /// </summary>
        /// <param name="items">The collection whose elements should be added to the end of the List.</param>
        /// <exception cref="ArgumentNullException">When <paramref name="items"/> is null.</exception>
        public void AddRange(IEnumerable<SmtpCapability> items)
        {
            if (items == null)
                throw new ArgumentNullException("items");

            // All items are appended first and Changed is raised once for the whole batch.
            foreach (SmtpCapability item in items)
            {
                _capabilitis.Add(item);
            }

            NotifyChanged();
        }

        /// <summary>
        /// Removes all items from the <see cref="IList{SmtpCapability}"/>.
        /// </summary>
        public void Clear()
        {
            _capabilitis.Clear();
            NotifyChanged();
        }

        /// <summary>
        /// Determines whether the <see cref="IList{SmtpCapability}"/> contains a specific value.
        /// </summary>
        /// <param name="item">The object to locate in the <see cref="IList{SmtpCapability}"/>.</param>
        /// <returns>true if item is found in the List; otherwise, false.</returns>
        /// <exception cref="ArgumentNullException">When <paramref name="item"/> is null.</exception>
        public bool Contains(SmtpCapability item)
        {
            if (item == null)
                throw new ArgumentNullException("item");

            return _capabilitis.Contains(item);
        }

        /// <summary>
        /// Copies the entire <see cref="IList{SmtpCapability}"/> to a compatible one-dimensional array, starting at the specified index of the target array.
        /// </summary>
        /// <param name="array">The one-dimensional <see cref="System.Array"/> that is the destination of the elements copied from <see cref="IList{SmtpCapability}"/>. The <see cref="System.Array"/> must have zero-based indexing.</param>
        /// <param name="arrayIndex">The zero-based index in array at which copying begins.</param>
        public void CopyTo(SmtpCapability[] array, int arrayIndex)
        {
            _capabilitis.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Removes the first occurrence of a specific object from the <see cref="IList{SmtpCapability}"/>.
        /// </summary>
        /// <param name="item">The object to remove from the <see cref="IList{SmtpCapability}"/>.</param>
        /// <returns>true if item was successfully removed from the List; otherwise, false.</returns>
        /// <exception cref="ArgumentNullException">When <paramref name="item"/> is null.</exception>
        public bool Remove(SmtpCapability item)
        {
            if (item is null)
                throw new ArgumentNullException("item");

            // Changed fires only when the item was present and removed.
            if (_capabilitis.Remove(item))
            {
                NotifyChanged();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the number of elements actually contained in the <see cref="IList{SmtpCapability}"/>
        /// </summary>
        public int Count
        {
            get { return _capabilitis.Count; }
        }

        /// <summary>
        /// This is always false.
        /// </summary>
        /// <seealso cref="ICollection{T}.IsReadOnly"/>
        /// <remarks>Always returns false</remarks>
        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>A <see cref="System.Collections.Generic.IEnumerator{T}"/> that can be used to iterate through the collection.</returns>
        public IEnumerator<SmtpCapability> GetEnumerator()
        {
            return _capabilitis.GetEnumerator();
        }

        /// <summary>
        ///  Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns>An <see cref="System.Collections.IEnumerator" /> object that can be used to iterate through the collection.</returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _capabilitis.GetEnumerator();
        }

        /// <summary>
        /// Occurs when the object is changed.
        /// </summary>
        internal event EventHandler Changed;

        /// <summary>
        /// Raised synchronously on the calling thread after each mutating call.
        /// </summary>
        private void NotifyChanged()
        {
            if (Changed != null)
                Changed(this, System.EventArgs.Empty);
        }

    }

}
