using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using JalvaRia.Net.Data;


namespace JalvaRia.Net.Mail
{
    /// <summary>
    /// Ordered list of headers. Duplicate names are allowed and order is kept. Every change made
    /// through the public members raises Changed.
    /// </summary>
    public sealed class HeaderCollection : IList<Header>
    {        
        /// <summary>
        /// Occurs when header collection has changed.
        /// </summary>
        internal event EventHandler Changed;

        private readonly List<Header> headers = new List<Header>();
        private Encoding encoding = Encoding.UTF8;

        #region Properties

        /// <summary>
        /// The text encoding what is used to get headers byte[] value. Default is UTF8.
        /// </summary>
        public Encoding Encoding
        {
            get{ return this.encoding; }
            set{ this.encoding = value; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Default constructor.
        /// </summary>
        public HeaderCollection()
        {
        }

        /// <summary>
        /// Parses headers from valueBytes.
        /// </summary>
        public HeaderCollection(byte[] valueBytes)
        {
            this.headers = new List<Header>();
            this.encoding = Encoding.UTF8;

            // Two cursors are copied from this reader. headerBegin marks the start of the current
            // header, and lineEnd scans for line breaks.
            BytesReader reader = valueBytes;

            BytesReader headerBegin = reader.Copy();
            BytesReader lineEnd = reader.Copy();
            while((lineEnd = lineEnd.IndexOf('\n')) != null){
                // Moves past the LF so the first character of the next line can be checked.
                lineEnd++;
                // Line moves on new line, next char must be WSP char or it's new line
                if(lineEnd.Value != ' ' && lineEnd.Value != '\t'){
                    // Get header bytes
                    int originalPos = lineEnd.Position;
                    // The CRLF must not be included for header byte[], because encoding may lost CRLFs. Not right, but
                    // who's believe Encoding.GetString will works correctly.
                    lineEnd.Seek(-2,SeekOrigin.Current);
                    if(lineEnd.Value != '\r'){
                        lineEnd.Seek(1,SeekOrigin.Current);
                    }
                    // Header length without its line ending. Example: "A: b\r\n" starting at 0
                    // gives a length of 4.
                    byte[] headerBytes = new byte[lineEnd - headerBegin];
                    lineEnd.Position = originalPos;
                    // Read advances headerBegin, but it is reset to lineEnd's copy just below.
                    headerBegin.Read(headerBytes,0,headerBytes.Length);
                    // Add header
                    try{
                        // A header that fails to construct, such as one with a blank name, is
                        // dropped and parsing continues. Each Add raises Changed.
                        this.Add(new Header(headerBytes));
                    }
                    catch{ // Just skip bad header
                    }

                    // If >=2 line we detect we parsed all header lines
                    headerBegin = lineEnd.Copy();
                    // An empty line (CRLF or bare LF) or the end of input ends the header block.
                    // CR followed by anything other than LF is treated as a new header start.
                    if(headerBegin.Value == '\r'){
                        headerBegin++;
                        if(headerBegin.Value != '\n' && !headerBegin.Eof){
                            continue;
                        }
                    }
                    if(headerBegin.Value == '\n' || headerBegin.Eof){
                        // Null tells the trailing code that no unfinished header is left.
                        headerBegin = null;
                        break;
                    }                    
                }
            }
            // Handles a last header that has no line break after it.
            if(headerBegin != null){
                byte[] headerBytes = headerBegin.PeekToEnd();
                // Add header
                try{
                    this.Add(new Header(headerBytes));
                }
                catch{ // Just skip bad header
                }
            }
        }

        /// <summary>
        /// Parses headers from message string.
        /// </summary>
        /// <param name="values">Headers.</param>
        public HeaderCollection(string values)
        {
            this.headers = new List<Header>();
            this.encoding = Encoding.UTF8;

            /* RFC 2822 2.2.3 Long Header Fields
		        
                The process of moving from this folded multiple-line representation
                of a header field to its single line representation is called
                "unfolding".  Unfolding is accomplished by simply removing any CRLF
                that is immediately followed by WSP.  Each header field should be
                treated in its unfolded form for further syntactic and semantic
                evaluation.
            */

            StringBuilder curLine = new StringBuilder();
            // Splits on LF. A trailing CR is removed from each line below, so both CRLF and bare
            // LF input are accepted.
            string[] lines = values.Split('\n');
            for(int i=0;i<lines.Length;i++){
                string line = lines[i].TrimEnd(StringTrimer.CRLF);

                // Last line, if we don't parse last header here, then header will be missed.
                if(line.Length == 0){
                    // The first empty line ends the header block. Anything after it, such as a
                    // message body, is ignored.
                    break;
                }

                // Append line, if curLine =="", because nothing todo
                // or stirng.Empty == empty header what can't be valid.
                if(curLine.Length == 0){
                    curLine.Append(line);
                }
                // Folded line, append it to current
                else if(line[0] == ' ' || line[0] == '\t'){
                    // Unfolds by dropping only the line break; the continuation line keeps its own
                    // leading whitespace.
                    curLine.Append(line);
                }
                else{
                    // Parse existing header                    
                    string header = curLine.ToString();
                    // Find header separator ':'
                    int separatorIndex = header.IndexOf(':');
                    // If ':' was found and it's not first char.
                    if(separatorIndex != -1 && separatorIndex != 0){
                        // Add header
                        try{
                            this.Add(new Header(header));
                        }
                        // Just skip bad header
                        catch{
                        }
                    }

                    // Start new header
                    curLine.Length = 0;
                    // The line that ended the previous header starts the next one.
                    curLine.Append(line);
                }
            }

            // Parse last header
            if(curLine.Length > 0){
                string header = curLine.ToString();
                // Find header separator ':'
                if(header.IndexOf(':') != -1){
                    // Add header
                    try{
                        this.Add(new Header(header));
                    }
                    // Just skip bad header
                    catch{
                    }
                }
            }
        }
        #endregion


        #region Methods

        /// <summary>
        /// Returns header collection as string.
        /// </summary>
        /// <returns>Returns header collection as string.</returns>
        public string GetString()
        {
            StringBuilder retVal = new StringBuilder();
            for(int i=0;i<this.Count;i++){
                retVal.Append(this[i].ToString());
                retVal.Append("\r\n");
            }

            return retVal.ToString();
        }

        /// <summary>
        /// Returns header collection as bytes.
        /// </summary>
        /// <returns>Returns header collection as bytes.</returns>
        public byte[] GetBytes()
        {
            using(MemoryStream stream = new MemoryStream()){
                for(int i=0;i<this.Count;i++){
                    // Uses each header's own cached bytes and encoding. The collection's Encoding
                    // is not applied here.
                    byte[] bytes = this[i].Bytes;
                    stream.Write(bytes,0,bytes.Length);
                    stream.Write(BytesTrimer.CRLF,0,BytesTrimer.CRLF.Length);
                }

                return stream.ToArray();
            }
        }

        /// <summary>
        /// Removes <b>header</b> with the specified <b>name</b>.
        /// </summary>
        /// <param name="name">The header name.</param>
        /// <param name="removeAll">>Specifies is all headers with same name removed or just first.</param>
        public void RemoveKey(string name,bool removeAll = true)
        {
            if(removeAll){
                // Names are matched case-insensitively. Matches are copied to an array before
                // removal so the list is not changed during the search. Changed is raised once per
                // removed header.
                Header[] matches = this.headers.FindAll(delegate(Header h){ return string.Compare(h.Name,name,true) == 0; }).ToArray();
                for(int i=0;i<matches.Length;i++){
                    this.Remove(matches[i]);
                }
            }
            else{
                Header match = this.headers.Find(delegate(Header h){ return string.Compare(h.Name,name,true) == 0; });
                if(match != null){
                    this.Remove(match);
                }
            }
        }

        /// <summary>
        /// Checks if specified header exists.
        /// </summary>
        private bool Contains(string name)
        {
            return this.IndexOfKey(name) != -1;
        }

        /// <summary>
        /// Gets specified header index.
        /// </summary>
        private int IndexOfKey(string name)
        {
            for(int i=0;i<this.Count;i++){
                // Case-insensitive match. Only the first header with the name is found.
                if(string.Compare(this[i].Name,name,true) == 0){
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Replaces the first header with same name. Does nothing if no header with same name exists.
        /// </summary>
        /// <param name="headerName">Header name.</param>
        /// <param name="headerValue">Header value.</param>
        public void Replace(string headerName,string headerValue)
        {
            this.Replace(new Header(headerName,headerValue));
        }

        /// <summary>
        /// Replaces the first header with same name. Does nothing if no header with same name exists.
        /// </summary>
        /// <param name="header">Header.</param>
        public void Replace(Header header)
        {
            int index = this.IndexOfKey(header.Name);
            if(index != -1){
                // Only the first same-named header is replaced. Later duplicates stay as they are.
                this[index] = header;
            }
        }

        /// <summary>
        /// Replaces the first header with same name if exists. If no same name header exists adds the header as new.
        /// </summary>
        /// <param name="append">Specifies if new header what isn't in headers are appended or inserted to headers() top. Inserted headers are retrived first from the headers.</param>
        public void ReplaceOrAdd(string headerName,string headerValue,bool append = true)
        {
            this.ReplaceOrAdd(new Header(headerName,headerValue),append);
        }

        /// <summary>
        /// Replaces the first header with same name if exists. If no same name header exists adds the header as new.
        /// </summary>
        /// <param name="append">Specifies if new header what isn't in headers are appended or inserted to headers() top. Inserted headers are retrived first from the headers.</param>
        public void ReplaceOrAdd(Header header,bool append = true)
        {
            int index = this.IndexOfKey(header.Name);
            if(index != -1){
                this[index] = header;
            }
            else{
                if(append){
                    this.Add(header);
                }
                else{
                    // Inserting at index 0 makes this header the first one found by name lookups.
                    this.Insert(0,header);
                }
            }
        }

        /// <summary>
        /// Adds specified headers ass new items to collection.
        /// </summary>
        public void Add(HeaderCollection headers)
        {
            for(int i=0;i<headers.Count;i++){
                this.Add(headers[i]);
            }
        }
        #endregion


        #region Static methods

        /// <summary>
        /// Creates mime part base headers. Includes Content header.
        /// </summary>
        public static HeaderCollection MimePartHeadersTemplate
        {
            get{
                // A new collection is built on every read, so callers may modify the result
                // freely. All values start empty.
                HeaderCollection entityHeaders = new HeaderCollection();
                string[] toHeaders = new string[]{HeaderName.ContentType,HeaderName.ContentTransferEncoding,HeaderName.ContentDisposition,HeaderName.ContentID,HeaderName.ContentLocation,HeaderName.ContentDescription};
                for(int i=0;i<toHeaders.Length;i++){
                    entityHeaders.Add(new Header(toHeaders[i],string.Empty));
                }

                return entityHeaders;
            }
        }
        #endregion


        #region IList Members

        /// <summary>
        /// Gets first item index what matches the specified match.
        /// </summary>
        public int FindIndex(Predicate<Header> match)
        {
            return this.headers.FindIndex(match);
        }

        /// <summary>
        /// Gets first item what matches the specified match.
        /// </summary>
        public Header Find(Predicate<Header> match)
        {
            return this.headers.Find(match);
        }

        /// <summary>
        /// Gets last item what matches specified match.
        /// </summary>
        public Header FindLast(Predicate<Header> match)
        {
            return this.headers.FindLast(match);
        }

        /// <summary>
        /// Gets items what match the specified match.
        /// </summary>
        public Header[] FindAll(Predicate<Header> match)
        {
            return this.headers.FindAll(match).ToArray();
        }

        /// <summary>
        /// Returns array of items.
        /// </summary>
        public Header[] ToArray()
        {
            return this.headers.ToArray();
        }

        /// <summary>
        /// Removes all items what match specified match.
        /// </summary>
        public int RemoveAll(Predicate<Header> match)
        {
            int count = this.headers.RemoveAll(match);
            if(count > 0){
                this.OnHeaderChanged();
            }

            return count;
        }

        public int IndexOf(Header item)
        {
            if(item == null){
                throw new ArgumentNullException("item");
            }

            return this.headers.IndexOf(item);
        }

        public void Insert(int index,Header item)
        {
            if(item == null){
                throw new ArgumentNullException("item");
            }

            this.headers.Insert(index,item);
            this.OnHeaderChanged();
        }

        /// <summary>
        /// Inserts range of items.
        /// </summary>
        public void InsertRange(int index,IEnumerable<Header> collection)
        {
            // Changed is raised even when the range is empty.
            this.headers.InsertRange(index,collection);
            this.OnHeaderChanged();
        }

        public void RemoveAt(int index)
        {
            this.headers.RemoveAt(index);
            this.OnHeaderChanged();
        }

        public Header this[int index]
        {
            get{ return this.headers[index]; }
            set{
                if(value == null){
                    throw new ArgumentNullException("value");
                }

                // Assigning the same instance again is a no-op and raises no event.
                if(this.headers[index] == value){
                    return;
                }

                this.headers[index] = value;
                this.OnHeaderChanged();
            }
        }
        #endregion


        #region ICollection Members

        public void Add(Header item)
        {
            if(item == null){
                throw new ArgumentNullException("headerItem");
            }

            this.headers.Add(item);
            this.OnHeaderChanged();
        }

        /// <summary>
        /// Adds specified range of items.
        /// </summary>
        public void AddRange(IEnumerable<Header> items)
        {
            if(items == null){
                throw new ArgumentNullException("item");
            }
            // Items are added directly to the list, and Changed is raised only once after the
            // loop, even when there were no items.
            foreach(Header item in items){
                this.headers.Add(item);
            }
            this.OnHeaderChanged();
        }

        public void Clear()
        {
            this.headers.Clear();
            this.OnHeaderChanged();
        }

        public bool Contains(Header item)
        {
            if(item == null){
                throw new ArgumentNullException("item");
            }

            return this.headers.Contains(item);
        }

        public void CopyTo(Header[] array,int arrayIndex)
        {
            this.headers.CopyTo(array,arrayIndex);
        }

        public bool Remove(Header item)
        {
            if(item == null){
                throw new ArgumentNullException("item");
            }

            if(this.headers.Remove(item)){
                this.OnHeaderChanged();

                return true;
            }

            return false;        
        }

        /// <summary>
        /// Gets how many items there is in collection.
        /// </summary>
        public int Count
        {
            get{ return this.headers.Count; }
        }

        public bool IsReadOnly
        {
            get{ return false; }
        }
        #endregion


        #region IEnumerable<Header> Members

        public IEnumerator<Header> GetEnumerator()
        {
            return this.headers.GetEnumerator();
        }

        #endregion


        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.headers.GetEnumerator();
        }
        #endregion


        /// <summary>
        /// Raises event Changed.
        /// </summary>
        private void OnHeaderChanged()
        {
            // The handler is called synchronously on the thread that changed the collection.
            if(this.Changed != null){
                this.Changed(this,EventArgs.Empty);
            }
        }
    }
}
