using System.Collections;

namespace Galdevia.MCM.Shared
{
	/// <summary>
	/// One column of the AD cache header: its name, whether it is indexed, and for an indexed
	/// column the map from a lower-cased value to the offset of its record.
	/// </summary>
	public class ADCacheIndex
	{
		public string Field;
		public bool Indexing = false;
		public Hashtable index = new Hashtable();

		public ADCacheIndex(string field)
		{
			Field = field;
		}
	}
}
