/*
 * Holds the inputs and the outcome of one DKIM verification as settable properties, together with
 * a log builder that lives for the whole context. Text properties other than ExpectedBodyHash turn
 * null into an empty string, and the configuration property turns null into a fresh default.
 * Readers can therefore use these values without null checks. The class itself performs no
 * verification; it only records what callers assign.
 */
using JalvaRia.Net.Log;

namespace JalvaRia.Net.Dkim
{
    public class DkimAuthenticationContext
    {
        #region Log
        /// <summary>
        /// Created once per context and exposed without a setter, so every caller appends to the
        /// same builder instead of replacing it.
        /// </summary>
        SimpleLogBuilder logBuilder = new SimpleLogBuilder();
        public SimpleLogBuilder LogBuilder
        {
            get
            {
                return this.logBuilder;
            }
        } 
        #endregion

        #region SenderOrFromAddress
        string senderOrFromAddress = string.Empty;
        public string SenderOrFromAddress
        {
            get
            {
                return senderOrFromAddress;
            }
            set
            {
                // Null is stored as an empty string, so readers never get null from this property.
                this.senderOrFromAddress = value ?? string.Empty;
            }
        } 
        #endregion

        #region Dkim

        DkimConfiguration dkim = new DkimConfiguration();
        public DkimConfiguration Dkim
        {
            get
            {
                return this.dkim;
            }
            set
            { 
                 // A null assignment installs a new default configuration, so Dkim is never null.
                 this.dkim=  value ?? new DkimConfiguration();  
            }
        } 
        #endregion

        #region Result

        /// <summary>
        /// Left at the enum's zero value until a caller assigns a result.
        /// </summary>
        private DkimResult result;
        public DkimResult Result
        {
            get
            {
                return this.result;
            }
            set
            {
                this.result = value;
            }
        } 
        #endregion

        #region BodyHashVerified

        bool _bodyHashVerified;
        public bool BodyHashVerified
        {
            get
            {
                return this._bodyHashVerified;
            }
            set
            {
                this._bodyHashVerified = value;
            }
        } 
        #endregion

        #region Description

        string _description = string.Empty;
        public string Description
        {
            get
            {
                return this._description;
            }
            set
            {
                this._description = value ?? string.Empty;
            }
        } 
        #endregion

        #region PublicKey

        /// <summary>
        /// The field may hold null after a null assignment, but the getter turns that into an empty
        /// string.
        /// </summary>
        string _publicKey = null;
        /// <summary>
        /// Gets the public key.
        /// </summary>
        /// <value>The public key.</value>
        public string PublicKey
        {
            get
            {
                return this._publicKey ?? string.Empty;
            }
            set
            {
                this._publicKey = value;
            }
        } 
        #endregion

        #region TestMode
        bool testMode = false;
        /// <summary>
        /// Gets a value indicating whether [test mode].
        /// </summary>
        /// <value><c>true</c> if [test mode]; otherwise, <c>false</c>.</value>
        public bool TestMode
        {
            get
            {
                return this.testMode;
            }
            set
            {
                this.testMode = value;
            }
        } 
        #endregion

        #region ExpectedBodyHash

        /// <summary>
        /// Starts empty, but unlike the other text properties its setter keeps null, so a reader
        /// can get null back after a null assignment.
        /// </summary>
        private string _bodyHash = string.Empty;

        /// <summary>
        /// Gets or sets the body hash.
        /// </summary>
        /// <value>The body hash.</value>
        public string ExpectedBodyHash
        {
            get
            {
                return this._bodyHash;
            }
            set
            {
                this._bodyHash = value;
            }
        } 
        #endregion


    }
}
