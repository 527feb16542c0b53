using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using Microsoft.Rtc.Sip;
using Galdevia.MCM.Shared;

namespace Galdevia.MCM.Service
{
    /// <summary>
    /// Summary description for IMDB.
    /// </summary>
    public class IMDB
    {

        // Constants
        public string INCOMING = "I";
        public string OUTGOING = "O";

        // Constants: Transport Protocol Types
        public const int SIP = 0;
        public const int SIPCTI = 1;

        // Constants: Voice CODECS
        public const string Ulaw = "0";
        public const string Alaw = "8";

        // Separates the fields of a call entry: a line feed, which no SIP header value or URI holds
        internal const char FIELD_SEPARATOR = '\n';

        // Router Adapter's Shared Class Reference
        private ADMapper adMapper;

        // Call Id Table to Cache Sent/Received Invites and Sessions
        static Hashtable UnSyn_callIdTable = new Hashtable();

        /// <summary>
        /// Both backing tables are static, so every IMDB instance shares the same call and redirect
        /// data. The synchronized wrapper locks single calls only, so a check followed by a change,
        /// and an enumeration, hold the table's SyncRoot.
        /// </summary>
        private Hashtable callIdTable = Hashtable.Synchronized(UnSyn_callIdTable);

        // Redirect Table To Cache 302 Redirect Responses
        static Hashtable UnSyn_redirectTable = new Hashtable();

        private Hashtable redirectTable = Hashtable.Synchronized(UnSyn_redirectTable);

        // Cached Table Entry Audit Timer Settings
        private System.Timers.Timer auditTimer;

        // Timer Driven - Cached Table Audit Event
        public AutoResetEvent runAuditEvent;

        // Constructors
        public IMDB(ADMapper _adMapper)
        {
            MCM.MCMSyslog.Write(MCM.LogLevel.LOG_LEVEL_DEBUG, "IMDB constructor: invoked");

            adMapper = _adMapper;

            // Instantiate the Audit Timer Object
            auditTimer = new System.Timers.Timer();

            // This Event is raised only once because of AutoReset(false)

            auditTimer.Elapsed += new ElapsedEventHandler(auditTimeout);

            // Fires once per Start. auditTimeout re-arms it, so each wait is recomputed from the
            // clock rather than fixed at 24 hours.
            auditTimer.AutoReset = false;

            // Set the Timer for Audit to happen once everyday at 4:00AM Local Time
            setAuditTimer(TimeSpan.Parse("04:00:00"));

            // Flag By Which IMDB Indicates That Audit is True!
            runAuditEvent = new AutoResetEvent(false);

        }

        // Remove 302-Redirect Entries

        public void removeRedirectEntry(string callId)
        {
            if (callId != null)
            {
                redirectTable.Remove(callId);
                MCM.MCMSyslog.Write(MCM.LogLevel.LOG_LEVEL_DEBUG, "removeRedirectEntry: removed redirect entries for Call ID: " + callId);
            }
        }

        public void removeRedirectEntry(Request request)
        {
            string callId = adMapper.GetCallId(request);
            removeRedirectEntry(callId);
        }

        /// <summary>
        /// Hands out redirect contacts in the order they were added and removes each one as it is
        /// returned. The entry is dropped along with the last contact. Returns an empty string, not
        /// null, when there is no entry or no contact left.
        /// </summary>
        public string GetNextRedirectEndPoint(string callId)
        {
            lock (redirectTable.SyncRoot)
            {
                RedirectTableEntry redirectEntry = (RedirectTableEntry)redirectTable[callId];
                if (redirectEntry == null || redirectEntry.contacts == null || redirectEntry.contacts.Count == 0)
                    return "";
           
                // Syslog
                MCM.MCMSyslog.Write(MCM.LogLevel.LOG_LEVEL_DEBUG, "REDIRECT list count: " + redirectEntry.contacts.Count.ToString());

                string nextEndpoint = (string)redirectEntry.contacts[0];
                redirectEntry.contacts.RemoveAt(0);

                if (redirectEntry.contacts.Count == 0)
                    removeRedirectEntry(callId);

                return nextEndpoint;
            }
        }

