// Stand-in for the communications server's SIP API (Microsoft.Rtc.Sip), which no package
// registry serves. It holds only the members that this project calls: headers by their wire
// names, a header collection, and the message and request that carry one.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Rtc.Sip
{
    public class Header
    {
        public enum StandardHeaderType
        {
            From, To, CallId, CSeq, MaxForwards, Supported, ContentLength, UserAgent, Contact, Expires
        }

        static readonly string[] WireNames =
        {
            "From", "To", "Call-ID", "CSeq", "Max-Forwards", "Supported", "Content-Length", "User-Agent", "Contact", "Expires"
        };

        public Header(StandardHeaderType type, string value) : this(WireNames[(int)type], value)
        {
        }

        public Header(string type, string value)
        {
            Type = type;
            Value = value;
        }

        /// <summary>The header's name as written on the wire, e.g. "Expires".</summary>
        public string Type { get; private set; }

        public string Value { get; private set; }

        internal static string NameOf(StandardHeaderType type)
        {
            return WireNames[(int)type];
        }
    }

    public class HeaderCollection : IEnumerable<Header>
    {
        readonly List<Header> headers = new List<Header>();

        public void Add(Header header)
        {
            headers.Add(header);
        }

        public void Remove(Header header)
        {
            headers.Remove(header);
        }

        /// <summary>The first header of that name, or null.</summary>
        public Header FindFirst(Header.StandardHeaderType type)
        {
            string name = Header.NameOf(type);
            return headers.Find(h => string.Equals(h.Type, name, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerator<Header> GetEnumerator()
        {
            return headers.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Message
    {
        readonly HeaderCollection allHeaders = new HeaderCollection();

        public HeaderCollection AllHeaders
        {
            get { return allHeaders; }
        }
    }

    public class Request : Message
    {
        public Request(string requestUri)
        {
            RequestUri = requestUri;
        }

        public string RequestUri { get; set; }
    }
}
