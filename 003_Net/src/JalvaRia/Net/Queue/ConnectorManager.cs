using System;
using System.Collections.Generic;
using JalvaRia.Net.Client.Smtp;
using JalvaRia.Net.Mail;

namespace JalvaRia.Net.Queue
{
    /// <summary>
    /// Prority Based Message Submission And Deliver
    /// </summary>
    public class ConnectorManager
    {
        List<MailDeliveryWorker> connectors = new List<MailDeliveryWorker>();

        public ConnectorManager()
        {
        }

        /// <summary>
        /// Creates the delivery connector, starts it and sorts the connectors
        /// </summary>
        public void Start()
        {
            var connector = CreateConnector();
            connectors.Add(connector);
            // The comparer treats every pair as equal, so sorting does not define an order.
            connectors.Sort(CompareConnectors);
        }

        int CompareConnectors(MailDeliveryWorker a, MailDeliveryWorker b)
        {
            return 0;
        }

        /// <summary>
        /// Submits the message to the queue of the first connector
        /// </summary>
        public void Put(MailMessage mail)
        {
            // Throws if Start has not been called, because the list is empty until then.
            connectors[0].ConnectorQueue.Put(mail);
        }

        MailDeliveryWorker CreateConnector()
        {
            // The relay server is fixed here at port 25 with MX lookup turned on.
            MailDeliveryWorker connector = new MailDeliveryWorker(new ConnectorQueueManager()) { RelayServer = new SmtpServer("203.0.113.10", 25),
                UseMxLookup = true };


            // Processing starts before the connector is added to the list.
            connector.StartQueueProcessing();

            return connector;
        }
    }
}