        /// <summary>
        /// Appends a contact and creates the entry on first use. creationDate is set only at that
        /// point, so later contacts do not extend the entry's age in the audit.
        /// </summary>
        public void AddRedirectEndpoint(string callId, string EP)
        {
            lock (redirectTable.SyncRoot)
            {
                // Get the Redirect Entry for this Call Id

                RedirectTableEntry redirectEntry = (RedirectTableEntry)redirectTable[callId];
            
                // If this being processed for the very first time, create an Entry if non exists

                if (redirectEntry == null)
                {
                    redirectEntry = new RedirectTableEntry();
                    redirectTable.Add(callId, redirectEntry);
                }

                try
                {
                    // Add the redirect contact
                    redirectEntry.contacts.Add(EP);
                }
                catch (Exception ex)
                {
                    MCM.MCMSyslog.Write(MCM.LogLevel.LOG_LEVEL_DEBUG,
                        "AddRedirectEndpoint: Exception: " + ex.Message + ex.StackTrace);

                    MCM.MCMEventLog.WriteEntry(logEvents.GetDescriptionByID(301) + ex.Message + ex.StackTrace,
                       logEvents.GetEntryTypeByID(301), 301);
                }
            }

        } // AddRedirectEndpoint()

        // Total Number of Live Calls/Sessions

        public string Count()
        {
            // Counts incoming and outgoing entries together.
            return callIdTable.Count.ToString();
        }

        // Add Received INCOMING Sessions In IMDB         

        public void AddIncomingEntry(Request request,
                                    string toHeaderContent, string e164ClidHeaderContent)
        {
            // Get Call Id From SIP Invite Request Message
            string callId = adMapper.GetCallId(request);

            // Add IMDB Entry only if not already exists
            lock (callIdTable.SyncRoot)
            {
                if ((callId != null) && !(callIdTable.ContainsKey(callId)))
                {

                    // Each call entry is one string of seven fields joined by FIELD_SEPARATOR:
                    // type, To header, creation day of year, E164 CLID (incoming) or Request-URI
                    // (outgoing), mediation pointer, mediation counter and codec, the last three
                    // empty here. Readers split on FIELD_SEPARATOR and index by position.
                    string entry = INCOMING + FIELD_SEPARATOR
                                    + toHeaderContent + FIELD_SEPARATOR + DateTime.Now.DayOfYear.ToString() + FIELD_SEPARATOR
                                    + e164ClidHeaderContent + new string(FIELD_SEPARATOR, 3);

                    callIdTable.Add(callId, entry);

                }
            }

        } // AddIncomingEntry

        // ToHeader for Response must Match Exactly ToHeader for the Request
        // Reqeust Message is NOT the same object as the Response Message
        // Since Request Message goes through the pipeline before response message is created

