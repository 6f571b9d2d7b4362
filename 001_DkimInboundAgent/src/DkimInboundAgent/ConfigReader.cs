/*
 * Serves the agent's settings from the configuration file that sits beside its assembly, through
 * one lazily created shared instance. Each getter except Instance and Counter takes the same
 * static lock, calls UpdateConfigIfMatch to reopen the file once the refresh span has passed, and
 * then reads a named AppSettingsSection. Scalar settings are read fresh on every call and fall
 * back to a fixed value when the key is missing. Rejection maps and address or domain lists are
 * built on first use and cached in fields; a getter clears its cache when UpdateConfigIfMatch
 * returns true and rebuilds it. Rejection maps are keyed either by raw key text or by an SPF, DKIM
 * or DMARC result value, and each value wraps the key and its setting text in an
 * SmtpRejectionConfig.
 */
using System;
using System.Configuration;
using System.Dynamic;
using System.Collections.Generic;
using JalvaRia.Net.Dkim;
using JalvaRia.Net.Spf;

namespace DkimInboundAgent
{
    /// <summary>
    /// Single shared instance per process: the constructor is private, so callers reach it only
    /// through Instance.
    /// </summary>
    public class ConfigReader
    {
        /// <summary>
        /// Configuration opened from the assembly's config file; each reload assigns a newly opened
        /// object here, and every getter reads its sections from whatever this holds after the
        /// refresh check.
        /// </summary>
        private Configuration config = null;
        /// <summary>
        /// Seconds after dtConfigCreated before UpdateConfigIfMatch starts reopening the file.
        /// </summary>
        private const int configRefreshSpanInSecond = 3;
        /// <summary>
        /// The cached maps and lists below stay null until their getter first runs, are set back to
        /// null when a reload happens, and are rebuilt inside the lock.
        /// </summary>
        private Dictionary<string, SmtpRejectionConfig> blockedIPAddresses;
        private Dictionary<string, SmtpRejectionConfig> blockedSenderOrheloDomain;
        private Dictionary<SpfResult, SmtpRejectionConfig> spfResultToReject;
        private Dictionary<DkimResult, SmtpRejectionConfig> dkimResultToReject;
        private Dictionary<DmarcRejectOption, SmtpRejectionConfig> dmarcResultToReject;
        /// <summary>
        /// The list caches hold only the keys of their sections; the values in those sections are
        /// never read, and the getters hand out ToArray copies.
        /// </summary>
        private List<string> excludedOrganizationIPAddresses;
        private List<string> trustedIPAddresses;
        private List<string> trustedSenderOrDomain;
        private List<string> ignoredGatewayIPAddressesForSpfCheck;
        private List<string> ignoredGatewayNameForSpfCheck;
        private List<string> ignoreSpfResultDomains;
        private List<string> ignoreDmarcResultDomains;
        private List<string> ignoreDkimResultDomains;
        private List<string> ignoreBodyHashErrorDomains;
        /// <summary>
        /// Created on the first read of Instance and never replaced.
        /// </summary>
        private static ConfigReader instance = null;
        /// <summary>
        /// One lock guards instance creation, every config read and cache rebuild, and the counter,
        /// so no two getters run at the same time on different threads.
        /// </summary>
        private static readonly object lockThreadObject = new Object();
        /// <summary>
        /// Starts at 0 and is only changed by the Counter getter; reloads do not reset it.
        /// </summary>
        private int counter = 0;
        /// <summary>
        /// Reference point for the refresh check; the constructor sets it, and UpdateConfigIfMatch
        /// reads it but does not change it.
        /// </summary>
        private DateTime dtConfigCreated = DateTime.Now;

        private ConfigReader()
        {
            // OpenExeConfiguration with a path loads the file named after that path plus
            // ".config", so the settings come from the config file next to the agent assembly.
            this.config = ConfigurationManager.OpenExeConfiguration(this.GetType().Assembly.Location);
            this.dtConfigCreated = DateTime.Now;
        }

        /// <summary>
        /// Reopens the configuration and returns true when the current time is later than
        /// dtConfigCreated plus configRefreshSpanInSecond; otherwise it leaves config alone and
        /// returns false. Example: constructed at t=0s, a call at t=2s returns false and a call at
        /// t=4s returns true. Callers must hold lockThreadObject, and the getters use a true result
        /// to drop their cached collections.
        /// </summary>
        private bool UpdateConfigIfMatch()
        {
            DateTime nextRefreshTime = dtConfigCreated.AddSeconds(configRefreshSpanInSecond);
            if (DateTime.Now > nextRefreshTime)
            {
                this.config = ConfigurationManager.OpenExeConfiguration(this.GetType().Assembly.Location);
                return true;
            }

            return false;

        }

