/*
 * Maps numeric event IDs to a message, a follow-up action text and an event log entry type, all
 * taken from a fixed table kept in ascending ID order. Each of the four lookups first checks the
 * entry at the shared LastIndex. If that misses, it binary searches the table and stores the
 * position it finds in LastIndex for the next call. Looking up the same ID several times in a row,
 * such as message, action and type for one event, thus skips the search. A missing ID never
 * throws, because each lookup returns its own default instead.
 */
using System;

namespace Galdevia.MCM.Shared
{
    /// <summary>
    /// All members are static, and the table groups IDs by severity: the 1xx entries are
    /// Information, the 2xx entries are Warning and the 3xx entries are Error, matching each
    /// entry's Type.
    /// </summary>
    public class logEvents
    {
        /// <summary>
        /// Returns the Message of the matching entry, or "No description for the Event " plus the
        /// ID when no entry has it. Example: with LastIndex 0, ID 202 misses the cached entry 101.
        /// The search then finds it at index 10, and LastIndex becomes 10, so the next lookup of
        /// 202 takes the fast path.
        /// </summary>
        public static string GetDescriptionByID(int ID)
        {
            int EntriesIndex = LastIndex;

            // This checks the last position found by any of the four lookups. LastIndex is always
            // a valid index, since it starts at 0 and is only set from a non-negative search
            // result.
            if (Entries[EntriesIndex].EventID == ID)
            {
                return Entries[EntriesIndex].Message;
            }

            // Not in the last position. Continue searching
            EntriesIndex = Array.BinarySearch(Entries, ID);

            // A negative result means the ID is absent. The search only works because the table is
            // in ascending EventID order, so an entry inserted out of order can make existing IDs
            // unfindable.
            if (EntriesIndex < 0)
            {
                return "No description for the Event " + ID.ToString();
            }
            else
            {
                // Only a hit moves the cache position, and after a miss LastIndex keeps its
                // previous value.
                LastIndex = EntriesIndex;

                return Entries[EntriesIndex].Message;
            }
        }
        //---------------------------------------------GetDescriptionByIDWithMCMVersion----------------------
        public static string GetDescriptionByIDWithMCMVersion(int ID)
        {
            // This is the same lookup as GetDescriptionByID, but every returned text, including
            // the not-found text, ends with a blank line, "MCM Version: ", Syslog.swVersion and a
            // newline.
            int EntriesIndex = LastIndex;

            if (Entries[EntriesIndex].EventID == ID)
            {
                return Entries[EntriesIndex].Message + "\n\nMCM Version: " + Syslog.swVersion + "\n";
            }

            // Not in the last position. Continue searching
            EntriesIndex = Array.BinarySearch(Entries, ID);

            if (EntriesIndex < 0)
            {
                return "No description for the Event " + ID.ToString() + "\n\nMCM Version: " + Syslog.swVersion + "\n"; ;
            }
            else
            {
                LastIndex = EntriesIndex;

                return Entries[EntriesIndex].Message + "\n\nMCM Version: " + Syslog.swVersion + "\n";
            }
        }

        /// <summary>
        /// Returns the Action text, which is empty for most entries and is also empty when the ID
        /// is not in the table. A caller therefore cannot tell a missing ID from an entry that has
        /// no action.
        /// </summary>
        public static string GetActionByID(int ID)
        {
            int EntriesIndex = LastIndex;

            if (Entries[EntriesIndex].EventID == ID)
            {
                return Entries[EntriesIndex].Action;
            }

            // Not in the last position. Continue searching
            EntriesIndex = Array.BinarySearch(Entries, ID);

            if (EntriesIndex < 0)
            {
                return "";
            }
            else
            {
                LastIndex = EntriesIndex;
                return Entries[EntriesIndex].Action;
            }
        }
        /// <summary>
        /// Returns the entry's EventLogEntryType, and an unknown ID falls back to Information
        /// rather than failing.
        /// </summary>
        public static System.Diagnostics.EventLogEntryType GetEntryTypeByID(int ID)
        {
            int EntriesIndex = LastIndex;

            if (Entries[EntriesIndex].EventID == ID)
            {
                return Entries[EntriesIndex].Type;
            }

            // Not in the last position. Continue searching
            EntriesIndex = Array.BinarySearch(Entries, ID);

            if (EntriesIndex < 0)
            {
                return System.Diagnostics.EventLogEntryType.Information;
            }
            else
            {
                LastIndex = EntriesIndex;

                return Entries[EntriesIndex].Type;
            }
        }

