using System;
using System.IO;

namespace Galdevia.MCM.Shared
{
	/// <summary>
	/// Writes timestamped lines to mcm.log beside the programs. A line's level is one of
	/// ConfigurationData.SysLogLevelNames (1 SIP, 2 Debug, 3 SIP and Debug) and is written when
	/// ConfigurationData.LogLevel shares a bit with it, so a level-3 line goes out at any level but None.
	/// </summary>
	public class Syslog
	{
		/// <summary>The MCM version put into event texts</summary>
		public static string swVersion = typeof(Syslog).Assembly.GetName().Version.ToString();

		private static readonly object sync = new object();

		public static string FileName
		{
			get { return SharedUtils.FileBesidePrograms("mcm.log"); }
		}

		public void Write(int level, string text)
		{
			if ((ConfigurationData.LogLevel & level) == 0)
			{
				return;
			}
			// The DN filter keeps only the SIP lines that contain it.
			if (level == 1 && !string.IsNullOrEmpty(ConfigurationData.dnFilter) && text.IndexOf(ConfigurationData.dnFilter) == -1)
			{
				return;
			}
			lock (sync)
			{
				try
				{
					FileInfo file = new FileInfo(FileName);
					// LogSize is in MB; a full file starts over.
					bool append = !file.Exists || file.Length < (long)ConfigurationData.LogSize * 1048576;
					using (StreamWriter sw = new StreamWriter(FileName, append))
					{
						sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text);
					}
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Empties mcm.log
		/// </summary>
		/// <returns>true when the file could be emptied</returns>
		public bool Clear()
		{
			lock (sync)
			{
				try
				{
					File.WriteAllText(FileName, string.Empty);
					return true;
				}
				catch (Exception)
				{
					return false;
				}
			}
		}
	}
}
