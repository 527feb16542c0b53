namespace Galdevia.MCM.Shared
{
	public class GaldeviaConstants
	{
		/// <summary>The values of ConfigurationData.dialPlan</summary>
		public enum SiteAndDialPlan
		{
			Site = 0,
			Enterprise = 1,
		}
	}
}
