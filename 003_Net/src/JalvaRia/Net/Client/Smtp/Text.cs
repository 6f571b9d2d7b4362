/*
 * Turns the raw bytes of SMTP server replies into parsed lines. SmtpResponse buffers incoming
 * bytes, cuts them at each LF, and passes every complete line to ProcessResponseLine. That method
 * checks the three-digit code, builds an SmtpResponseLine, and records that line's code, message
 * and enhanced status code as the response's current values. A reply ends on the first line whose
 * fourth character is not '-'.
 */
using System.Collections.Generic;
using System.Text;

namespace JalvaRia.Net.Client.Smtp
{
    /// <summary>
    /// Represents the response line from mail server.
    /// </summary>
    public sealed class SmtpResponseLine
    {
        /// <summary>
        /// Without isParseEnhancedCode, EnhancedStatusCode keeps its empty default.
        /// ParseEnhancedCode cuts ResponseCode.Length characters off the message, so the message
        /// must begin with the code, as ProcessResponseLine ensures.
        /// </summary>
        public SmtpResponseLine(string responseCode, string responseMessage, bool isParseEnhancedCode)
        {
            this.ResponseCode = responseCode;
            this.ResponseMessage = responseMessage;
            if (isParseEnhancedCode)
            {
                this.ParseEnhancedCode();
            }
        }

        private void ParseEnhancedCode()
        {
            // Skips the reply code and the characters that follow it, then checks for a
            // class.subject.detail prefix such as "5.1.1" or "5.7.26". Only a single-digit subject
            // is matched, the detail may have up to three digits, and the class must be 1 to 5.
            string text = ResponseMessage.Substring(ResponseCode.Length).TrimStart(StringTable.bfd(6659).ToCharArray());
            // Five characters is the shortest form, like "2.0.0", and the checks below index up to
            // text[4], so a shorter remainder leaves the code empty.
            if (text.Length < 5)
            {
                return;
            }
            // The comparisons against '0' and '5' admit only class digits 1 to 5; a '0' or any
            // non-digit here ends parsing.
            if (text[0] <= '0' || text[0] > '5' || text[1] != '.')
            {
                return;
            }
            if (char.IsDigit(text[2]) == false || text[3] != '.' || char.IsDigit(text[4]) == false)
            {
                return;
            }
            // text[4] is already known to be a digit, so scanning begins at 5, and the end < 7
            // bound stops at index 6: "5.1.100 x" yields "5.1.100", and "5.1.1000" is cut to
            // "5.1.100".
            int end = 5;
            while (end < text.Length && end < 7 && char.IsDigit(text[end]))
            {
                end++;
            }
            EnhancedStatusCode = text.Substring(0, end);
        }

        #region Properties

        public string ResponseCode
        {
            get
            {
                return (this.responseCode);
            }
            private set
            {
                this.responseCode = value;
            }
        }

        public string EnhancedStatusCode
        {
            get
            {
                return (this.enhancedStatusCode);
            }
            private set
            {
                this.enhancedStatusCode = value;
            }
        }

        public string ResponseMessage
        {
            get
            {
                return (this.responseMessage);
            }
            private set
            {
                this.responseMessage = value;
            }
        }

        public bool IsNegativeResponse
        {
            get
            {
                // Codes beginning with 4 or 5 (transient or permanent failures) count as negative;
                // 1xx to 3xx and an empty code do not.
                return ResponseCode.Length > 0 && ResponseCode[0] > '3';
            }
        }

        #endregion // End of Properties

        #region Fields

        private string responseCode = StringTable.bfd(6234);
        private string enhancedStatusCode = string.Empty;
        private string responseMessage = StringTable.bfd(6700);

        #endregion

    }

    /// <summary>
    /// Provides a response info from SMTP server.
    /// </summary>
    public sealed class SmtpResponse
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="SmtpResponse" /> class.
        /// </summary>
        public SmtpResponse(System.Text.Encoding responseDecoding, bool parseEnhancedCode)
        {
            this.responseDecoding = responseDecoding;
            this.isParseEnhancedCode = parseEnhancedCode;
        }

        /// <summary>
        /// Each get builds a new array, so callers get a snapshot that later appends do not change.
        /// </summary>
        public SmtpResponseLine[] ResponseList
        {
            get
            {
                return this.responseList.ToArray();
            }
        }

        /// <summary>
        /// Gets or sets the encoding that is used to decode response messages.
        /// </summary>
        public System.Text.Encoding ResponseDecoding
        {
            get
            {
                return (this.responseDecoding);
            }
            set
            {
                this.responseDecoding = value;
            }
        }

        public bool IsResponseCompleted
        {
            get
            {
                return (this.isResponseCompleted);
            }
        }

        public bool IsNegativeResponse
        {
            get
            {
                return (this.responseCode.Length > 0 && this.responseCode[0] > '3');
            }
        }

