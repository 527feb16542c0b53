/*
 * Holds directory attribute names in two forms: an array of six mixed-case names, and separate
 * lower-cased constants for comparing against names after they are lower-cased.
 */
namespace Galdevia.MCM.Shared
{
	/// <summary>
	/// The AD attributes that ADCache.renew loads, and their lower-cased names
	/// </summary>
	public class ADAttributes
	{
		/// <summary>
		/// Six entries in a fixed order; the LINE_URI_LOWER form below has no mixed-case entry
		/// here.
		/// </summary>
		public static readonly string[] CACHED_FIELDS_LIST =
		{
			"msRTCSIP-PrimaryUserAddress", "telephoneNumber", "displayName", "givenName", "sn", "msRTCSIP-OptionFlags"
		};

		public static readonly string PRIMARY_USER_ADDRESS_LOWER = "msrtcsip-primaryuseraddress";
		public static readonly string TELEPHONE_NUMBER_LOWER = "telephonenumber";
		public static readonly string DISPLAY_NAME_LOWER = "displayname";
		public static readonly string LAST_NAME_LOWER = "sn";
		public static readonly string FIRST_NAME_LOWER = "givenname";
		public static readonly string OPTION_FLAG_LOWER = "msrtcsip-optionflags";
		public static readonly string LINE_URI_LOWER = "msrtcsip-line";
	}
}
