using System;
using System.Xml.XPath;
using Galdevia.MCM;
using Galdevia.MCM.Shared;
using System.Collections.Generic;

namespace Galdevia.MCM.Service
{
    /// <summary>
    /// Rewrites CSTA device identifiers from tel URIs in the configured phone context into line
    /// URIs found through the mapper, caching each successful match per instance.
    /// </summary>
    class SipCtiE164Updater : IXmlUpdater
    {
        const string CSTA_NS_PREFIX = "csta";
        const string CSTA_NS_URI = "http://www.ecma-international.org/standards/ecma-323/csta/ed3";

        static readonly Dictionary<string, string> XPATH_MAP = null;
        Dictionary<string, string> _phoneCache;

        ADMapper _mapper;
        public ADMapper Mapper
        {
            get { return _mapper; }
            set { _mapper = value; }
        }

        String _phoneContext;
        public string PhoneContext
        {
            get { return _phoneContext; }
            set { _phoneContext = value; }
        }

        /// <summary>
        /// Maps each CSTA root element name to the XPath selecting the device fields to rewrite;
        /// the keys must match the element names exactly, including their casing.
        /// </summary>
        static SipCtiE164Updater()
        {
            string deviceIdXPath = string.Format(@"//{0}:deviceID | //{0}:deviceIdentifier", CSTA_NS_PREFIX);

            XPATH_MAP = new Dictionary<string, string>();
            XPATH_MAP.Add("DeliveredEvent", deviceIdXPath);
            XPATH_MAP.Add("FailedEvent", string.Format(@"//{0}:failingDevice/{0}:deviceIdentifier | //{0}:calledDevice/{0}:deviceIdentifier", CSTA_NS_PREFIX));
            XPATH_MAP.Add("DivertedEvent", string.Format(@"//{0}:divertingDevice/{0}:deviceIdentifier | //{0}:newDestination/{0}:deviceIdentifier", CSTA_NS_PREFIX));
            XPATH_MAP.Add("OriginatedEvent", string.Format(@"//{0}:calledDevice/{0}:deviceIdentifier", CSTA_NS_PREFIX));
            XPATH_MAP.Add("EstablishedEvent", deviceIdXPath);
            XPATH_MAP.Add("TransferedEvent", deviceIdXPath);
            XPATH_MAP.Add("ConferencedEvent", deviceIdXPath);
            XPATH_MAP.Add("ForwardingEvent", string.Format(@"//{0}:forwardTo", CSTA_NS_PREFIX));
            XPATH_MAP.Add("ConnectionClearedEvent", deviceIdXPath);
            XPATH_MAP.Add("TransferCallResponse", string.Format("//{0}:deviceID", CSTA_NS_PREFIX));
            XPATH_MAP.Add("SingleStepTransferResponse", string.Format("//{0}:deviceID", CSTA_NS_PREFIX));
            XPATH_MAP.Add("GetForwardingResponse", string.Format("//{0}:forwardDN", CSTA_NS_PREFIX));
        }

        /// <summary>
        /// Instantiate the SipCtiE164Updater without specifying an ADMapper.
        /// Only suitable for de-serializing from a ProcessXmlUsingUpdaterRequest on the Server Agent.
        /// </summary>
        public SipCtiE164Updater()
        {
            this._phoneCache = new Dictionary<string, string>();
        }

        // The ADMapper instance will be set when this updater is de-serialized on the Server Agent
        public SipCtiE164Updater(ADMapper mapper, string phoneContext)
            : this()
        {
            this._mapper = mapper;
            this._phoneContext = phoneContext;
        }

        public void ClearCache()
        {
            // Replaces rather than clears the dictionary so a reader holding the old instance is
            // unaffected.
            this._phoneCache = new Dictionary<string, string>();
        }