        public string EnhancedStatusCode
        {
            get
            {
                return (this.enhancedStatusCode);
            }
        }

        public string ResponseCode
        {
            get
            {
                return (this.responseCode);
            }
        }

        public string ResponseMessage
        {
            get
            {
                return (this.lastResponseMessage);
            }
        }

        /// <summary>
        /// Computed lazily and cached until the next line arrives, which resets the cache to null.
        /// With zero or one line it is just the last message; otherwise the lines are joined with
        /// no separator, each stored message still carrying the LF it was cut at.
        /// </summary>
        public string ResponseFullMessage
        {
            get
            {
                string text = this.responseFullMessage;
                if (text == null)
                {
                    if (this.responseList.Count < 2)
                    {
                        this.responseFullMessage = this.lastResponseMessage;
                    }
                    else
                    {
                        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
                        foreach (SmtpResponseLine current in this.responseList)
                        {
                            stringBuilder.Append(current.ResponseMessage);
                        }
                        this.responseFullMessage = stringBuilder.ToString();
                    }
                }
                return (this.responseFullMessage);
            }
        }

        private void ProcessResponseLine(byte[] buffer)
        {
            string text = this.responseDecoding.GetString(buffer);
            // A valid line needs a first digit 0 to 5, two more digits and a fourth character.
            // Anything shorter or malformed throws, and the offending text and the reply gathered
            // so far go into the exception message.
            if (text.Length < 4 || text[0] < '0' || text[0] > '5' || char.IsDigit(text[1]) == false || char.IsDigit(text[2]) == false)
            {
                throw new SmtpServerException(StringTable.bfd(1472), StringTable.bfd(1476),
                    string.Format(StringTable.bfd(1449), text, this.ResponseFullMessage));
            }
            // A '-' after the code marks a continuation line, as in "250-SIZE"; any other fourth
            // character, normally a space as in "250 OK", ends the reply.
            this.isResponseCompleted = text[3] != '-';
            this.responseCode = text.Substring(0, 3);
            this.lastResponseMessage = text;
            SmtpResponseLine smtpResponseLine = new SmtpResponseLine(this.responseCode, this.lastResponseMessage, this.isParseEnhancedCode);
            this.responseList.Add(smtpResponseLine);
            this.enhancedStatusCode = smtpResponseLine.EnhancedStatusCode;
            this.responseFullMessage = null;
        }

        public byte[] ReceivedRawContent
        {
            get
            {
                // Works on a copy rewound to the start, so all bytes received so far are returned
                // without moving the position the Append methods parse from.
                JalvaRia.Net.Data.BytesReader reader = this.bytesReader.Copy();
                reader.Seek(0, System.IO.SeekOrigin.Begin);
                return reader.ToArray();
            }
        }

        public void AppendResponse(byte[] input, int offset, int count)
        {
            this.bytesReader.Append(input, offset, count);
            JalvaRia.Net.Data.BytesReader position = null;
            // Stops as soon as a final line is parsed, and any bytes after it stay buffered. A
            // line whose LF has not arrived yet is left for the next call.
            while (this.isResponseCompleted == false
                && (position = this.bytesReader.IndexOf(JalvaRia.Net.Data.BytesTrimer.LF)) != null)
            {
                // The +1 takes in the LF that IndexOf found, so each line keeps its terminator and
                // the reader moves past it.
                byte[] buffer = new byte[position - this.bytesReader + 1];
                this.bytesReader.Read(buffer, 0, buffer.Length);
                this.ProcessResponseLine(buffer);
            }
        }

        public void AppendMultipleResponses(byte[] input, int offset, int count)
        {
            this.bytesReader.Append(input, offset, count);
            JalvaRia.Net.Data.BytesReader position = null;
            // Unlike AppendResponse, this ignores isResponseCompleted and parses every complete
            // buffered line, so several pipelined replies can be consumed in one call. The current
            // values then describe the last line seen.
            while ((position = this.bytesReader.IndexOf(JalvaRia.Net.Data.BytesTrimer.LF)) != null)
            {
                byte[] buffer = new byte[position - this.bytesReader + 1];
                this.bytesReader.Read(buffer, 0, buffer.Length);
                this.ProcessResponseLine(buffer);
            }
        }

        #region Fields

        private bool isResponseCompleted;
        private JalvaRia.Net.Data.BytesReader bytesReader = new JalvaRia.Net.Data.BytesReader();

        private System.Collections.Generic.List<SmtpResponseLine> responseList = new System.Collections.Generic.List<SmtpResponseLine>();
        private bool isParseEnhancedCode;
        private System.Text.Encoding responseDecoding = System.Text.Encoding.UTF8;
        private string enhancedStatusCode = string.Empty;
        private string responseCode = StringTable.bfd(1060);
        private string lastResponseMessage = StringTable.bfd(1535);
        private string responseFullMessage;
        #endregion

    }

}