        public void UpdateIncomingEntryToHeader(Request request, string toHeaderContent)
        {

            if ((request == null) || (toHeaderContent == null))
            {
                MCM.MCMSyslog.Write(MCM.LogLevel.LOG_LEVEL_DEBUG, "UpdateIncomingEntryToHeader: null incoming parameter");
                return;
            }

            try
            {
                // Get Call Id From SIP Request Message

                string callId = adMapper.GetCallId(request);

                // Only INCOMING entries are changed. A missing entry, an outgoing entry or an
                // exception all fall through to the "not set" log below.
                lock (callIdTable.SyncRoot)
                {
                    if ((callId != null) && callIdTable.ContainsKey(callId))
                    {
                        // Parse the imdb entry to replace the ToHeader Content
                        string[] ImdbEntry = ((string)(callIdTable[callId])).Split(FIELD_SEPARATOR);

                        if (ImdbEntry.Length >= 2)
                        {
                            if (ImdbEntry[0] != INCOMING)
                            {
                                MCM.MCMSyslog.Write(MCM.LogLevel.LOG_LEVEL_DEBUG, "UpdateIncomingEntryToHeader: this is not INCOMING session");
                                return;
                            }

                            // Remove followed by Add replaces the stored string. The day field is
                            // carried over, so an update never resets the entry's age for the audit.
                            ImdbEntry[1] = toHeaderContent;

                            // Remove the existing entry
                            callIdTable.Remove(callId);

                            // Add the updated entry
                            callIdTable.Add(callId, String.Join(FIELD_SEPARATOR.ToString(), ImdbEntry));
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MCM.MCMSyslog.Write(MCM.LogLevel.LOG_LEVEL_DEBUG, "UpdateIncomingEntryToHeader: " + ex.Message + '\n' + ex.StackTrace);
            }

            MCM.MCMSyslog.Write(MCM.LogLevel.LOG_LEVEL_DEBUG, "UpdateIncomingEntryToHeader: ToHeader was not set");
        }
    
        /// <summary>
        /// Same as AddIncomingEntry but with the mediation fields filled in. An existing entry for
        /// the call is left unchanged.
        /// </summary>
        public void AddIncomingMediationEntry(Request request,
                           string toHeaderContent, string e164ClidHeaderContent, string sessionMediationPointer, string sessionMediationCounter)
        {
            string callId = adMapper.GetCallId(request);

            // Add IMDB Entry only if not already exists
            lock (callIdTable.SyncRoot)
            {
                if ((callId != null) && !(callIdTable.ContainsKey(callId)))
                {

                    string entry = INCOMING + FIELD_SEPARATOR + toHeaderContent + FIELD_SEPARATOR + DateTime.Now.DayOfYear.ToString() + FIELD_SEPARATOR
                        + e164ClidHeaderContent + FIELD_SEPARATOR + sessionMediationPointer + FIELD_SEPARATOR + sessionMediationCounter + FIELD_SEPARATOR;

                    callIdTable.Add(callId, entry);

                }
            }

        } // AddIncomingMediationEntry

        // Add Mediation Indicatators for INCOMING Session

        public void UpdateIncomingMediationEntry(Request request,
                                string sessionMediationPointer, string sessionMediationCounter)
        {
            string callId = adMapper.GetCallId(request);

            // Update IMDB Entry only if it already exists
            lock (callIdTable.SyncRoot)
            {
                if ((callId != null) && callIdTable.ContainsKey(callId))
                {

                    // Parse the imdb entry.
                    string[] ImdbEntry = ((string)(callIdTable[callId])).Split(FIELD_SEPARATOR);
                    // Every Add method writes seven fields, so indexes 4 and 5 exist.
                    ImdbEntry[4] = sessionMediationPointer;
                    ImdbEntry[5] = sessionMediationCounter;

                    callIdTable.Remove(callId);
                    callIdTable.Add(callId, String.Join(FIELD_SEPARATOR.ToString(), ImdbEntry));
                }
            }

        } // UpdateIncomingMediationEntry

        // Return the E164 Clid Header Content for a Call Id

        public string GetE164ClidHeaderContent(Request request)
        {
            // Get the Call Id

            string callId = adMapper.GetCallId(request);

            if ((callId != null) && callIdTable.ContainsKey(callId))
            {
                string[] ImdbEntry = ((string)(callIdTable[callId])).Split(FIELD_SEPARATOR);
                // Field 3 holds the E164 CLID only for incoming entries. For outgoing entries it
                // holds the Request-URI, which is also the field GetOriginalRequestURI reads.
                return ImdbEntry[3];
            }

            return null;

        } // GetE164ClidHeaderContent

        // Return Session Mediation Pointer

        public string GetSessionMediationPointer(Request request)
        {
            // Get the Call Id

            string callId = adMapper.GetCallId(request);

            if ((callId != null) && callIdTable.ContainsKey(callId))
            {
                string[] ImdbEntry = ((string)(callIdTable[callId])).Split(FIELD_SEPARATOR);
                return ImdbEntry[4];
            }

            return null;

        } // GetSessionMediationPointer

        // Return Session Mediation Counter

        public string GetSessionMediationCounter(Request request)
        {
            // Get the Call Id

            string callId = adMapper.GetCallId(request);

            if ((callId != null) && callIdTable.ContainsKey(callId))
            {
                string[] ImdbEntry = ((string)(callIdTable[callId])).Split(FIELD_SEPARATOR);
                return ImdbEntry[5];
            }

            return null;

        } // GetSessionMediationCounter

        // Add a New Session To Our IMDB
        public void AddOutgoingEntry(Request request)
        {
            if (request == null)
                return;

            // Get Call Id From SIP Invite Request Message
            string callId = adMapper.GetCallId(request);

            if (callId != null)
            {
                // No To header is kept for outgoing calls. Field 1 is empty, so GetToHeaderContent
                // returns "" for them rather than null.
                string entry = OUTGOING + FIELD_SEPARATOR
                                + "" + FIELD_SEPARATOR + DateTime.Now.DayOfYear.ToString() + FIELD_SEPARATOR
                                 + request.RequestUri + new string(FIELD_SEPARATOR, 3);

                // Add IMDB Entry - We don't have ToHeader for Outgoing Sessions
                lock (callIdTable.SyncRoot)
                {
                    if (!(callIdTable.ContainsKey(callId)))
                        callIdTable.Add(callId, entry);
                }
            }
        }

        // Remove Session From Our IMDB

        public void DeleteEntry(Message message)
        {
            // Get Call Id From SIP Message
            string callId = adMapper.GetCallId(message);

            // Remove Our Entry
            if ((callId != null) && callIdTable.ContainsKey(callId))
            {
                callIdTable.Remove(callId);

                // Syslog
                MCM.MCMSyslog.Write(MCM.LogLevel.LOG_LEVEL_DEBUG,
                    "DeleteEntry: Call ID deleted from IMDB: " + callId);
            }
		} // DeleteEntry


		// Return INCOMING or OUTGOING For Given SIPMessage
		public string GetCallType(Message message)
		{
			// Get the Call Id

			string callId = adMapper.GetCallId(message);

			if ((callId != null) && callIdTable.ContainsKey(callId))
			{
				string[] ImdbEntry = ((string)(callIdTable[callId])).Split(FIELD_SEPARATOR);
				return ImdbEntry[0];
			}

			return null;

		} // GetCallType

		// Return Original Contract RequestURI For Given SIPMessage
		public string GetOriginalRequestURI(Message message)
		{
			// Get the Call Id

			string callId = adMapper.GetCallId(message);

			if ((callId != null) && callIdTable.ContainsKey(callId))
			{
				// Retrieve RequestURI from Table Entry

				string[] ImdbEntry = ((string)(callIdTable[callId])).Split(FIELD_SEPARATOR);
				return ImdbEntry[3];
			}

			return null;

		} // GetOriginalRequestURI


        // Return Incoming TO Header for SIP Reqeust Message
        public string GetToHeaderContent(Request request)
        {
            // Get the Call Id

            string callId = adMapper.GetCallId(request);

            if ((callId != null) && callIdTable.ContainsKey(callId))
            {
                // To Header is saved Only For Incoming Sessions
                string[] ImdbEntry = ((string)(callIdTable[callId])).Split(FIELD_SEPARATOR);
                return ImdbEntry[1];
            }

            return null;
        } // GetToHeaderContent

        // Get/Set Codec Negotiated In-Band With Final Response Session
        // We need the codec for (NAT)
        public string GetNegotiatedCodec(Message message)
        {	  
			// Returns null when there is no entry, and an empty string when the entry exists but
			// no codec has been set yet.
			if (message == null)
				return null;

			string callId = null;

            try
            {
                callId = adMapper.GetCallId(message);

                if ((callId != null) && callIdTable.ContainsKey(callId))
                {
                    string[] ImdbEntry = ((string)(callIdTable[callId])).Split(FIELD_SEPARATOR);

                    if (ImdbEntry.Length >= 7)
                        return ImdbEntry[6];
                }
            }
            catch (Exception ex)
            {
                MCM.MCMSyslog.Write(MCM.LogLevel.LOG_LEVEL_DEBUG, "GetNegotiatedCodec: " + ex.Message + '\n' + ex.StackTrace);
            }

			return null;
        }

        // Get/Set Codec Negotiated In-Band With Final Response Session
        // We need the codec for (NAT)
        public void SetNegotiatedCodec(Message message, string codec)
        {
			if ((message == null) || (codec == null))
			{
				MCM.MCMSyslog.Write(MCM.LogLevel.LOG_LEVEL_DEBUG, "SetNegotiatedCodec: null incoming parameter");
				return;
			}

			try
            {
				// Get Call Id From SIP Request Message
                string callId = adMapper.GetCallId(message);

                lock (callIdTable.SyncRoot)
                {
                    if ((callId != null) && callIdTable.ContainsKey(callId))
                    {
                        string[] ImdbEntry = ((string)(callIdTable[callId])).Split(FIELD_SEPARATOR);
                    
                        // Field 6 is the last of the seven. An entry with fewer fields is left alone
                        // and logged as not set.
                        if (ImdbEntry.Length >= 7)
                        {
                            ImdbEntry[6] = codec;

                            // Remove existing entry
                            callIdTable.Remove(callId);

                            // Add the updated entry
                            callIdTable.Add(callId, String.Join(FIELD_SEPARATOR.ToString(), ImdbEntry));
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MCM.MCMSyslog.Write(MCM.LogLevel.LOG_LEVEL_DEBUG, "SetNegotiatedCodec: " + ex.Message + '\n' + ex.StackTrace);
            }

            MCM.MCMSyslog.Write(MCM.LogLevel.LOG_LEVEL_DEBUG, "SetNegotiatedCodec: codec was not set");
        }

        // Is There No Unconsumed Redirect Contact Left? If So Drop The Redirect Entry
        public bool IsRedirectListEmpty(Message message)
        {
			// A null call ID or a missing entry counts as empty. An entry with no contacts left is
			// removed as a side effect, so this check changes the table.
			string callId = adMapper.GetCallId(message);
			if (callId == null) return true;
			RedirectTableEntry redirectEntry = (RedirectTableEntry)redirectTable[callId];
			if (redirectEntry == null) return true;
			if ((redirectEntry.contacts == null) || (redirectEntry.contacts.Count == 0))
			{
				removeRedirectEntry(callId);
				return true;
			}

			return false;
        }

        // Audit IMDB Entries - Remove Stale Call Id and Redirect Entries
        public void Audit(object state)
        {

            // Deleted Call Count
            int callDeleted = 0;
            int redirectEntryDeleted = 0;

            // array list to hold stale entries
            ArrayList entriesToBeDeleted = new ArrayList();

            // Syslog
            MCM.MCMSyslog.Write(MCM.LogLevel.LOG_LEVEL_DEBUG, "IMDB Audit Started");

            // Write Event LOG
            MCM.MCMEventLog.WriteEntry(logEvents.GetDescriptionByIDWithMCMVersion(108),
                logEvents.GetEntryTypeByID(108), 108);

            try
            {
                // Go Through Call Id Table
                if (callIdTable.Count > 0)
                {
                    DateTime now = DateTime.Now;
                    int day = now.DayOfYear;

                    // Keys are collected first and removed after the loop, because removing from a
                    // Hashtable while enumerating it makes the enumerator throw. The loop holds
                    // SyncRoot, so other threads wait to add or remove until it ends.
                    lock (callIdTable.SyncRoot)
                    {
                        foreach (string key in callIdTable.Keys)
                        {
                            // Session Creation Day of the Entry
                            string[] entry = ((string)(callIdTable[key])).Split(FIELD_SEPARATOR);

                            // An entry is stale once at least two calendar days have passed since its
                            // creation day. Created on day 100, it survives the audit on day 101 and
                            // is removed on day 102. Across New Year the difference turns negative: an
                            // entry from day 365 is kept on day 1 and removed from day 2 on. A
                            // non-numeric day field throws and ends the run.
                            int entryDay = Convert.ToInt32(entry[2]);

                            // If the Entry is More than 1 Day Old
                            // We have to account FOR 12:01AM CalId Creation, resulting in 2Days Stale entry for some of the calls
                            if ((day - entryDay > 1) || ((day - entryDay < 0) && (day >= 2)))
                            {
                                // Add the Stale Entry to List for later deletion
                                entriesToBeDeleted.Add(key);
                            }
                        }
                    }

                    callDeleted = entriesToBeDeleted.Count;
                    if (callDeleted > 0)
                    {
                        foreach (string key in entriesToBeDeleted)
                            callIdTable.Remove(key);

                        // Emptied so the redirect pass can reuse the list for its own keys. When
                        // no key was found it is already empty.
                        entriesToBeDeleted.Clear();
                    }

                } // if (callIdTable.Count > 0)

                // Clear 302 Redirect Table


                // Go Through redirect Table
                if (redirectTable.Count > 0)
                {
                    DateTime now = DateTime.Now;

                    lock (redirectTable.SyncRoot)
                    {
                        foreach (string key in redirectTable.Keys)
                        {
                            RedirectTableEntry entry = (RedirectTableEntry)redirectTable[key];
                            TimeSpan timeDiff = now - entry.creationDate;

                            // Anything older than 23 hours is removed, measured from when the first
                            // contact was added.
                            if (timeDiff.TotalHours > 23)
                            {
                                // Add the Stale Entry to List for later deletion
                                entriesToBeDeleted.Add(key);
                            }
                        }
                    }

                    redirectEntryDeleted = entriesToBeDeleted.Count;
                    if (redirectEntryDeleted > 0)
                    {
                        foreach (string key in entriesToBeDeleted)
                            redirectTable.Remove(key);

                        entriesToBeDeleted.Clear();
                    }

                } // if (redirectTable.Count > 0)
            }
            catch (Exception ex)
            {
                // An exception stops whichever pass is running. Keys already removed stay removed,
                // and the counts logged below cover only the work done before the exception.
                MCM.MCMSyslog.Write(MCM.LogLevel.LOG_LEVEL_DEBUG, "IMDB Audit Exception: " + ex.Message + '\n' + ex.StackTrace);
                MCM.MCMEventLog.WriteEntry(logEvents.GetDescriptionByID(302) + ex.Message,
                     logEvents.GetEntryTypeByID(302), 302);
            }

            MCM.MCMSyslog.Write(MCM.LogLevel.LOG_LEVEL_DEBUG, "IMDB Audit Completed: callIdTable("
                + callDeleted + ") redirectTable(" + redirectEntryDeleted + ")");

            // Write Event LOG
            MCM.MCMEventLog.WriteEntry(logEvents.GetDescriptionByIDWithMCMVersion(109),
                logEvents.GetEntryTypeByID(109), 109);
        }

        // Timer Driven Audit
        public void setAuditTimer(TimeSpan startTime)
        {
            // This Timer object will
            //    a. Raise TimerElapsed event (which will set runAuditEvent Handle)
            //    b. AutoReset Property = false so the Timer Raises This Event only Once!

            // Calculate the Interval for the Timer

            // Get current time
            TimeSpan now = DateTime.Now.TimeOfDay;

            // if passed 4:00AM (Ignore a 30-second tolerance)
            if (now.TotalMilliseconds > startTime.TotalMilliseconds - 30000)
            {
                // Past 03:59:30 the next run is tomorrow. At 10:00 the wait is 86,400,000 −
                // 36,000,000 + 14,400,000 = 64,800,000 ms (18 h). The 30-second margin stops a
                // timer that fires slightly early, for example at 03:59:50, from scheduling a
                // second run seconds later.
                auditTimer.Interval = 24 * 3600 * 1000 // Interval for rest of the day
                    - now.TotalMilliseconds + startTime.TotalMilliseconds; // 4:00AM next day
            }
            else
            {
                // Otherwise the run is later today: at 03:00 the wait is 3,600,000 ms. This branch
                // is reached only with at least 30 seconds to go, so the interval is always
                // positive.
                auditTimer.Interval = startTime.TotalMilliseconds - now.TotalMilliseconds; // 4:00AM same day
            }

            // Start the timer
            auditTimer.Start();
        }

        // Timer Callback

        public void auditTimeout(object sender, ElapsedEventArgs e)
        {
            // The handler only signals runAuditEvent; Audit is not called from here. Because
            // AutoReset is off, the timer must be re-armed for the next 4 AM or no further audits
            // happen.
            MCM.MCMSyslog.Write(MCM.LogLevel.LOG_LEVEL_DEBUG, "auditTimout: invoked");
            runAuditEvent.Set();
            setAuditTimer(TimeSpan.Parse("04:00:00"));
        }

        // Remove All Items

        public void Clear()
        {
            // The tables are static, so this clears them for every IMDB instance.
            callIdTable.Clear();
            redirectTable.Clear();
        }

    } // IMDB

    /// <summary>
    /// Holds the pending redirect contacts for one call in arrival order, plus the time the entry
    /// was created.
    /// </summary>
    class RedirectTableEntry
    {
        public DateTime creationDate;
        public ArrayList contacts;

        // constructor
        public RedirectTableEntry()
        {
            contacts = new ArrayList();
            creationDate = DateTime.Now;
        }
    }

}
