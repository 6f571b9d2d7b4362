using System;
using System.Text;
using System.Collections.Generic;
using JalvaRia.Net.Data;


namespace JalvaRia.Net.Mail
{
    /// <summary>
    /// Reference RFC 2045 and 2047.
    /// </summary>
    public sealed class Header
    {
        /// <summary>
        /// Cached serialized form of the header. Every setter sets it to null, and Bytes then
        /// rebuilds it from ToString() with the current Encoding.
        /// </summary>
        private byte[] bytes;
        private string primaryValue;
        /// <summary>
        /// Specifies mime value subtags.
        /// </summary>
        private TagValueCollection valueSubTags;
        /// <summary>
        /// Specifies header value text encoding. Default value is UTF8.
        /// </summary>
        private Encoding encoding = Encoding.UTF8;
        /// <summary>
        /// Gets or sets header name.
        /// </summary>
        private string name = "";
        /// <summary>
        /// Gets or sets header value.
        /// </summary>
        private string value = "";

        #region Constructors

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="name">Header name.</param>
        /// <param name="value">Header value.</param>
        public Header(string name, string value)
        {
            // Name throws on a null or blank value, so this constructor also rejects a blank name.
            // A null value is stored as an empty string.
            this.Name = name;
            this.Value = value;
        }

        /// <summary>
        /// Parse header from string.
        /// </summary>
        /// <param name="nameValue">This value must be in format:Field:value[CRLF].</param>
        public Header(string nameValue)
        {
            this.Parse(nameValue);
        }

        private void Parse(string nameValue)
        {
            // Only the first ':' splits the name from the value, so the value may itself contain
            // colons. Without a ':' the whole text becomes the name and the value is empty.
            int valuePos = nameValue.IndexOf(":");
            if(valuePos == -1){
                this.Name = nameValue;
                this.Value = "";
            }
            else{
                this.Name = nameValue.Substring(0,valuePos);
                // The white space after the colon and the trailing CR and LF are trimmed.
                this.Value = nameValue.Substring(valuePos + 1).TrimStart().Trim("\r\n".ToCharArray());
            }
        }

