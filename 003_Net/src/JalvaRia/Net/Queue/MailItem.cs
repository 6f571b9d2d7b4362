/*
 * Represents one recipient's share of a message during queued delivery, with scheduling times,
 * delivery flags and a record of attempts. CreateItemsFromMessage fans a message out into one item
 * per recipient and tags each with that recipient's domain so it can join the per-domain queues.
 */
using System;
using System.Collections.Generic;
using JalvaRia.Net.Client.Smtp;
using JalvaRia.Net.Mail;

namespace JalvaRia.Net.Queue
{
    public class MailItem
    {
        bool submitted;
        /// <summary>
        /// These times are set at construction: the item counts as queued and due right away, and
        /// it expires 24 hours later.
        /// </summary>
        DateTime timeQueued = DateTime.Now;
        DateTime nextTimeToDeliver = DateTime.Now;
        DateTime timeToExpire = DateTime.Now.AddHours(24);
        int connectorId, sessionId;
        SmtpDeliveryItem deliveryItem;
        bool mustDeliver;
        /// <summary>
        /// Starts empty, one entry per delivery attempt; the setter can replace the whole list.
        /// </summary>
        List<DeliveryHistory> history = new List<DeliveryHistory>();
        bool delivered;
        bool completed;
        string targetDomain;

        public static MailItem[] CreateItemsFromMessage(MailMessage mail)
        {
            var rcpt = mail.AllRecipients;
            // The message's ReturnPath is used when it is set or when an empty return path is
            // requested; otherwise the From address is used.
            var retPath = mail.UseEmptyReturnPath || !mail.ReturnPath.IsEmpty
                ? mail.ReturnPath : mail.From;

            // Three recipients at two domains give three items, each with a single-recipient
            // delivery and that recipient's domain; a message with no recipients gives an empty
            // array.
            var s = new MailItem[rcpt.Count];
            for (int x = 0; x < rcpt.Count; x++)
                s[x] = new MailItem
                {
                    DeliveryItem = new SmtpDeliveryItem(retPath, new MailAddressCollection { rcpt[x] }, mail.GetStream()),
                    TargetDomain = rcpt[x].Domain
                };

            return s;
        }

        public bool IsSubmittedToConnectorManager { get { return submitted; } set { submitted = value; } }

        /// <summary>
        /// Time accepted queued
        /// </summary>
        public DateTime TimeQueued { get { return timeQueued; } set { timeQueued = value; } }

        public DateTime NextTimeToDeliver { get { return nextTimeToDeliver; } set { nextTimeToDeliver = value; } }

        public DateTime TimeToExpire { get { return timeToExpire; } set { timeToExpire = value; } }

        public int ConnectorId { get { return connectorId; } set { connectorId = value; } }

        public int SessionId { get { return sessionId; } set { sessionId = value; } }

        public SmtpDeliveryItem DeliveryItem { get { return deliveryItem; } set { deliveryItem = value; } }

        /// <summary>
        /// Set as true to indicate won't expire
        /// </summary>
        public bool MustDeliver { get { return mustDeliver; } set { mustDeliver = value; } }

        /// <summary>
        /// Records of delivery tries
        /// </summary>
        public List<DeliveryHistory> History { get { return history; } set { history = value; } }

        /// <summary>
        /// Set a flag to indicate payload of the item is delivered
        /// </summary>
        public bool Delivered { get { return delivered; } set { delivered = value; } }

        public bool Completed { get { return completed; } set { completed = value; } }

        public string TargetDomain { get { return targetDomain; } set { targetDomain = value; } }
    }
}
