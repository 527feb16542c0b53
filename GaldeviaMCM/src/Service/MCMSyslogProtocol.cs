using Galdevia.MCM.Shared;

namespace Galdevia.MCM.Service
{
	/// <summary>
	/// The levels that the service's parts give Syslog.Write
	/// </summary>
	public class MCMSyslogProtocol
	{
		public class MCMSyslog
		{
			/// <summary>Written at every log level but None</summary>
			public const int LOG_ERR = 3;
			/// <summary>The Debug level</summary>
			public const int LOG_DEBUG = 2;
		}
	}
}
