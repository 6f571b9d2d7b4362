using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace JalvaRia.Net.Client.Smtp
{
    /// <summary>
    /// A <see cref="System.EventArgs"/> to notify that the client needs to validate ssl policy errors.
    /// </summary>
    public sealed class ValidateSslPolicyEventArgs : EventArgs
    {
        #region Fields
        /// <summary>
        /// Determines whether terminate the communication with the remote host or not.
        /// </summary>
        private bool _isTerminateOperation;
        /// <summary>
        /// determines whether continue to delivery the remote host or not.
        /// </summary>
        private bool _isAllowSslPolicy;
        /// <summary>
        /// The X509Certificate used to authenticate the remote party.
        /// </summary>        
        private X509Certificate _serverCertificate = null;
        /// <summary>
        /// The X509Chain used to validate the server certificate.
        /// </summary>       
        private X509Chain _certificateChain = null;
        /// <summary>
        /// One or more errors associated with the server certificate.
        /// </summary>       
        private SslPolicyErrors _policyErrors = SslPolicyErrors.None;
        #endregion	

        #region Constructor

        /// <summary>
        /// Constructs an instance of <see cref="ValidateSslPolicyEventArgs"/>.
        /// </summary>
        public ValidateSslPolicyEventArgs(X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // The certificate, chain and errors are fixed at construction; their setters are
            // private so handlers can only read them.
            this.ServerCertificate = certificate;
            this.CertificateChain = chain;
            this.PolicyErrors = sslPolicyErrors;

            // By default only a certificate with no policy errors is allowed, as when nobody
            // subscribes; a handler may still allow it.
            this.IsTerminateOperation = false;
            this.IsAllowSslPolicy = sslPolicyErrors == SslPolicyErrors.None;
        }

        #endregion

        #region Instance Methods
        /// <summary>
        /// Gets or sets a boolean to indicate whether terminate the current Smtp ssl operation or not.
        /// </summary>
        public bool IsTerminateOperation
        {
            get { return _isTerminateOperation; }
            set { _isTerminateOperation = value; }
        }

        /// <summary>
        /// Gets or sets a boolean value to indicate whether continue communication with remote host or not.
        /// </summary>
        public bool IsAllowSslPolicy
        {
            get { return _isAllowSslPolicy; }
            set { _isAllowSslPolicy = value; }
        }

        /// <summary>
        /// The X509Certificate used to authenticate the remote party.
        /// </summary>
        public X509Certificate ServerCertificate
        {
            get { return _serverCertificate; }
            private set { _serverCertificate = value; }
        }
        /// <summary>
        /// The X509Chain used to validate the server certificate.
        /// </summary>
        public X509Chain CertificateChain
        {
            get { return _certificateChain; }
            private set { _certificateChain = value; }
        }
        /// <summary>
        /// One or more errors associated with the server certificate.
        /// </summary>
        public SslPolicyErrors PolicyErrors
        {
            get { return _policyErrors; }
            private set { _policyErrors = value; }
        }
        #endregion	
    }
}
