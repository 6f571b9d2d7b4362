using System;

namespace JalvaRia.Net.Data
{
    /// <summary>
    /// Name/value pair implementation for MIME HEADERS
    /// </summary>
    public class TagValue
    {
        string tagName = string.Empty, tagValue = string.Empty;
        TagValueWrapOptions wrapOption;

        /// <summary>
        /// Creates a new instance of Tagvalue
        /// </summary>
        public TagValue(string tag, string value, TagValueWrapOptions valueWrapOption = TagValueWrapOptions.Auto)
        {
            tagName = tag;
            tagValue = value;
            wrapOption = valueWrapOption;
        }

        /// <summary>
        /// Gets or sets the Tag
        /// </summary>
        public string Tag
        {
            get { return tagName; }
            set { tagName = value == null ? string.Empty : value; }
        }

        /// <summary>
        /// Gets or sets the Value
        /// </summary>
        public string Value
        {
            get { return tagValue; }
            set { tagValue = value == null ? string.Empty : value; }
        }

        /// <summary>
        /// Gets or sets option
        /// </summary>
        public TagValueWrapOptions ValueWrapOtion
        {
            get { return wrapOption; }
            set { wrapOption = value; }
        }

        /// <summary>
        /// Overrides object.ToString, so formatting through an object reference gives name=value.
        /// </summary>
        public override string ToString()
        {
            // An empty tag yields the bare value, used for text that precedes the pairs.
            if (tagName.Length == 0)
                return tagValue;

            TagValueWrapOptions option = wrapOption;
            // Auto quotes the value only when it holds a space, semicolon or equals sign, e.g. a=b
            // c gives a="b c".
            if (option == TagValueWrapOptions.Auto)
                if (tagValue.IndexOfAny(" ;=".ToCharArray()) != -1)
                    option = TagValueWrapOptions.Quoted;
            
            // The value is written as is; embedded quotes are not escaped.
            if (option == TagValueWrapOptions.Quoted)
                return string.Format("{0}=\"{1}\"", tagName, tagValue);
            else
                return string.Format("{0}={1}", tagName, tagValue);
        }
    }
}
