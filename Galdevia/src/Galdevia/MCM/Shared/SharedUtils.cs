using System;
using System.Windows.Forms;

namespace Galdevia.MCM.Shared
{
	/// <summary>
	/// Various shared utility functions
	/// </summary>
	public class SharedUtils
	{
        /// <summary>Start of a tel number string</summary>
		public static readonly string TEL_PREFIX = "tel:";
        /// <summary>Start of a sip uri string</summary>
		public static readonly string SIP_PREFIX = "sip:";
        /// <summary>String present if sip URI is extension version</summary>
		public static readonly string EXT_STR = ";ext=";
        /// <summary>String preceeding the phone context in a sip URI</summary>
		public static readonly string PHN_CNTXT_STR = ";phone-context=";
        /// <summary>String preceeding x-nt-networks feature</summary>
		public static readonly string X_NT_NET_FEATURE = ";x-nt-net-feature=";
        /// <summary>String present in the mcm.log if called a sip uri</summary>
		public static readonly string DIAL_STR = "dialstring";
        /// <summary>Added by the validatinator to distinquish an IP address</summary>
        public static readonly string SIP_GW_ID = ";sip-gw-id=";

		public SharedUtils()
		{
		}

		/// <summary>
		/// The path of a file that sits beside the running programs (MCM.ini, mcm.dat, mcm.log,
		/// ADCache.db, Traffic.xml)
		/// </summary>
		public static string FileBesidePrograms(string fileName)
		{
			return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(SharedUtils).Assembly.Location), fileName);
		}

		/// <summary>
		/// A function to retrieve the client version of OCS we are running
		/// </summary>
		/// <returns>Currently, always returns OCS 2007 PROXY</returns>
		public static string getLCSVersion()
		{
			string retVal = "OCS 2007 PROXY";
			return retVal;
		}


	   /// <summary>
		/// To get the user out of the SIP URI
		/// </summary>
		/// <param name="sipURI">the SIP URI</param>
		/// <returns>the user number</returns>
        public static string GetUserOfSIPURI(string sipURI)
		{
            if (sipURI == null)
                return null;
			// IndexOf finds the first "sip:" anywhere in the string, so text before it is skipped;
			// a missing prefix yields null rather than a guess.
			int startPos = sipURI.IndexOf(SIP_PREFIX);
			if (startPos == -1)
				return null;
			startPos += SIP_PREFIX.Length;
			// Scanning starts one past the user start, so the user is always at least one
			// character long, even when ';' or '@' follows at once.
			int endPos = startPos+1;
			while (endPos < sipURI.Length && ((sipURI[endPos] != ';') && (sipURI[endPos] != '@'))) endPos++;
			// A user is only returned when a ';' or '@' terminator was found; "sip:1234" with
			// neither gives null.
			if (endPos < sipURI.Length)
				return sipURI.Substring(startPos, endPos - startPos);
					
			return null;
		}

        /// <summary>
        /// Get the address (Cecil address) portion of a SIP URI
        /// </summary>
        /// <param name="sipURI">the SIP URI</param>
        /// <returns>Cecil address for this URI</returns>
        public static string GetAddressOfSIPURI(string sipURI)
        {
            if (sipURI == null)
                return null;
            int startPos = sipURI.IndexOf(SIP_PREFIX);
            // Without "sip:" the address starts at index 0, so a bare "1234@host" still yields
            // "1234".
            startPos = startPos == -1 ? 0 : startPos + SIP_PREFIX.Length;
            int endPos = sipURI.IndexOf("@");
            endPos = endPos == -1 ? sipURI.Length : endPos;
            // With no '@' everything after the prefix is returned, parameters included, e.g.
            // "sip:1234;ext=5" gives "1234;ext=5".
            return sipURI.Substring(startPos, endPos - startPos);
        }

        /// <summary>
        /// Given a SIP URI, get the E.164 number from it
        /// </summary>
        /// <param name="sipURI">a typical sip or tel URI</param>
        /// <returns>the E.164 number if there is one, null otherwise</returns>
        public static string GetPhoneNumberFromSipURI(string sipURI)
        {
            if (sipURI == null)
                return null;
            int startPos = 0;
            // The ";ext=" value wins over the user part, e.g. "sip:+1555;ext=42@host" gives "42",
            // not "+1555".
            int extPos = sipURI.IndexOf(SharedUtils.EXT_STR);
            if (extPos != -1)
            {
                startPos = extPos + SharedUtils.EXT_STR.Length;
            }
            else
            {
                int sipPos = sipURI.IndexOf(SharedUtils.SIP_PREFIX);
                if (sipPos != -1)
                {
                    startPos = sipPos + SharedUtils.SIP_PREFIX.Length;
                }
                else
                {
                    int telPos = sipURI.IndexOf(SharedUtils.TEL_PREFIX);
                    if (telPos != -1)
                    {
                        startPos = telPos + SharedUtils.TEL_PREFIX.Length;
                    }
                }
            }
            // If no prefix or extension is present, scanning starts at 0, so a bare "5551234;x"
            // gives "5551234"; an empty string gives an empty string, not null.
            int endPos = startPos;
            while (endPos < sipURI.Length && sipURI[endPos] != ';' && sipURI[endPos] != '@')
            {
                endPos++;
            }
            return sipURI.Substring(startPos, endPos - startPos);
        }

		/// <summary>
		/// Return the username portion of a userid that may be a username@server
		/// type syntax.
		/// </summary>
		/// <param name="userAddress"></param>
		/// <returns></returns>
        public static string GetUserID(string userAddress)
		{
            if (userAddress == null)
                return null;
            int endPosition = userAddress.IndexOf("@");
            if (endPosition != -1)
                return userAddress.Substring(0, endPosition);
            return userAddress;
		}

        /// <summary>
        /// Replace the dialstring portion of a SIP URI with a new one
        /// </summary>
        /// <param name="sipHeader">either or an INVITE 'To' or 'From' URI, and x-nt-net-feature string</param>
        /// <param name="newAddress">the dialstring that is to be used in its place</param>
        /// <param name="leavePhnCntxt">if there is a trailing phone context part to the sip url leave the context</param>
        /// <returns></returns>
        public static string UpdateSipAddress(string sipHeader, string newAddress, bool leavePhnCntxt)
        {
            // (bug 48171) We need to update the SIP header with the mangled dialstring
            int startPosition = sipHeader.IndexOf(SharedUtils.SIP_PREFIX);
            // Like GetAddressOfSIPURI, a missing prefix means the whole head is replaced from
            // index 0.
            startPosition = startPosition == -1 ? 0 : startPosition + SharedUtils.SIP_PREFIX.Length;
            int endPosition = sipHeader.IndexOf("@");
            endPosition = endPosition == -1 ? sipHeader.Length : endPosition;
            int contextPos;
            if (leavePhnCntxt)
            {
                contextPos = sipHeader.IndexOf(SharedUtils.PHN_CNTXT_STR);
                // The context is kept only when it lies inside the user part; a ";phone-context="
                // after '@' is ignored.
                if (contextPos != -1 && contextPos < endPosition)
                    endPosition = contextPos;
            }

            System.Text.StringBuilder sbUpdatedURI = new System.Text.StringBuilder();
            String frontPart = sipHeader.Substring(0, startPosition);
            // Everything from '@' (or the phone context) onward is kept verbatim, e.g.
            // "sip:123@gw" with "456" gives "sip:456@gw".
            String endPart = sipHeader.Substring(endPosition);
            return sbUpdatedURI.Append(frontPart).Append(newAddress).Append(endPart).ToString();
        }
	}
}
