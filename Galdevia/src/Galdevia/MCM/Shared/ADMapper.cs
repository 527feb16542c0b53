using System.DirectoryServices;
using Microsoft.Rtc.Sip;

namespace Galdevia.MCM.Shared
{
	/// <summary>
	/// Maps SIP messages and phone numbers to directory data through the AD cache
	/// </summary>
	public class ADMapper
	{
		private ADCache _adCache;

		public ADMapper(ADCache adCache)
		{
			_adCache = adCache;
		}

		/// <summary>The configured LDAP server, used when the default server is off</summary>
		public static string ldapSrv_Address
		{
			get { return ConfigurationData.ldapSrvIPAddress; }
		}

		/// <summary>How every directory bind authenticates</summary>
		public static AuthenticationTypes ADSIAttributes
		{
			get
			{
				return ConfigurationData.ldapEncryption ?
					AuthenticationTypes.Secure | AuthenticationTypes.Encryption :
					AuthenticationTypes.Secure;
			}
		}

		/// <returns>the Call-ID header's value, or null without one</returns>
		public string GetCallId(Message message)
		{
			if (message == null)
				return null;
			Header callId = message.AllHeaders.FindFirst(Header.StandardHeaderType.CallId);
			return callId == null ? null : callId.Value;
		}

		/// <summary>
		/// The line URI of the user with this extension or telephone number
		/// </summary>
		/// <returns>null when there is none or the cache is not loaded</returns>
		public string LookupLineUriByPhone(string phone)
		{
			if (_adCache == null)
				return null;
			string lineUri = _adCache.getValue(ConfigurationData.adPhoneField, "msRTCSIP-Line=tel:*;ext", phone);
			if (lineUri == null)
				lineUri = _adCache.getValue(ConfigurationData.adPhoneField, "telephoneNumber", phone);
			return lineUri;
		}
	}
}
