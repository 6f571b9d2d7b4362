/*
 * Maps a configuration section holding a keyed list of rejection rules. Each rule gives an SMTP
 * status code, an enhanced code and a reply text for one judgement result.
 */
using System.Configuration;

class RejectionConfigSection : ConfigurationSection
{
    // results要素を取得
    [ConfigurationProperty("results", IsDefaultCollection = true)]
    public RejectionRuleCollection Results
    {
        // IsDefaultCollection lets the rule elements sit directly inside the section element
        // rather than inside a named child.
        get { return base["results"] as RejectionRuleCollection; }
    }
}

class RejectionRuleElement : ConfigurationElement
{
    // result属性を取得
    [ConfigurationProperty("result", IsRequired = true, IsKey = true)]
    public string Result
    {
        // All four attributes are required, so an element missing any of them makes loading the
        // section fail.
        get { return base["result"] as string; }
    }

    // statusCode属性を取得
    [ConfigurationProperty("statusCode", IsRequired = true)]
    public string StatusCode
    {
        get { return base["statusCode"] as string; }
    }

    // enhancedStatusCode属性を取得
    [ConfigurationProperty("enhancedStatusCode", IsRequired = true)]
    public string EnhancedStatusCode
    {
        get { return base["enhancedStatusCode"] as string; }
    }

    // responseMessage属性を取得
    [ConfigurationProperty("responseMessage", IsRequired = true)]
    public string ResponseMessage
    {
        get { return base["responseMessage"] as string; }
    }
}

class RejectionRuleCollection : ConfigurationElementCollection
{
    public RejectionRuleElement this[int index]
    {
        get{ return BaseGet(index) as RejectionRuleElement; }
        set
        {
            // Setting an index replaces the element already at that position, or adds one there
            // when it is empty.
            if (BaseGet(index) != null) { BaseRemoveAt(index); }
            BaseAdd(index, value);
        }
    }

    protected override System.Configuration.ConfigurationElement CreateNewElement()
    {
        return new RejectionRuleElement();
    }

    protected override object GetElementKey(System.Configuration.ConfigurationElement element)
    {
        // Result is the key, so rules are told apart by their result string.
        return ((RejectionRuleElement)element).Result;
    }
}
