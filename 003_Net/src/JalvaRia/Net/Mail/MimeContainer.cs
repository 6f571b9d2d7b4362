/*
 * Holds an ordered list of MIME parts that share one owning Parent part, passing list operations
 * to a private List and setting the Parent of each part it adds or inserts to that owner. Adding,
 * inserting, clearing, RemoveAt, a successful Remove and assigning a different instance through
 * the indexer each raise the internal ContentChanged event once the list has changed. Each part's
 * Children is itself a MimeContainer, so the Depth methods search a whole tree of parts. The Has
 * properties and the count property look only at direct entries.
 */
using System;
using System.Collections.Generic;

namespace JalvaRia.Net.Mail
{
    public sealed class MimeContainer : IList<MimePart>
    {
        /// <summary>
        /// The part that owns this container. It is copied onto each part as that part is added, so
        /// changing it later does not update parts already stored.
        /// </summary>
        public MimePart Parent { get; set; }

        public MimeContainer(MimePart parent = null)
        {
            this.Parent = parent;
        }

        List<MimePart> Storage = new List<MimePart>();


        /// <summary>
        /// Tries this level first, then recurses into each part's Children in list order and stops
        /// at the first removal, so at most one occurrence is removed. A null item throws in Remove
        /// before any recursion happens.
        /// </summary>
        public bool DepthRemove(MimePart item)
        {
            if (Remove(item))
            {
                return true;
            }

            foreach(var m in this)
            {
                if(m.Children.DepthRemove(item))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only direct entries are checked, so an attachment nested under a multipart child is not
        /// counted here.
        /// </summary>
        public bool HasAttachment
        {
            get
            {
                foreach (var m in this)
                {
                    if(m.IsAttachment)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public int TextPartCount
        {
            get
            {
                // Compares only the first Length characters of ContentType, ignoring case, so this
                // is a prefix match. A ContentType shorter than the resource string never matches.
                return FindAll(x => string.Compare(x.ContentType, 0, Properties.Resources.TextContentType, 0, Properties.Resources.TextContentType.Length, true) == 0).Length;
            }
        }

        public bool HasEmbedded
        {
            get
            {
                foreach (var m in this)
                {
                    // A part counts as embedded as soon as its ContentID has at least one
                    // character.
                    if(m.ContentID.Length  > 0)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public bool HasMultiPart
        {
            get
            {
                foreach(var m in this)
                {
                    if(m.HasChildren)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public int FindIndex(Predicate<MimePart> match)
        {
            return Storage.FindIndex(match);
        }

        public MimePart Find(Predicate<MimePart> match)
        {
            return Storage.Find(match);
        }

        public MimePart FindLast(Predicate<MimePart> match)
        {
            return Storage.FindLast(match);
        }

        public MimePart[] FindAll(Predicate<MimePart> match)
        {
            return Storage.FindAll(match).ToArray();
        }

        public MimePart[] ToArray()
        {
            return Storage.ToArray();
        }

        /// <summary>
        /// Flattens one level only. A part with children is replaced by its direct children and is
        /// not itself included, while grandchildren stay inside those children.
        /// </summary>
        public MimePart[] ToArrayWithChildren()
        {
            var result = new List<MimePart>();

            foreach(var m in Storage)
            {
                if(m.HasChildren)
                {
                    result.AddRange(m.Children.ToArray());
                }
                else
                {
                    result.Add(m);
                }
            }

            return result.ToArray();
        }

        public int RemoveAll(Predicate<MimePart> match)
        {
            return Storage.RemoveAll(match);
        }

        public int IndexOf(MimePart item)
        {
            if(item == null)
            {
                // Null throws here, whereas Add and Insert silently ignore a null item.
                throw new ArgumentNullException(Properties.Resources.ItemParameterName);
            }

            return Storage.IndexOf(item);
        }

        public void Insert(int index, MimePart item)
        {
            if(item == null)
            {
                return;
            }

            // The part is given the container's owner rather than the container, so parent links
            // run from part to part.
            item.Parent = Parent;

            Storage.Insert(index, item);

            OnChanged();
        }

        /// <summary>
        /// Parents are set before insertion, and the event fires once for the whole range rather
        /// than once per part.
        /// </summary>
        public void InsertRange(int index, IEnumerable<MimePart> collection)
        {
            foreach(var m in collection)
            {
                m.Parent = Parent;
            }

            Storage.InsertRange(index, collection);

            OnChanged();
        }

        public void RemoveAt(int index)
        {
            Storage.RemoveAt(index);

            OnChanged();
        }

        public MimePart this[int index]
        {
            get
            {
                return Storage[index];
            }
            set
            {
                if(value == null)
                {
                    throw new ArgumentNullException(Properties.Resources.ValueParameterName);
                }

                // Reference comparison skips the event when the same instance is assigned again;
                // a new part gets this container's Parent, as Add gives it.
                if (Storage[index] == value)
                {
                    return;
                }

                // The replaced part keeps whatever Parent it had.
                value.Parent = Parent;
                Storage[index] = value;

                OnChanged();
            }
        }

        public void Add(MimePart item)
        {
            if(item == null)
            {
                return;
            }

            item.Parent = Parent;

            Storage.Add(item);

            OnChanged();
        }

        /// <summary>
        /// A null sequence is ignored without raising the event, but an empty one still raises it
        /// once.
        /// </summary>
        public void AddRange(IEnumerable<MimePart> items)
        {
            if (items == null)
            {
                return;
            }

            foreach (var m in items)
            {
                m.Parent = Parent;
            }

            Storage.AddRange(items);

            OnChanged();
        }

        public void Clear()
        {
            // The event fires even when the list was already empty. Removed parts keep their
            // Parent.
            Storage.Clear();

            OnChanged();
        }

        public bool Contains(MimePart item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(Properties.Resources.ItemParameterName);
            }

            return Storage.Contains(item);
        }

        /// <summary>
        /// The whole current level is checked before any recursion, and only parts reporting
        /// HasChildren are searched below.
        /// </summary>
        public bool DepthContains(MimePart item)
        {
            if(item == null)
            {
                throw new ArgumentNullException(Properties.Resources.ItemParameterName);
            }

            if(Storage.Contains(item))
            {
                return true;
            }

            foreach(var m in Storage)
            {
                if (m.HasChildren)
                {
                    if (m.Children.DepthContains(item))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public void CopyTo(MimePart[] array, int arrayIndex)
        {
            Storage.CopyTo(array, arrayIndex);
        }

        public bool Remove(MimePart item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(Properties.Resources.ItemParameterName);
            }

            // List.Remove drops the first match only, and the event is raised only when something
            // was actually removed.
            if (Storage.Remove(item))
            {
                OnChanged();
                return true;
            }

            return false;
        }

        public int Count
        {
            get { return Storage.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public IEnumerator<MimePart> GetEnumerator()
        {
            return Storage.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return Storage.GetEnumerator();
        }

        /// <summary>
        /// Subscribers receive the container itself as the sender with empty arguments. Because the
        /// event is internal, only code in this assembly can subscribe.
        /// </summary>
        internal event EventHandler ContentChanged;

        void OnChanged()
        {
            // With no subscribers the delegate is null, so this check prevents a
            // NullReferenceException on every change.
            if(ContentChanged != null)
            {
                ContentChanged(this, System.EventArgs.Empty);
            }
        }
    }
}
