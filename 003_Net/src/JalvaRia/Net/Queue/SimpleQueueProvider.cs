/*
 * Keeps mail items in a list sorted by NextTimeToDeliver, so the item due soonest is always at
 * index 0. Append places each item with a binary search, Pop and Peek work on the front and return
 * null on an empty queue, and Remove and RemoveAtFirst delete items without reordering the rest.
 * The order only holds while queued items keep their NextTimeToDeliver; changing one in place
 * breaks what BinarySearch assumes.
 */
using System;
using System.Collections.Generic;
using JalvaRia.Net.Queue;

namespace JalvaRia.Net.Queue
{
    public class SimpleQueueProvider : IMailQueue
    {
        // Item list.
        private List<MailItem> items = new List<MailItem>();
        private MailItemComparer comparer = new MailItemComparer();
        private string targetDomain;

        public int Count
        {
            get
            {
                return items.Count;
            }
        }

        public void Clear()
        {
            items.Clear();
        }

        public void Append(MailItem item)
        {
            int index = items.BinarySearch(item, comparer);
            // BinarySearch returns a match index or the complement of the insertion point; with
            // times 10, 20, 30 and a new 25 it returns ~2, which flips back to 2. An equal time
            // inserts at the matching index, ahead of that item.
            items.Insert(index < 0 ? ~index : index, item);
        }

        public void Remove(MailItem item)
        {
            // Finds this very item; a search by delivery time could hit another item due at the
            // same time.
            int index = items.IndexOf(item);

            if (index >= 0)
            {
                items.RemoveAt(index);
            }
        }

        public void RemoveAtFirst()
        {
            if (items.Count > 0)
            {
                items.RemoveAt(0);
            }
        }

        public MailItem Pop()
        {
            MailItem item = null;

            if (items.Count > 0)
            {
                item = items[0];
                items.RemoveAt(0);
            }

            return item;
        }

        public MailItem Peek()
        {
            MailItem item = null;

            if (items.Count > 0)
            {
                item = items[0];
            }

            return item;
        }

        public string TargetDomain
        {
            get
            {
                return targetDomain;
            }
            set
            {
                targetDomain = value;
            }
        }

        private class MailItemComparer : IComparer<MailItem>
        {
            /// <summary>
            /// Compares delivery times only, so items due at the same moment count as equal.
            /// </summary>
            public int Compare(MailItem a, MailItem b)
            {
                return a.NextTimeToDeliver.CompareTo(b.NextTimeToDeliver);
            }
        }
    }
}
