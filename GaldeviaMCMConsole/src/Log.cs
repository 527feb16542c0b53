using Galdevia.MCM.Shared;

namespace Galdevia.MCM.Console
{
	/// <summary>
	/// Names of the log levels, as ConfigurationData.SysLogLevelNames gives them
	/// </summary>
	public class Log
	{
		public static readonly string None = ConfigurationData.SysLogLevelNames[0];
	}
}