        // Sorted by ID
        private static EventEntry[] Entries = 
        {
            new EventEntry(101,"MCM started","",System.Diagnostics.EventLogEntryType.Information),
            new EventEntry(102,"MCM stopped","",System.Diagnostics.EventLogEntryType.Information),
            new EventEntry(103,"Connection to the LCS server has been dropped.","",System.Diagnostics.EventLogEntryType.Information),
            new EventEntry(104,"Primary SPS/SRS status is: ","This is the normal status for the primary SPS/SRS.",System.Diagnostics.EventLogEntryType.Information),
            new EventEntry(105,"Secondary SPS/SRS status is: ","This is the normal status for the secondary SPS/SRS.",System.Diagnostics.EventLogEntryType.Information),
            new EventEntry(106, "Active Directory cache data refresh started...", "", System.Diagnostics.EventLogEntryType.Information),
            new EventEntry(107, "Active Directory cache data refresh finished successfully.", "", System.Diagnostics.EventLogEntryType.Information),
            new EventEntry(108, "IMDB: Daily Audit has been started", "", System.Diagnostics.EventLogEntryType.Information),
            new EventEntry(109, "IMDB: Daily Audit has been completed", "", System.Diagnostics.EventLogEntryType.Information),

            new EventEntry(201, "Primary SPS/SRS status is: ", "Primary SPS/SRS should switch to Active status after short period of time. If not, please check primary SPS/SRS functionality.",System.Diagnostics.EventLogEntryType.Warning),
            new EventEntry(202, "Secondary SPS/SRS status is: ", "Please check secondary SPS/SRS Status.",System.Diagnostics.EventLogEntryType.Warning),

            new EventEntry(301, "Unable to add redirect endpoint. Exception: ", "",System.Diagnostics.EventLogEntryType.Error),
            new EventEntry(302, "IMDB Audit Exception: ", "",System.Diagnostics.EventLogEntryType.Error),
            new EventEntry(303, "Unable to update configuration data. Exception: ", "",System.Diagnostics.EventLogEntryType.Error),
            new EventEntry(304, "Unable to get active calls count. Exception: ", "",System.Diagnostics.EventLogEntryType.Error),
            new EventEntry(305, "Config Application Order Exception: ", "",System.Diagnostics.EventLogEntryType.Error),
            new EventEntry(306, "Refresh SPS/SRS Polling data Exception: ", "",System.Diagnostics.EventLogEntryType.Error),
            new EventEntry(307, "Primary SPS/SRS status is: ", "Please check that primary SPS/SRS is available and alive.",System.Diagnostics.EventLogEntryType.Error),
            new EventEntry(308, "Secondary SPS/SRS status is: ", "Please check that secondary SPS/SRS is available and alive.",System.Diagnostics.EventLogEntryType.Error),
            new EventEntry(309, "QueueUserWorkItem fails.", "",System.Diagnostics.EventLogEntryType.Error),
            new EventEntry(310, "QueueUserWorkItem Exception: ", "",System.Diagnostics.EventLogEntryType.Error),
            new EventEntry(311, "OnRequest Exception: ", "",System.Diagnostics.EventLogEntryType.Error),
            new EventEntry(312, "OnResponse Exception: ", "",System.Diagnostics.EventLogEntryType.Error),
            new EventEntry(313, "Unable to connect to the LCS server.", "Check whether the server is running",System.Diagnostics.EventLogEntryType.Error), 
            new EventEntry(314, "Not enough permissions to connect.", "Make sure you added MCM Service user account to the RTC Server Applicationslocal group, restart MCM Service.",System.Diagnostics.EventLogEntryType.Error),
            new EventEntry(315, "MCM Start Exception: ", "",System.Diagnostics.EventLogEntryType.Error),
            new EventEntry(316, "Server Agent is not initialized.", "",System.Diagnostics.EventLogEntryType.Error),
            new EventEntry(317, "Active Directory refresh failed.", "", System.Diagnostics.EventLogEntryType.Error),
            new EventEntry(318, "Unsupported LCS version or role. MCM Service is stopped", "", System.Diagnostics.EventLogEntryType.Error),
            new EventEntry(319, "Registration with OCS failed", "That might indicate one of the following problems: 1) Your server is BETA, but not qualified (announce qualification environment) 2) Your server is BETA server, but does not have forwarding rule 3) Agent configuration is wrong (wrong Entry point server name) 4) You are using some feature, which is still not supported: Forking, MOC, Mobility client", System.Diagnostics.EventLogEntryType.Error)
        };
        /// <summary>
        /// This is the cache position shared by all four lookups, persisting for the process
        /// lifetime as a static field. It starts at 0, the entry for ID 101.
        /// </summary>
        private static int LastIndex = 0;
    }
}
