/*
 * Carries a failed server reply: the reply code, the enhanced status codes and the full reply
 * text. Private setters fix them at construction, and IsTemporalError classifies the code.
 */
using System;

namespace JalvaRia.Net.Client.Smtp
{
    public class SmtpServerException : Exception
    {
        private string responseCode;
        private string enhancedStatusCodes;
        private string responseFullMessage;

        public SmtpServerException(
            string responseCode, 
            string enhancedStatusCodes, 
            string responseFullMessage)
        {
            this.ResponseCode = responseCode;
            this.EnhancedStatusCodes = enhancedStatusCodes;
            this.ResponseFullMessage = responseFullMessage;
        }

        public bool IsTemporalError
        {
            get
            {
                // A reply code starting with '4' counts as temporary: "421" gives true, "550"
                // false and an empty code false. ResponseCode must not be null here.
                return (ResponseCode.Length > 0 && ResponseCode[0] == '4');
            }
        }

        public string ResponseCode
        {
            get
            {
                return responseCode;
            }
            private set
            {
                this.responseCode = value;
            }
        }

        public string EnhancedStatusCodes
        {
            get
            {
                return enhancedStatusCodes;
            }
            private set
            {
                this.enhancedStatusCodes = value;
            }
        }

        public string ResponseFullMessage
        {
            get
            {
                return responseFullMessage;
            }
            private set
            {
                this.responseFullMessage = value;
            }
        }

    }
}
