/*
 * Keeps one MailItem queue per target domain, each created on first use, and hands out items one
 * at a time. Put splits a message into per-recipient items and enqueues each under its domain. The
 * Query overloads peek at a domain's head and take it only when a callback accepts it. Every queue
 * access runs under a lock on the dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using JalvaRia.Net.Client.Smtp;
using JalvaRia.Net.Mail;

namespace JalvaRia.Net.Queue
{
    /// <summary>
    /// Processing queue for the particular connections
    /// </summary>
    public class ConnectorQueueManager
    {

        /// <summary>
        /// Returning true tells Query to remove the peeked item from its queue and return it.
        /// </summary>
        public delegate bool BeforeSelectMailItemCallback(MailItem item, object stateObject);

        Dictionary<string, IMailQueue> queues = new Dictionary<string, IMailQueue>();

        public ConnectorQueueManager()
        {
        }



        // executed when an item failed to be submitted
        public void PutFailedMessage(MailItem item)
        {
            var existing = FindFailedItem(item);
            if (existing != null)
                Enqueue(existing);
        }

        public void PutDeliveredMessage(MailItem item)
        {
            var existing = FindDeliveredItem(item);
            if (existing != null)
                Enqueue(existing);
        }

        public void PutRetryMessage(MailItem item)
        {
            var existing = FindRetryItem(item);
            if (existing != null)
                Enqueue(existing);
            // The next delivery time moves 30 seconds past its previous value, so an item due at T
            // becomes due at T+30s; the item is then appended to the tail of its domain queue.
            item.NextTimeToDeliver = item.NextTimeToDeliver.AddSeconds(30);

            Enqueue(item);
        }


        public void Put(MailMessage message)
        {
            var z = MailItem.CreateItemsFromMessage(message);
            foreach (var x in z)
                Enqueue(x);
        }

        void Enqueue(MailItem a)
        {
            lock (queues)
            {
                // A null TargetDomain throws here, because Dictionary rejects null keys.
                if(queues.ContainsKey(a.TargetDomain))
                    queues[a.TargetDomain].Append(a);
                else
                {
                    SimpleQueueProvider sp = new SimpleQueueProvider();
                    sp.Append(a);
                    queues[a.TargetDomain] = sp;
                }
            }
        }

        public MailItem Query(BeforeSelectMailItemCallback beforeSelectCallback, object stateObject)
        {
            lock (queues)
            {
                // Domains are tried in dictionary order, and a rejected head stays in place while
                // the next domain is tried, so one call returns at most one item, or null.
                foreach (var key in queues.Keys)
                {
                    var item = queues[key].Peek();

                    if (item == null)
                        continue;

                    if (beforeSelectCallback == null || beforeSelectCallback(item, stateObject))
                        queues[key].RemoveAtFirst();
                    else
                        continue;

                    return item;
                }
            }
            return null;
        }

        public MailItem Query(string targetDomain, BeforeSelectMailItemCallback beforeSelectCallback, object stateObject)
        {
            lock (queues)
            {
                if (!queues.ContainsKey(targetDomain))
                    return null;

                var item = queues[targetDomain].Peek();
                // Unlike the other overload, a null callback returns the head without removing it,
                // and an unknown domain returns null.
                if (item != null && beforeSelectCallback != null)
                {
                    if (beforeSelectCallback(item, stateObject))
                        queues[targetDomain].RemoveAtFirst();
                    else
                        item = null;
                }
                return item;
            }
        }

        MailItem FindFailedItem(MailItem a)
        {
            return null;
        }

        MailItem FindRetryItem(MailItem a)
        {
            return null;
        }

        MailItem FindDeliveredItem(MailItem a)
        {
            return null;
        }
    }
}