        /// <summary>
        /// Double-checked creation: the outer null test skips the lock once the instance exists,
        /// and the inner test stops a second thread that was waiting on the lock from building
        /// another instance.
        /// </summary>
        public static ConfigReader Instance
        {
            get
            {
                if (ConfigReader.instance == null)
                {
                    lock (ConfigReader.lockThreadObject)
                    {
                        if (ConfigReader.instance == null)
                        {
                            ConfigReader.instance = new ConfigReader();
                        }
                    }
                }

                return ConfigReader.instance;
            }
        }

        /// <summary>
        /// Read on every call, with no cache; the text goes to LogLevelParser, which turns a null
        /// or empty value into OnlyError.
        /// </summary>
        public DkimAgentLogLevel LogLevel
        {
            get
            {
                lock (ConfigReader.lockThreadObject)
                {
                    this.UpdateConfigIfMatch();
                    AppSettingsSection section = (AppSettingsSection)this.config.GetSection("AgentConfig");

                    return LogLevelParser.ParseLogLevel(section.Settings["LogLevel"].Value);

                }
            }
        }

        /// <summary>
        /// Gives an empty string, not null, when the key is missing or its value is null.
        /// </summary>
        public string DnsServerAddress
        {
            get
            {
                lock (ConfigReader.lockThreadObject)
                {
                    this.UpdateConfigIfMatch();
                    AppSettingsSection section = (AppSettingsSection)this.config.GetSection("DnsServerConfig");
                    KeyValueConfigurationElement dnsServerAddress = section.Settings["DnsServerAddress"];
                    if (dnsServerAddress != null && dnsServerAddress.Value != null)
                    {
                        return dnsServerAddress.Value;
                    }

                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// True only when the value equals "TRUE" ignoring case, so "true" or "True" gives true,
        /// while "yes", "1", an empty value or a missing key gives false.
        /// </summary>
        public bool HasGateway
        {
            get
            {
                lock (ConfigReader.lockThreadObject)
                {
                    this.UpdateConfigIfMatch();
                    AppSettingsSection section = (AppSettingsSection)this.config.GetSection("EnvironmentConfig");
                    KeyValueConfigurationElement hasGateway = section.Settings["HasGateway"];
                    return hasGateway != null && !String.IsNullOrEmpty(hasGateway.Value) && String.Compare(hasGateway.Value, "TRUE", true) == 0;
                }
            }
        }

        /// <summary>
        /// Uses the same rule as HasGateway: only a case-insensitive "TRUE" in
        /// UseLastExternalIPAddress gives true.
        /// </summary>
        public bool IsUseLastExternalIPAddress
        {
            get
            {
                lock (ConfigReader.lockThreadObject)
                {
                    this.UpdateConfigIfMatch();
                    AppSettingsSection section = (AppSettingsSection)this.config.GetSection("ExternalIPAddressConfig");
                    KeyValueConfigurationElement isUseLastExternalIPAddress = section.Settings["UseLastExternalIPAddress"];
                    return isUseLastExternalIPAddress != null && !String.IsNullOrEmpty(isUseLastExternalIPAddress.Value) && String.Compare(isUseLastExternalIPAddress.Value, "TRUE", true) == 0;
                }
            }
        }

        public string TrackingSender
        {
            get
            {
                lock (ConfigReader.lockThreadObject)
                {
                    this.UpdateConfigIfMatch();
                    AppSettingsSection section = (AppSettingsSection)this.config.GetSection("TrackingConfig");

                    KeyValueConfigurationElement trackingSender = section.Settings["TrackingSender"];
                    // The fallback address is used only for a missing key or a null value; an
                    // empty string in the file is returned unchanged.
                    return trackingSender != null && trackingSender.Value != null ? trackingSender.Value : "info@mailsender.example";

                }
            }
        }

        /// <summary>
        /// Read from TrackingConfig, beside TrackingSender.
        /// </summary>
        public string TrackingSourceIP
        {
            get
            {
                lock (ConfigReader.lockThreadObject)
                {
                    this.UpdateConfigIfMatch();
                    AppSettingsSection section = (AppSettingsSection)this.config.GetSection("TrackingConfig");

                    KeyValueConfigurationElement trackingSourceIP = section.Settings["TrackingSourceIP"];
                    // Falls back to the loopback address only for a missing key or a null value;
                    // an empty value is returned as is.
                    return trackingSourceIP != null && trackingSourceIP.Value != null ? trackingSourceIP.Value : "127.0.0.1";

                }
            }
        }

        /// <summary>
        /// Source-IP rejection map keyed by the raw key text of SourceIPRejectConfig; the cached
        /// dictionary itself is returned, not a copy, so a caller that changes it changes what
        /// later callers see.
        /// </summary>
        public Dictionary<string, SmtpRejectionConfig> BlockedIPAddresses
        {
            get
            {
                lock (ConfigReader.lockThreadObject)
                {
                    // A reload means the cached map may be stale, so it is dropped here and
                    // rebuilt below from the newly opened file.
                    if (this.UpdateConfigIfMatch())
                    {
                        this.blockedIPAddresses = null;
                    }

                    if (this.blockedIPAddresses == null)
                    {
                        // The empty map is assigned before loading, so if the loader stops
                        // partway, the empty or partial map stays cached until the next reload.
                        this.blockedIPAddresses = new Dictionary<string, SmtpRejectionConfig>();
                        this.UpdateBlockedIPAddresses();
                    }

                    return this.blockedIPAddresses;
                }
            }
        }

        /// <summary>
        /// Each key maps to a rejection entry built from its value.
        /// </summary>
        private void UpdateBlockedIPAddresses()
        {
            // A missing section makes section null and the Settings access throw; that exception,
            // or one from an entry, is swallowed, and any entries added before it remain.
            try
            {
                AppSettingsSection section = (AppSettingsSection)this.config.GetSection("SourceIPRejectConfig");
                foreach (string key in section.Settings.AllKeys)
                {
                    // Each rejection entry is built from both the key and its setting text.
                    SmtpRejectionConfig smtpRejectConfig = new SmtpRejectionConfig(key, section.Settings[key].Value);
                    this.blockedIPAddresses.Add(key, smtpRejectConfig);
                }
            }
            catch { }
        }

        /// <summary>
        /// Works like BlockedIPAddresses but reads SenderOrHeloDomainRejectConfig; this map is also
        /// returned without copying.
        /// </summary>
        public Dictionary<string, SmtpRejectionConfig> BlockedSenderOrHeloDomain
        {
            get
            {
                lock (ConfigReader.lockThreadObject)
                {
                    if (this.UpdateConfigIfMatch())
                    {
                        this.blockedSenderOrheloDomain = null;
                    }

                    if (this.blockedSenderOrheloDomain == null)
                    {
                        this.blockedSenderOrheloDomain = new Dictionary<string, SmtpRejectionConfig>();
                        this.UpdateBlockedSenderOrHeloDomain();
                    }

                    return this.blockedSenderOrheloDomain;
                }
            }
        }

        /// <summary>
        /// Loads keys as they are written, and swallows errors the same way
        /// UpdateBlockedIPAddresses does.
        /// </summary>
        private void UpdateBlockedSenderOrHeloDomain()
        {
            try
            {
                AppSettingsSection section = (AppSettingsSection)this.config.GetSection("SenderOrHeloDomainRejectConfig");
                foreach (string key in section.Settings.AllKeys)
                {
                    SmtpRejectionConfig smtpRejectConfig = new SmtpRejectionConfig(key, section.Settings[key].Value);
                    this.blockedSenderOrheloDomain.Add(key, smtpRejectConfig);
                }
            }
            catch { }
        }

        /// <summary>
        /// SPF result to rejection map; the lookup key is an SpfResult value, not the text from the
        /// file.
        /// </summary>
        public Dictionary<SpfResult, SmtpRejectionConfig> SpfResultToReject
        {
            get
            {
                lock (ConfigReader.lockThreadObject)
                {
                    if (this.UpdateConfigIfMatch())
                    {
                        this.spfResultToReject = null;
                    }

                    if (this.spfResultToReject == null)
                    {
                        this.spfResultToReject = new Dictionary<SpfResult, SmtpRejectionConfig>();
                        this.UpdateSpfResultToReject();
                    }

                    return this.spfResultToReject;
                }
            }
        }

        /// <summary>
        /// Recognises six key names, compared ignoring case, and skips any other key. There is no
        /// try block here, so an exception from reading the section or building an entry leaves the
        /// getter and reaches its caller. The map assigned before the call stays cached, holding
        /// whatever was added before the exception.
        /// </summary>
        private void UpdateSpfResultToReject()
        {
            AppSettingsSection section = (AppSettingsSection)this.config.GetSection("SpfResultRejectConfig");
            foreach (string key in section.Settings.AllKeys)
            {
                SmtpRejectionConfig smtpRejectConfig = new SmtpRejectionConfig(key, section.Settings[key].Value);
                // Example: a key written "softfail" fails this test and the next, matches
                // "SoftFail", and is stored under SpfResult.softfail.
                if (String.Compare(key, "Pass", true) == 0)
                {
                    // Add throws if the same SpfResult is already in the map.
                    this.spfResultToReject.Add(SpfResult.pass, smtpRejectConfig);
                }
                else if (String.Compare(key, "Fail", true) == 0)
                {
                    this.spfResultToReject.Add(SpfResult.fail, smtpRejectConfig);
                }
                else if (String.Compare(key, "SoftFail", true) == 0)
                {
                    this.spfResultToReject.Add(SpfResult.softfail, smtpRejectConfig);
                }
                else if (String.Compare(key, "Neutral", true) == 0)
                {
                    this.spfResultToReject.Add(SpfResult.neutral, smtpRejectConfig);
                }
                else if (String.Compare(key, "None", true) == 0)
                {
                    this.spfResultToReject.Add(SpfResult.none, smtpRejectConfig);
                }
                else if (String.Compare(key, "TempError", true) == 0)
                {
                    this.spfResultToReject.Add(SpfResult.temperror, smtpRejectConfig);
                }
            }
        }

        /// <summary>
        /// DKIM result to rejection map, rebuilt the same way as the SPF map.
        /// </summary>
        public Dictionary<DkimResult, SmtpRejectionConfig> DkimResultToReject
        {
            get
            {
                lock (ConfigReader.lockThreadObject)
                {
                    if (this.UpdateConfigIfMatch())
                    {
                        this.dkimResultToReject = null;
                    }

                    if (this.dkimResultToReject == null)
                    {
                        this.dkimResultToReject = new Dictionary<DkimResult, SmtpRejectionConfig>();
                        this.UpdateDkimResultToReject();
                    }

                    return this.dkimResultToReject;
                }
            }
        }

        /// <summary>
        /// Key "Success" maps to DkimResult.pass. "BodyHashError" and "Error" both map to
        /// DkimResult.fail. Any other key is skipped, and errors are not caught here.
        /// </summary>
        private void UpdateDkimResultToReject()
        {
            AppSettingsSection section = (AppSettingsSection)this.config.GetSection("DkimResultRejectConfig");
            foreach (string key in section.Settings.AllKeys)
            {
                SmtpRejectionConfig smtpRejectConfig = new SmtpRejectionConfig(key, section.Settings[key].Value);
                if (String.Compare(key, "Success", true) == 0)
                {
                    this.dkimResultToReject.Add(DkimResult.pass, smtpRejectConfig);
                }
                else if (String.Compare(key, "PermError", true) == 0)
                {
                    this.dkimResultToReject.Add(DkimResult.permerror, smtpRejectConfig);
                }
                else if (String.Compare(key, "TempError", true) == 0)
                {
                    this.dkimResultToReject.Add(DkimResult.temperror, smtpRejectConfig);
                }
                else if (String.Compare(key, "BodyHashError", true) == 0)
                {
                    // The indexer overwrites where Add would throw. If both BodyHashError and
                    // Error are present, the one that comes later in AllKeys sets the config used
                    // for DkimResult.fail.
                    this.dkimResultToReject[DkimResult.fail] = smtpRejectConfig;
                }
                else if (String.Compare(key, "Error", true) == 0)
                {
                    this.dkimResultToReject[DkimResult.fail] = smtpRejectConfig;
                }
            }
        }

        /// <summary>
        /// DMARC outcome to rejection map, keyed by DmarcRejectOption.
        /// </summary>
        public Dictionary<DmarcRejectOption, SmtpRejectionConfig> DmarcResultToReject
        {
            get
            {
                lock (ConfigReader.lockThreadObject)
                {
                    if (this.UpdateConfigIfMatch())
                    {
                        this.dmarcResultToReject = null;
                    }

                    if (this.dmarcResultToReject == null)
                    {
                        this.dmarcResultToReject = new Dictionary<DmarcRejectOption, SmtpRejectionConfig>();
                        this.UpdateDmarcResultToReject();
                    }

                    return this.dmarcResultToReject;
                }
            }
        }

        /// <summary>
        /// Six key names, compared ignoring case, map one to one onto DmarcRejectOption values;
        /// other keys are skipped, and exceptions reach the caller because there is no try block.
        /// </summary>
        private void UpdateDmarcResultToReject()
        {
            AppSettingsSection section = (AppSettingsSection)this.config.GetSection("DmarcResultRejectConfig");
            foreach (string key in section.Settings.AllKeys)
            {
                SmtpRejectionConfig smtpRejectConfig = new SmtpRejectionConfig(key, section.Settings[key].Value);
                if (String.Compare(key, "None", true) == 0)
                {
                    this.dmarcResultToReject.Add(DmarcRejectOption.none, smtpRejectConfig);
                }
                else if (String.Compare(key, "Fail", true) == 0)
                {
                    this.dmarcResultToReject.Add(DmarcRejectOption.fail, smtpRejectConfig);
                }
                else if (String.Compare(key, "FailAndPolicyIsReject", true) == 0)
                {
                    this.dmarcResultToReject.Add(DmarcRejectOption.failAndPolicyIsReject, smtpRejectConfig);
                }
                else if (String.Compare(key, "FailAndPolicyIsQuarantine", true) == 0)
                {
                    this.dmarcResultToReject.Add(DmarcRejectOption.failAndPolicyIsQuarantine, smtpRejectConfig);
                }
                else if (String.Compare(key, "PermError", true) == 0)
                {
                    this.dmarcResultToReject.Add(DmarcRejectOption.permerror, smtpRejectConfig);
                }
                else if (String.Compare(key, "TempError", true) == 0)
                {
                    this.dmarcResultToReject.Add(DmarcRejectOption.temperror, smtpRejectConfig);
                }
            }
        }
        /// <summary>
        /// Organisation addresses taken from the keys of the OrganizationIPAddresses section.
        /// </summary>
        public string[] ExcludedOrganizationIPAddresses
        {
            get
            {
                lock (ConfigReader.lockThreadObject)
                {
                    if (this.UpdateConfigIfMatch())
                    {
                        this.excludedOrganizationIPAddresses = null;
                    }

                    if (this.excludedOrganizationIPAddresses == null)
                    {
                        this.excludedOrganizationIPAddresses = new List<string>();
                        this.UpdateExcludedOrganizationIPAddresses();
                    }

                    // Returning a copy keeps callers from changing the cached list.
                    return this.excludedOrganizationIPAddresses.ToArray();

                }
            }
        }

        /// <summary>
        /// If the section is missing, the exception is swallowed and the list stays empty, so the
        /// getter returns an empty array.
        /// </summary>
        private void UpdateExcludedOrganizationIPAddresses()
        {
            try
            {
                AppSettingsSection section = (AppSettingsSection)this.config.GetSection("OrganizationIPAddresses");
                foreach (string key in section.Settings.AllKeys)
                {
                    this.excludedOrganizationIPAddresses.Add(key);
                }
            }
            catch { }
        }

        /// <summary>
        /// Trusted source addresses from the keys of the TrustedIPAddresses section, returned as a
        /// copy.
        /// </summary>
        public string[] TrustedIPAddresses
        {
            get
            {
                lock (ConfigReader.lockThreadObject)
                {
                    if (this.UpdateConfigIfMatch())
                    {
                        this.trustedIPAddresses = null;
                    }

                    if (this.trustedIPAddresses == null)
                    {
                        this.trustedIPAddresses = new List<string>();
                        this.UpdateTrustedIPAddresses();
                    }

                    return this.trustedIPAddresses.ToArray();

                }
            }
        }

        /// <summary>
        /// Unlike the other list loaders, this one has no try block, so a failure reading
        /// TrustedIPAddresses reaches the caller of the getter.
        /// </summary>
        private void UpdateTrustedIPAddresses()
        {
            AppSettingsSection section = (AppSettingsSection)this.config.GetSection("TrustedIPAddresses");
            foreach (string key in section.Settings.AllKeys)
            {
                this.trustedIPAddresses.Add(key);
            }
        }

        /// <summary>
        /// Trusted senders or domains from the keys of the TrustedSenderOrDomain section, returned
        /// as a copy.
        /// </summary>
        public string[] TrustedSenderOrDomain
        {
            get
            {
                lock (ConfigReader.lockThreadObject)
                {
                    if (this.UpdateConfigIfMatch())
                    {
                        this.trustedSenderOrDomain = null;
                    }

                    if (this.trustedSenderOrDomain == null)
                    {
                        this.trustedSenderOrDomain = new List<string>();
                        this.UpdateTrustedSenderOrDomain();
                    }

                    return this.trustedSenderOrDomain.ToArray();

                }
            }
        }

        /// <summary>
        /// Errors are swallowed; the keys read before a failure are kept.
        /// </summary>
        private void UpdateTrustedSenderOrDomain()
        {
            try
            {
                AppSettingsSection section = (AppSettingsSection)this.config.GetSection("TrustedSenderOrDomain");
                foreach (string key in section.Settings.AllKeys)
                {
                    this.trustedSenderOrDomain.Add(key);
                }
            }
            catch { }
        }

        /// <summary>
        /// Gateway addresses from the keys of the IgnoredGatewayIPAddressesForSpfCheck section,
        /// returned as a copy.
        /// </summary>
        public string[] IgnoredGatewayIPAddressesForSpfCheck
        {
            get
            {
                lock (ConfigReader.lockThreadObject)
                {
                    if (this.UpdateConfigIfMatch())
                    {
                        this.ignoredGatewayIPAddressesForSpfCheck = null;
                    }

                    if (this.ignoredGatewayIPAddressesForSpfCheck == null)
                    {
                        this.ignoredGatewayIPAddressesForSpfCheck = new List<string>();
                        this.UpdateIgnoredGatewayIPAddresses();
                    }

                    return this.ignoredGatewayIPAddressesForSpfCheck.ToArray();

                }
            }
        }

        /// <summary>
        /// Only keys are stored; a missing section leaves the list empty.
        /// </summary>
        private void UpdateIgnoredGatewayIPAddresses()
        {
            try
            {
                AppSettingsSection section = (AppSettingsSection)this.config.GetSection("IgnoredGatewayIPAddressesForSpfCheck");
                foreach (string key in section.Settings.AllKeys)
                {
                    this.ignoredGatewayIPAddressesForSpfCheck.Add(key);
                }
            }
            catch { }
        }

        /// <summary>
        /// Gateway names from the keys of the IgnoredGatewayNameForSpfCheck section, returned as a
        /// copy.
        /// </summary>
        public string[] IgnoredGatewayNameForSpfCheck
        {
            get
            {
                lock (ConfigReader.lockThreadObject)
                {
                    if (this.UpdateConfigIfMatch())
                    {
                        this.ignoredGatewayNameForSpfCheck = null;
                    }

                    if (this.ignoredGatewayNameForSpfCheck == null)
                    {
                        this.ignoredGatewayNameForSpfCheck = new List<string>();
                        this.UpdateIgnoredGatewayName();
                    }

                    return this.ignoredGatewayNameForSpfCheck.ToArray();

                }
            }
        }

        /// <summary>
        /// Only keys are stored; a missing section leaves the list empty.
        /// </summary>
        private void UpdateIgnoredGatewayName()
        {
            try
            {
                AppSettingsSection section = (AppSettingsSection)this.config.GetSection("IgnoredGatewayNameForSpfCheck");
                foreach (string key in section.Settings.AllKeys)
                {
                    this.ignoredGatewayNameForSpfCheck.Add(key);
                }
            }
            catch { }
        }

        /// <summary>
        /// Domains taken from the DomainsIgnoredSpfResult section; the property name and the
        /// section name differ.
        /// </summary>
        public string[] IgnoreSpfResultDomains
        {
            get
            {
                lock (ConfigReader.lockThreadObject)
                {
                    if (this.UpdateConfigIfMatch())
                    {
                        this.ignoreSpfResultDomains = null;
                    }

                    if (this.ignoreSpfResultDomains == null)
                    {
                        this.ignoreSpfResultDomains = new List<string>();
                        this.UpdateDomainsIgnoredSpfResult();
                    }

                    return this.ignoreSpfResultDomains.ToArray();

                }
            }
        }

        /// <summary>
        /// Keys are copied as they are written, and errors are swallowed.
        /// </summary>
        private void UpdateDomainsIgnoredSpfResult()
        {
            try
            {
                AppSettingsSection section = (AppSettingsSection)this.config.GetSection("DomainsIgnoredSpfResult");
                foreach (string key in section.Settings.AllKeys)
                {
                    this.ignoreSpfResultDomains.Add(key);
                }
            }
            catch { }
        }

        /// <summary>
        /// Domains taken from the DomainsIgnoredDmarcResult section, returned as a copy.
        /// </summary>
        public string[] IgnoreDmarcResultDomains
        {
            get
            {
                lock (ConfigReader.lockThreadObject)
                {
                    if (this.UpdateConfigIfMatch())
                    {
                        this.ignoreDmarcResultDomains = null;
                    }

                    if (this.ignoreDmarcResultDomains == null)
                    {
                        this.ignoreDmarcResultDomains = new List<string>();
                        this.UpdateIgnoredDmarcResult();
                    }

                    return this.ignoreDmarcResultDomains.ToArray();

                }
            }
        }

        /// <summary>
        /// Keys are copied as they are written, and errors are swallowed.
        /// </summary>
        private void UpdateIgnoredDmarcResult()
        {
            try
            {
                AppSettingsSection section = (AppSettingsSection)this.config.GetSection("DomainsIgnoredDmarcResult");
                foreach (string key in section.Settings.AllKeys)
                {
                    this.ignoreDmarcResultDomains.Add(key);
                }
            }
            catch { }
        }


        /// <summary>
        /// Domains taken from the DomainsIgnoredDkimResult section, returned as a copy.
        /// </summary>
        public string[] IgnoreDkimResultDomains
        {
            get
            {
                lock (ConfigReader.lockThreadObject)
                {
                    if (this.UpdateConfigIfMatch())
                    {
                        this.ignoreDkimResultDomains = null;
                    }

                    if (this.ignoreDkimResultDomains == null)
                    {
                        this.ignoreDkimResultDomains = new List<string>();
                        this.UpdateIgnoredDkimResult();
                    }

                    return this.ignoreDkimResultDomains.ToArray();

                }
            }
        }

        /// <summary>
        /// Keys are copied as they are written, and errors are swallowed.
        /// </summary>
        private void UpdateIgnoredDkimResult()
        {
            try
            {
                AppSettingsSection section = (AppSettingsSection)this.config.GetSection("DomainsIgnoredDkimResult");
                foreach (string key in section.Settings.AllKeys)
                {
                    this.ignoreDkimResultDomains.Add(key);
                }
            }
            catch { }
        }

        /// <summary>
        /// Domains taken from the DomainsIgnoredBodyHashError section, returned as a copy.
        /// </summary>
        public string[] IgnoreBodyHashErrorDomains
        {
            get
            {
                lock (ConfigReader.lockThreadObject)
                {
                    if (this.UpdateConfigIfMatch())
                    {
                        this.ignoreBodyHashErrorDomains = null;
                    }

                    if (this.ignoreBodyHashErrorDomains == null)
                    {
                        this.ignoreBodyHashErrorDomains = new List<string>();
                        this.UpdateIgnoredBodyHashError();
                    }

                    return this.ignoreBodyHashErrorDomains.ToArray();

                }
            }
        }

        /// <summary>
        /// Keys are copied as they are written, and errors are swallowed.
        /// </summary>
        private void UpdateIgnoredBodyHashError()
        {
            try
            {
                AppSettingsSection section = (AppSettingsSection)this.config.GetSection("DomainsIgnoredBodyHashError");
                foreach (string key in section.Settings.AllKeys)
                {
                    this.ignoreBodyHashErrorDomains.Add(key);
                }
            }
            catch { }
        }

        /// <summary>
        /// Each read increments the shared counter and returns the new value, so the first read
        /// gives 1 and the next gives 2. The lock makes the increment and the read happen together,
        /// so two threads never get the same number. Reading this property changes state.
        /// </summary>
        public int Counter
        {
            get
            {
                lock (ConfigReader.lockThreadObject)
                {

                    this.counter++;
                    return this.counter;

                }
            }
        }
    }
}