        /// <summary>
        /// Parse header from byte array.
        /// </summary>
        /// <param name="nameValueBytes">Header bytes in format:Field:value[CRLF].</param>
        public Header(byte[] nameValueBytes)
        {
            // Parse goes through the Name and Value setters, which clear the byte cache. The raw
            // bytes must be stored afterwards, or they would be lost.
            this.Parse(this.Encoding.GetString(nameValueBytes, 0, nameValueBytes.Length));
            this.bytes = nameValueBytes;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Text encoding. Normally UTF-8, unless unicode 16 or some other supporeted encoding.
        /// </summary>        
        public Encoding Encoding
        {
            get{ return this.encoding; }
            set{ this.encoding = value; }
        }

        /// <summary>
        /// Gets or sets header name.
        /// </summary>
        /// <exception cref="ArgumentNullException">If value is null reference or blank.</exception>
        public string Name{
            get{ return this.name; }
            set{
                if(StringUtils.IsNullOrBlank(value)){
                    throw new ArgumentNullException("value");
                }
                // Mark bytes as dirty
                this.bytes = null;
                this.name = value.Trim();
            }
        }

        /// <summary>
        /// Gets or sets header value.
        /// </summary>
        public string Value{
            get{ return this.value; }
            set{
                // Mark bytes as dirty
                this.bytes = null;
                // A null value is stored as an empty string, and trailing CR/LF characters are
                // removed.
                this.value = value == null ? string.Empty : value.TrimEnd("\r\n".ToCharArray());

                // Clear primary value
                this.primaryValue = null;
                // Clear sub tags
                this.valueSubTags = null;
                // Primary value and subtags were just cleared, so this re-splits the new value
                // right away.
                this.Parse();
            }
        }

        /// <summary>
        /// Gets or sets primary value.
        /// </summary>
        public string PrimaryValue
        {
            get{
                this.Parse();
                return this.primaryValue;
            }
            set{
                // Mark bytes as dirty
                this.bytes = null;
                this.primaryValue = value;
            }
        }

        private void Parse()
        {
            // The value is re-split when either part is null. Setting PrimaryValue to null
            // therefore makes the next read split Value again, which also replaces SubTags.
            if(this.primaryValue == null || this.valueSubTags == null){
                this.valueSubTags = new TagValueCollection(this.Value);
                this.primaryValue = this.valueSubTags.DefaultValue;
            }
        }

        /// <summary>
        /// Subtags collection.
        /// </summary>
        public TagValueCollection SubTags
        {
            get{ 
                this.Parse();
                return this.valueSubTags; 
            }
            set{
                // Mark bytes as dirty
                this.bytes = null;
                // Make sure primary value is parsed before subtags are replaced
                if(this.primaryValue == null){
                    // Without this, primaryValue would still be null after the assignment, and the
                    // next Parse() would overwrite the subtags assigned here.
                    this.Parse();
                }
                this.valueSubTags = value;
            }
        }

        /// <summary>
        /// Reconstructs value string from subtags.
        /// </summary>
        public void UpdateSubValues(bool breakAtExchSubItem = false)
        {
            // Mark bytes as dirty
            this.bytes = null;

            // Remove empty subitems
            List<string> toRemove = new List<string>();
            // Empty tags are collected first and removed afterwards, so the subtag collection is
            // not modified while it is being enumerated.
            foreach(TagValue subItem in this.SubTags){
                if(subItem.Value.Length == 0){
                    toRemove.Add(subItem.Tag);
                }
            }
            for(int i=0;i<toRemove.Count;i++){
                this.SubTags.Remove(toRemove[i]);
            }
            // With no subtags left, Value is rebuilt from PrimaryValue alone, which has no trailing
            // ';'.
            if(this.SubTags.Count == 0){
                this.value = this.PrimaryValue;
                return;
            }
            StringBuilder retVal = new StringBuilder();
            retVal.Append(this.PrimaryValue);
            // Line budget used to decide when to fold before a tag.
            int lineMaxCountLeft = 72;
            // Substract Field:  value length
            int lineLength = this.Name.Length + 2 + retVal.Length;
            foreach(TagValue tag in this.SubTags){
                if(retVal.Length > 0){
                    retVal.Append(';');
                    lineLength++;
                }

                // If tag length + valueLength longer than 72 append new line.
                // Size 2 = = length chars, don't include "" or whiteSpace
                /* RFC 2822 2.2.3. Long Header Fields
                    Each header field is logically a single line of characters comprising the
                    field name, the colon, and the field body.  For convenience however,
                    and to deal with the 998/78 character limitations per line, the field
                    body portion of a header field can be split into a multiple line
                    representation; this is called "folding".  The general rule is that
                    wherever this standard allows for folding white space (not simply
                    WSP characters), a CRLF may be inserted before any WSP.  For example,

                    the header field:
                    Subject: This is a test

                    can be represented as:
                    Subject: This

                    is a test

                    Note:

                    Though structured field bodies are defined in such a way that folding
                    can take place between many of the lexical tokens (and even within
                    some of them), folding SHOULD be limited to placing the CRLF at higher-
                    level syntactic breaks.  For instance, if a field body is defined as
                    comma-separated values, it is recommended that folding occur after the
                    comma separating the structured items in preference to other places
                    where the field could be folded, even if it is allowed elsewhere.
                */

                if(breakAtExchSubItem || lineLength + tag.Tag.Length + tag.Value.Length + 3 > lineMaxCountLeft){
                    retVal.Append(StringTrimer.FWS);
                    // After a fold the count restarts at 0. The tag appended below is not counted
                    // toward the new line.
                    lineLength = 0;
                }
                else{
                    retVal.Append(' ');
                    lineLength += tag.Tag.Length + tag.Value.Length + 1;
                }
                retVal.Append(tag.ToString());
            }
            // Assigns the field directly rather than through Value, so the current primary value
            // and subtags are kept and not re-split.
            this.value = retVal.ToString().TrimEnd(StringTrimer.WSP_CRLF);
        }

        /// <summary>
        /// Gets is header empty value.
        /// </summary>
        public bool IsEmptyValue
        {
            get{ return this.value.Length == 0; }
        }

        /// <summary>
        /// Gets or sets header as byte[] value.
        /// Note:If you only need to get headers value as byte[], this property performs faster.
        /// </summary>
        public byte[] Bytes
        {
            get{
                if(this.bytes == null){ 
                    // The cache lives until a setter clears it. Changing Encoding alone does not
                    // clear it.
                    this.bytes = this.Encoding.GetBytes(this.ToString());
                }
                return this.bytes;
            }
            set{
                this.Parse(this.Encoding.GetString(value,0,value.Length));
                // Stored after Parse for the same reason as in the byte constructor: Parse clears
                // the cache.
                this.bytes = value;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns header as string.
        /// </summary>
        /// <returns>Returns header as string.</returns>
        public override string ToString()
        {
            // The separator is always ": ", whatever spacing the parsed text had.
            return this.Name + ": " + this.Value;
        }

        #endregion

    }
}
