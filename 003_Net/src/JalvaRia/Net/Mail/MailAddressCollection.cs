/*
 * Keeps an ordered, editable list of MailAddress entries and raises the internal Changed event
 * after edits made through its own members, so an owner can react. Entries come from splitting a
 * header-style string or are added one by one. Reads and searches go straight to the private List.
 * ToEncodedString joins the non-empty entries into one header value, one address per line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace JalvaRia.Net.Mail
{
    public sealed class MailAddressCollection : IList<MailAddress>
    {
        /// <summary>
        /// The mutating members below edit this list and then call NotifyAddressChanged. Remove,
        /// RemoveAll and the indexer setter skip the call when nothing changed.
        /// </summary>
        private List<MailAddress> list = new List<MailAddress>();

        public MailAddressCollection()
        {
            
        }

        public MailAddressCollection(string value)
        {
            list = new List<MailAddress>();
            // The value is split with a comma as separator and the double quote as quote
            // character. RemoveEmptyEntries drops empty pieces, such as the one after a trailing
            // comma. Each piece is parsed by the MailAddress constructor and appended through Add.
            string[] emailAddrStrings = StringSplitter.SplitQuoted(value, new char[] { ',' }, '"', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < emailAddrStrings.Length; i++)
            {
                Add(new MailAddress(emailAddrStrings[i]));
            }
        }

        /// <summary>
        /// Add mail addresses
        /// </summary>
        /// <param name="values">Email addresses</param>
        public void Add(MailAddressCollection values)
        {
            // Each entry is appended through Add, so Changed fires once per copied address rather
            // than once for the batch. A null argument throws on the Count access.
            for (int i = 0; i < values.Count; i++)
            {
                Add(values[i]);
            }
        }

        /// <summary>
        /// Entries whose IsEmpty is true are skipped, so they never produce blank lines. Each entry
        /// is encoded by its own ToEncodedString with the same encodingType and charset. Entries
        /// are separated by Environment.NewLine plus HeaderName.Tab, with nothing after the last
        /// one. For non-empty a, b, c the result is a NL Tab b NL Tab c. With no non-empty entries
        /// the result is the empty string.
        /// </summary>
        public string ToEncodedString(HeaderEncodingType encodingType = HeaderEncodingType.EncodingAuto,string charset = "utf-8")
        {
            StringBuilder retStr = new StringBuilder();

            MailAddress[] addrs = this.list.FindAll(addr => !addr.IsEmpty).ToArray();
            for (int i = 0; i < addrs.Length; i++)
            {
                retStr.Append(addrs[i].ToEncodedString(encodingType, charset));
                if (i < addrs.Length - 1)
                {
                    retStr.Append(Environment.NewLine);
                    retStr.Append(HeaderName.Tab);
                }
            }
            return retStr.ToString();
        }
        #region List<MailAddress>

        public int FindIndex(Predicate<MailAddress> match)
        {
            return this.list.FindIndex(match);
        }

        public MailAddress Find(Predicate<MailAddress> match)
        {
            return this.list.Find(match);
        }

        public MailAddress FindLast(Predicate<MailAddress> match)
        {
            return this.list.FindLast(match);
        }

        public MailAddress[] FindAll(Predicate<MailAddress> match)
        {
            return this.list.FindAll(match).ToArray();
        }

        public MailAddress[] ToArray()
        {
            return this.list.ToArray();
        }

        /// <summary>
        /// Raises Changed only when at least one entry was removed, and returns the number removed,
        /// 0 when nothing matched.
        /// </summary>
        public int RemoveAll(Predicate<MailAddress> match)
        {
            int count = this.list.RemoveAll(match);
            if (count > 0)
            {
                NotifyAddressChanged();
            }
            return count;
        }

        #endregion
        #region IList<MailAddress>

        public int IndexOf(MailAddress item)
        {
            if(item == null){
                throw new ArgumentNullException("item");
            }
            return this.list.IndexOf(item);
        }

        public void Insert(int index, MailAddress item)
        {
            if(item == null){
                throw new ArgumentNullException("item");
            }
            this.list.Insert(index, item);
            NotifyAddressChanged();
        }

        public void InsertRange(int index, IEnumerable<MailAddress> collection)
        {
            // Changed fires once for the whole range, even when the range is empty;
            // List.InsertRange rejects a null collection.
            this.list.InsertRange(index, collection);
            NotifyAddressChanged();
        }

        public void RemoveAt(int index)
        {
            this.list.RemoveAt(index);
            NotifyAddressChanged();
        }

        public MailAddress this[int index]
        {
            get
            {
                return this.list[index];
            }
            set
            {
                if(value == null){
                    throw new ArgumentNullException("value");
                }
                // Assigning the element that == already reports at this index does nothing and
                // raises no Changed event.
                if (this.list[index] == value)
                {
                    return;
                }

                this.list[index] = value;
                NotifyAddressChanged();
            }
        }

        #endregion
        #region ICollection<MailAddress>

        public void Add(MailAddress item)
        {
            if(item == null){
                throw new ArgumentNullException("item");
            }
            this.list.Add(item);
            NotifyAddressChanged();
        }

        /// <summary>
        /// Adds every item, then raises Changed once, also when items yields nothing.
        /// </summary>
        public void AddRange(IEnumerable<MailAddress> items)
        {
            if(items == null){
                throw new ArgumentNullException("items");
            }
            foreach (MailAddress item in items)
            {
                this.list.Add(item);
            }
            NotifyAddressChanged();
        }

        /// <summary>
        /// Raises Changed even when the list was already empty.
        /// </summary>
        public void Clear()
        {
            this.list.Clear();
            NotifyAddressChanged();
        }

        public bool Contains(MailAddress item)
        {
            if(item == null){
                throw new ArgumentNullException("item");
            }
            return this.list.Contains(item);
        }

        public void CopyTo(MailAddress[] array, int arrayIndex)
        {
            this.list.CopyTo(array, arrayIndex);
        }

        public bool Remove(MailAddress item)
        {
            if(item == null){
                throw new ArgumentNullException("item");
            }
            // Only the first equal entry is removed. When none is found, false is returned and
            // Changed is not raised.
            if (this.list.Remove(item))
            {
                NotifyAddressChanged();
                return true;
            }
            return false;
        }


        public int Count
        {
            get { return this.list.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        #endregion

        #region IEnumerable<MailAddress>

        public IEnumerator<MailAddress> GetEnumerator()
        {
            return this.list.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.list.GetEnumerator();
        }
        
        #endregion

        #region internal

        /// <summary>
        /// Raised synchronously with the collection as sender and EventArgs.Empty. Only code in the
        /// same assembly can subscribe.
        /// </summary>
        internal event EventHandler Changed;

        private void NotifyAddressChanged()
        {
            // With no subscriber, for example while the string constructor is still adding
            // entries, nothing is raised.
            if (this.Changed != null)
            {
                this.Changed(this, EventArgs.Empty);
            }
        }
        #endregion
    }

}
