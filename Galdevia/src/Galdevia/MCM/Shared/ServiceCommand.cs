/*
 * Holds four integer command codes, numbered 128 to 131, as public constants.
 */
namespace Galdevia.MCM.Shared
{
	public class ServiceCommand
	{
		public const int UpdateConfigData = 128;
		public const int GetActiveCallsCount = 129;
		public const int RenewADCache = 130;
		public const int ClearLog=131;

		public ServiceCommand()
		{
		}
	}
}
