using System;
using System.IO;
using System.Text;
using System.Diagnostics;

namespace Galdevia.MCM.Shared
{
	/// <summary>
	/// Access to mcm.dat
	/// </summary>
	public class ExchangeData 
	{
		public const int primaryNrsStatus=0;
        public const int secondaryNrsStatus = 1;
		public const int activeCallsCount=2;
		public const int adSyncCount=3;
		public const int adSyncComplete=4;
		public const int mcmConnectStatus=5;
		public const int logClearStatus=6;
		private const int count = 7;

		private string _fileName;
		private FileStream _fileStream;
		private bool _readOnly;
		private Syslog MCMSyslog;

		/// <summary>
		/// Seven fields, one per line of mcm.dat, indexed by the constants above.
		/// </summary>
		private string[] values = new string[count];

		/// <summary>
		/// Initialize the access to the mcm.dat file
		/// </summary>
		/// <param name="readOnly">true if the file is to be only read</param>
		/// <param name="mcmSyslog">for logging messages</param>
		public ExchangeData(bool readOnly, Syslog mcmSyslog) 
		{
			_readOnly = readOnly;
			MCMSyslog = mcmSyslog;

			_fileName = SharedUtils.FileBesidePrograms("mcm.dat");

			if (_readOnly)
			{
				// The reader never creates the file, so it throws if the writer has not made it;
				// sharing lets both processes keep it open.
				_fileStream = new FileStream(_fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			}
			else
			{
				_fileStream = new FileStream(_fileName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
			}
		}


		/// <summary>
		/// Updates the in memory values of the fields to the values from mcm.dat
		/// </summary>
		public void Refresh() 
		{
			lock(this) 
			{
				try
				{
					// Only the first 1024 bytes are read; fields beyond that stay unchanged.
					byte[] content = new byte[1024];
					if (_fileStream == null)
					{
						return;
					}
					_fileStream.Seek(0, SeekOrigin.Begin);
					int iCount = _fileStream.Read(content, 0, 1024);
					if (iCount == 0)
					{
						return;
					}
					String s = System.Text.Encoding.ASCII.GetString(content, 0, iCount);
					int idx = 0;
					// Lines fill slots in order; extra lines are ignored and missing ones keep
					// their previous values.
					foreach (String str in s.Split('\n'))
					{
						if (idx >= count)
						{
							break;
						}
						values[idx++] = str;
					}
				} 
				catch(Exception ex)
				{
					if (MCMSyslog != null)
					{
						MCMSyslog.Write(2, "ExchangeData: Refresh: Exception: " + ex.Message);
					}
				}
			}
		}

		/// <summary>
		/// saves in memory values for the fields to mcm.dat
		/// </summary>
		public void Store()
		{
			lock(this) 
			{
				try
				{
					if (_readOnly)
					{
						return;
					}
					if (_fileStream == null)
					{
						return;
					}
					StringBuilder fileStr = new StringBuilder();

					// Each field gets a trailing newline, with null written as an empty line.
					for (int idx = 0; idx < count; idx++)
					{
						fileStr.Append(values[idx]+"\n");
					}
					
					byte[] content = System.Text.Encoding.ASCII.GetBytes(fileStr.ToString ());

					_fileStream.Seek(0, SeekOrigin.Begin);
					// The file is overwritten from offset 0 but not truncated, so a shorter write
					// leaves old bytes after it.
					_fileStream.Write(content, 0, content.Length);
					_fileStream.Flush();

				} 
				catch(Exception ex)
				{
					if (MCMSyslog != null)
					{
						MCMSyslog.Write(2, "ExchangeData: Store: Exception: " + ex.Message);
					}  
				
				}
			}
		}

		/// <summary>
		/// Retrieve a specific field from the in memory values
		/// </summary>
		/// <param name="Index">the field to retrieve</param>
		/// <returns>the value of the field</returns>
		public string getValue(int Index)
		{
			lock(this) 
			{
				// Out-of-range indexes give null instead of throwing.
				if (Index < 0 || Index >= values.Length)
				{
					return null;
				}
				else
				{
					return values[Index];
				}
			}
		}

		/// <summary>
		///  Change the specific field value in memory
		/// </summary>
		/// <param name="Index">the field to change</param>
		/// <param name="Value">the new value</param>
		public void setValue(int Index, string Value)
		{
			lock(this) 
			{
				if (Index < 0 || Index >= values.Length)
				{
					return;
				}
				else
				{
					values[Index] = Value;
				}
			}
		}
	}
}
