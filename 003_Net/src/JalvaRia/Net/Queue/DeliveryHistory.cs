using System;
using System.Collections.Generic;

namespace JalvaRia.Net.Queue
{
    /// <summary>
    /// One record per delivery attempt of a MailItem.
    /// </summary>
    public class DeliveryHistory
    {
        DateTime timeTried;
        string remoteServer, dataResponse;
        Exception innerException;
        bool shouldRetry;
        string log;

        /// <summary>
        /// Time peformed try to delivery
        /// </summary>
        public DateTime TimeTried { get { return timeTried; } set { timeTried = value; } }

        /// <summary>
        /// Gets or sets the name of machine which tried to deliver to
        /// </summary>
        public string RemoteServer { get { return remoteServer; } set { remoteServer = value; } }

        /// <summary>
        /// Responsed of the remote machine
        /// </summary>
        public string DataResponse { get { return dataResponse; } set { dataResponse = value; } }

        /// <summary>
        /// Closest connection related error
        /// </summary>
        public Exception InnerException { get { return innerException; } set { innerException = value; } }

        /// <summary>
        /// Tells whether the failed attempt may be tried again.
        /// </summary>
        public bool ShouldRetry { get { return shouldRetry; } set { shouldRetry = value; } }

        /// <summary>
        /// Log output
        /// </summary>
        public string Log { get { return log; } set { log = value; } }
    }
}
