namespace Galdevia.MCM.Service
{
	/// <summary>
	/// A namespace prefix and the URI it stands for
	/// </summary>
	public class XmlNamespace
	{
		public string Prefix;
		public string Uri;

		public XmlNamespace(string prefix, string uri)
		{
			Prefix = prefix;
			Uri = uri;
		}
	}
}
