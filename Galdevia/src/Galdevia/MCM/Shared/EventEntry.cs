using System;
namespace Galdevia.MCM.Shared
{
	/// <summary>
	/// Constructs an event entry, which is inserted in a sorted list
	/// </summary>
	public class  EventEntry: System.IComparable
	{
		/// <summary>MCM event ID</summary>
		public int EventID;
		/// <summary>A textual message which is useful in the event viewer</summary>
		public String Message;
		/// <summary>The action field in the log which gives instructions to the customer</summary>
		public String Action;
			/// <summary>The type of log entry either informational, warning or error</summary>
		public System.Diagnostics.EventLogEntryType Type;

		public EventEntry(int ID, String Str, String Act, System.Diagnostics.EventLogEntryType Type)
		{
			this.EventID = ID;
			this.Message = Str;
			this.Action = Act;
			this.Type = Type;
		}
		public int CompareTo(Object obj)
		{
			// CompareTo takes a boxed int event ID, not another EventEntry; any other type throws
			// InvalidCastException.
			int compareTo = (int)obj;
			if (EventID == compareTo)
			{
				return 0;
			}
			else if (EventID < compareTo)
			{
				return -1;
			}
			else
			{
				return 1;
			}
		}
	}
}