        public string Update(string existingValue)
        {
            string ret = existingValue;
            string phone, phoneContext;

            ParseTelUri(existingValue, out phone, out phoneContext);

            // only try to translate if current phone is present, has the PHN_CNTXT_STR, and is in the configured domain
            if (phone != null && phoneContext != null && phoneContext == this._phoneContext)
            {
                // A cache hit returns the earlier directory result; only successful lookups are
                // cached, so unmatched numbers are looked up again on every call.
                if (!this._phoneCache.TryGetValue(phone, out ret))
                {
                    string sipLineUri = _mapper.LookupLineUriByPhone(phone);
                    if (sipLineUri != null)
                    {
                        // got a value back from AD, so use it
                        ret = sipLineUri;
                        this._phoneCache.Add(phone, sipLineUri);
                    }
                    else // nothing found...fall back on current phone by replacing dialplan in SIP URIs
                    {
                        // Replaces every occurrence of the configured context parameter with a
                        // dialstring context; the phone digits themselves are left unchanged.
                        ret = existingValue.Replace(SharedUtils.PHN_CNTXT_STR + phoneContext, SharedUtils.PHN_CNTXT_STR + "dialstring");

                        //If AES/WebLM 4.0 is upgraded to MCM and we are supporting SIP AddressMapping 2.0, 
                        //then we could prefix the phone number (in ip-phone) with the Prefix Access Code configured under PsaAddressMapping masterpage for CTI
                        if (ConfigurationData.dialPlan == (int)GaldeviaConstants.SiteAndDialPlan.Enterprise)
                        {
                            // Finds the first occurrence of the phone text, so the access code
                            // lands before the number when the scheme prefix holds no matching
                            // substring.
                            int index = ret.IndexOf(phone);
                            ret = ret.Insert(index, ConfigurationData.accessCode);
                        }
                    }
                }
            }

            return ret;
        }

        public string GetXPath(string rootElement)
        {
            string xpath;

            // Returns null for root elements with no mapping, so those messages are not updated.
            return XPATH_MAP.TryGetValue(rootElement, out xpath) ? xpath : null;
        }

        public IEnumerable<XmlNamespace> GetNamespaces(string rootElement)
        {
            // The same single CSTA namespace is returned for every root element, matching the
            // prefix used in every XPath above.
            return new XmlNamespace[] { new XmlNamespace(CSTA_NS_PREFIX, CSTA_NS_URI) };
        }

        /// <summary>
        /// Parses a tel URI and gets the telephone number and the context.
        /// Link to RFC3966 spec for tel URI: http://www.ietf.org/rfc/rfc3966.txt 
        /// Fills the \a phone and \a phoneContext output arguments accordingly.
        /// If no phone context exists, it will be set to an empty string.
        /// </summary>
        private void ParseTelUri(string telUri, out string phone, out string phoneContext)
        {
            try
            {
                // scheme is optional per RFC
                int urlSchemeIndex = telUri.IndexOf(SharedUtils.TEL_PREFIX);
                // Parsing starts after the scheme when present, otherwise at the start of the
                // string; a prefix appearing later in the value is still treated as the scheme.
                urlSchemeIndex = (urlSchemeIndex == -1) ? 0 : urlSchemeIndex + SharedUtils.TEL_PREFIX.Length;

                // optional parameters to telephone number start with ';'
                int telEnd = telUri.IndexOf(';', urlSchemeIndex);
                if (telEnd == -1)
                {
                    telEnd = telUri.Length;
                }
                phone = telUri.Substring(urlSchemeIndex, telEnd - urlSchemeIndex);

                // search for phone context per RFC
                int contextStart = telUri.IndexOf(SharedUtils.PHN_CNTXT_STR, urlSchemeIndex);
                if (contextStart == -1)
                {
                    // An empty context never equals a configured context unless that is itself
                    // empty, so numbers without a context are normally left as they are.
                    phoneContext = string.Empty;
                }
                else
                {
                    // optional parameters to phone context start with ';'
                    int contextEnd = telUri.IndexOf(';', contextStart + SharedUtils.PHN_CNTXT_STR.Length);
                    if (contextEnd == -1)
                    {
                        contextEnd = telUri.Length;
                    }

                    // Takes the text between the context marker and the next ';' or the end, e.g.
                    // "tel:1234;phone-context=abc;x=1" style input yields "abc" if the marker text
                    // includes the '='.
                    phoneContext = telUri.Substring(contextStart + SharedUtils.PHN_CNTXT_STR.Length, contextEnd - contextStart - SharedUtils.PHN_CNTXT_STR.Length);
                }
            }
            catch (ArgumentException e)
            {
                MCM.MCMSyslog.Write(MCM.LogLevel.LOG_LEVEL_DEBUG, "SipCtiE164Updater: unable to parse URI: " + telUri);
                MCM.MCMSyslog.Write(MCM.LogLevel.LOG_LEVEL_DEBUG, "SipCtiE164Updater: " + e.Message);
                // Both outputs are null on a parse failure, which makes Update return the input
                // unchanged.
                phone = null;
                phoneContext = null;
            }
        }
    }
}
