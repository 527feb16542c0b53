/*
 * Keeps a flat file of directory user records on disk and answers lookups from it through
 * in-memory maps from lowercased key values to the byte offsets of record lines. renew queries the
 * global catalog into a side file, swaps that file in under the instance lock and calls
 * loadIndices. loadIndices parses the header line to learn the columns and which of them are
 * keyed, then scans every line to record offsets. getValue and getValues find an offset in a keyed
 * column's map and read that single line back through readString, which serves bytes from a 10 MiB
 * window over the file. The static Initialized flag is cleared whenever the file or maps are being
 * replaced and set only after a full load; lookups return null while it is false. setRenewTimer
 * and renewTimeout run renew once a day at a configured time of day.
 */
using System;
using System.Collections;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.DirectoryServices;
using System.Timers;

namespace Galdevia.MCM.Shared
{
    public class ADCache
    {
        /// <summary>
        /// The header marks a column as keyed by following its name with this sequence. Split on
        /// the null char, it yields a lone "\t" field, which loadIndices turns into Indexing on the
        /// preceding column.
        /// </summary>
        const string INDEX_SEPARATOR = "\0\t\0";
        const string FIELD_SEPARATOR = "\0";
        /// <summary>
        /// Record lines end with this, and readString stops at the newline byte, so a newline
        /// inside a value would split its record.
        /// </summary>
        const string LINE_SEPARATOR = "\n";

        /// <summary>
        /// Splitting a line on this char gives one string per column, plus an empty trailing one,
        /// because each line ends with a separator before the newline.
        /// </summary>
        const char FIELD_SEPARATOR_CHAR = '\0';

        Syslog MCMSyslog;

        private string _fileName = "";
        /// <summary>
        /// The read window holds 10 MiB of the file starting at _readBufStartOffset, of which
        /// _readBufSize bytes are valid; -1 in both means no window is loaded and forces the next
        /// readString to seek.
        /// </summary>
        private byte[] _readBuf = new byte [10 * 1048576];
        private long _readBufStartOffset = -1;
        private long _readBufSize = -1;

        private static Object _initializedSync = new object();
        /// <summary>
        /// Static, so every instance shares one flag, and turnOff or a renew on any instance makes
        /// Initialized false for all of them. It is guarded by _initializedSync, apart from the
        /// instance lock.
        /// </summary>
        private static bool _initialized = false;

        /// <summary>
        /// Reader over the live cache file, null when closed; it is replaced only under lock(this).
        /// </summary>
        private FileStream _readFS = null;
        /// <summary>
        /// One ADCacheIndex per header column, in column order, so a field's position in a record
        /// line is its position in this list.
        /// </summary>
        private ArrayList _ADCacheIndices = new ArrayList();
        private System.Timers.Timer renewTimer;
        /// <summary>
        /// Static, so each constructor call replaces these two for all instances.
        /// </summary>
        public static EventLog MCMEventLog = null;
        public static ExchangeData exchangeData = null;

        public static bool Initialized
        {
            get
            {
                // getValue and getValues read this inside lock(this), where every writer of the
                // flag also clears or sets it.
                lock (_initializedSync)
                {
                    return _initialized;
                }
            }
        }

        public ADCache(Syslog mcmSyslog, EventLog mcmEventLog, ExchangeData _exchangeData)
        {
            MCMSyslog = mcmSyslog;
            MCMEventLog = mcmEventLog;
            exchangeData = _exchangeData;
            // The cache file sits beside the running programs.
            _fileName = SharedUtils.FileBesidePrograms("ADCache.db");
            // The timer fires once per Start because AutoReset is false, and nothing starts it
            // here; setRenewTimer arms it.
            renewTimer = new System.Timers.Timer();
            renewTimer.Elapsed += new ElapsedEventHandler(renewTimeout);
            renewTimer.AutoReset = false;
        }

        //set up for use
        public void Initialize()
        {
            try
            {
                // A missing file only logs and leaves Initialized false, so lookups return null
                // until a renew writes a file.
                if (File.Exists(_fileName))
                {
                    lock (this)
                    {
                        // Closes a reader left by an earlier call, so a second Initialize reopens
                        // the file instead of holding two handles.
                        if (_readFS != null)
                            _readFS.Close();
                        _readFS = new FileStream(_fileName, FileMode.Open, FileAccess.Read);
                    }
                    loadIndices();
                    // loadIndices returns quietly on an empty file, so this check turns that case
                    // into the logged failure below.
                    if (!Initialized)
                        throw new Exception("Indices are not loaded.");
                    MCMSyslog.Write(2, "AD Cache: initialized");
                }
                else
                {
                    MCMSyslog.Write(2, "AD Cache: cache file does not exist");
                }
            }
            catch (Exception e)
            {
                MCMSyslog.Write(2, "AD Cache: Unable to initialize AD Cache. \nException: " + e.Message);
            }
        }

        //turn off access to AD cache
        public void turnOff()
        {
            MCMSyslog.Write(2, "AD Cache: turning off");
            // The daily renew stops even when the cache was never loaded, since a renew loads it.
            renewTimer.Stop();
            // Only a loaded cache is torn down past this point; in the not-loaded case the reader
            // and maps are left as they are.
            if (!Initialized)
            {
                MCMSyslog.Write(2, "AD Cache: it has been turned off");
                return;
            }
            lock (this)
            {
                // The flag is cleared inside the instance lock, so lookups that get the lock next
                // return null rather than reading the closed stream.
                lock (_initializedSync)
                {
                    _initialized = false;
                }
                if (_readFS == null)
                    return;
                foreach (ADCacheIndex index in _ADCacheIndices)
                {
                    index.index.Clear();
                }
                _ADCacheIndices.Clear();
                _readFS.Close();
                _readFS = null;
            }
            MCMSyslog.Write(2, "AD Cache: turned off");
        }

        // read a record starting at startOffset
        private string readString(long startOffset)
        {
            // Returns the line that begins at startOffset, without its newline. It reuses the
            // window when startOffset falls inside it and otherwise seeks and reads a fresh 10
            // MiB. At end of file Read returns 0, the loop stops and an empty string comes back,
            // which is how loadIndices detects the last line. Bytes decode as ASCII, one char per
            // byte, so the returned length plus one is the byte distance to the next line.
            StringBuilder strBuilder = new StringBuilder();
            long offset;
            try
            {
                // A null reader or a negative offset gives an empty string rather than an
                // exception.
                if (_readFS == null || startOffset < 0)
                    return strBuilder.ToString();
                // Example: with a window at 0 holding 10,485,760 valid bytes, a request at
                // 10,485,760 is outside the window and causes a seek there.
                if (_readBufStartOffset < 0 || startOffset < _readBufStartOffset || startOffset >= _readBufStartOffset + _readBufSize)
                {
                    _readBufStartOffset = _readFS.Seek(startOffset, SeekOrigin.Begin);
                    _readBufSize = _readFS.Read(_readBuf, 0, _readBuf.Length);
                }
                offset = startOffset;
                while (offset < _readBufStartOffset + _readBufSize && _readBuf[offset - _readBufStartOffset] != '\n')
                {
                    offset++;
                    // When a line runs past the window end, the part in hand is appended and the
                    // window moves to the next unread byte. Example: a 100-byte line at 10,485,700
                    // appends 60 bytes here, the window restarts at 10,485,760, startOffset
                    // follows it, and the other 40 bytes are appended after the loop.
                    if (offset >= _readBufStartOffset + _readBufSize)
                    {
                        strBuilder.Append(Encoding.ASCII.GetString(_readBuf, (int)(startOffset - _readBufStartOffset), (int)(_readBufSize - startOffset + _readBufStartOffset)));
                        _readBufStartOffset = _readFS.Seek(offset, SeekOrigin.Begin);
                        startOffset = _readBufStartOffset;
                        _readBufSize = _readFS.Read(_readBuf, 0, _readBuf.Length);
                    }
                }
                // When the line starts exactly at end of file, offset equals startOffset and
                // nothing is appended.
                if (offset > startOffset)
                    strBuilder.Append(Encoding.ASCII.GetString(_readBuf, (int)(startOffset - _readBufStartOffset), (int)(offset - startOffset)));
                return strBuilder.ToString();
            }
            catch (Exception e)
            {
                // Read errors are logged and whatever part of the line was gathered is returned,
                // so callers see a short or empty line, not an exception.
                MCMSyslog.Write(2, "AD Cache: Unable to read the record from the AD Cache File.\nException: " + e.Message);
                return strBuilder.ToString();
            }
        }

        // load indices into memory
        private void loadIndices()
        {
            // Builds the maps under lock(this), so lookups wait for the whole scan. The flag is
            // cleared first and set only at the end, so an early return for a closed or empty file
            // leaves the cache reporting not initialized.
            MCMSyslog.Write(2, "AD Cache: Indices loading");
            string s;
            long offset;
            int i;
            lock (this)
            {
                lock (_initializedSync)
                {
                    _initialized = false;
                }
                if (_readFS == null)
                {
                    MCMSyslog.Write(2, "AD Cache: cache file is not open");
                    return;
                }

                foreach (ADCacheIndex index in _ADCacheIndices)
                {
                    index.index.Clear();
                }
                _ADCacheIndices.Clear();
                // The first line is the header, and its length plus one for the newline is where
                // the first record begins: a 150-char header puts the first record at offset 151.
                s = readString(0);
                offset = s.Length + 1;

                if (s == "")
                {
                    MCMSyslog.Write(2, "AD Cache: cache file is empty");
                    return;
                }

                // With the header renew writes, the split yields the primary address, "\t",
                // msRTCSIP-Line, "\t", msRTCSIP-Line, "\t", the ext column name, "\t",
                // telephoneNumber, "\t", four plain names and a trailing empty name. That gives
                // ten columns, the first five keyed.
                foreach (string str_field in s.Split(FIELD_SEPARATOR_CHAR))
                {
                    // A "\t" before any column exists is itself added as a column, since the guard
                    // needs a preceding entry.
                    if (str_field == "\t" && _ADCacheIndices.Count > 0)
                    {
                        ((ADCacheIndex)(_ADCacheIndices[_ADCacheIndices.Count - 1])).Indexing = true;
                        continue;
                    }
                    _ADCacheIndices.Add(new ADCacheIndex(str_field));
                }

                // Each loop pass handles one record. The value at split position i belongs to
                // column i, so fields beyond the column count are ignored.
                s = readString(offset);

                while (s != "")
                {
                    i = 0;
                    foreach (string str_rec in s.Split(FIELD_SEPARATOR_CHAR))
                    {
                        // Empty values are not keyed, so a record with no value in a keyed column
                        // cannot be found through that column.
                        if (i < _ADCacheIndices.Count && ((ADCacheIndex)_ADCacheIndices[i]).Indexing && str_rec != "")
                        {
                            // A value that repeats within one column raises ArgumentException; it
                            // is logged, and this line's offset is not stored for it.
                            try
                            {
                                ((ADCacheIndex)_ADCacheIndices[i]).index.Add(str_rec, offset);
                            }
                            catch (ArgumentException)
                            {
                                MCMSyslog.Write(2, "AD Cache: index duplicated for " + str_rec);
                            }
                        }
                        i++;
                    }
                    // Advances by the line's byte length plus its newline to reach the next line.
                    offset += s.Length + 1;
                    s = readString(offset);
                }
                lock (_initializedSync)
                {
                    _initialized = true;
                }
                MCMSyslog.Write(2, "AD Cache: Indices loaded");
            }
        }

        /// <summary>
        /// Returns the value of column fieldName in the record whose keyed column indexName holds
        /// indexValue, or null. The scan takes the first column named indexName, and a key absent
        /// from its map returns null at once. fieldName also resolves to the first column with that
        /// name, so "msRTCSIP-Line" gives the value at position 1.
        /// </summary>
        public string getValue(string fieldName, string indexName, string indexValue)
        {
            // The lookup holds the lock that the renew's swap and loadIndices hold, so it never
            // reads a closed file, a window another lookup is moving, or old indices on a new file.
            lock (this)
            {
                if (!Initialized)
                {
                    return null;
                }
                if (indexValue == null)
                {
                    return null;
                }
                MCMSyslog.Write(2, "AD Cache: getValue: \nfield: \"" + fieldName + "\" indexName: \"" + indexName + "\" indexValue: \"" + indexValue + "\"");
                // This matches the lowercase values renew writes for every keyed column; the
                // unkeyed columns keep their case.
                indexValue = indexValue.ToLower();
                foreach (ADCacheIndex index in _ADCacheIndices)
                {
                    if (index.Field == indexName)
                    {
                        object offset = index.index[indexValue];
                        if (offset == null)
                        {
                            MCMSyslog.Write(2, "AD Cache: getValue: Index found, record not found");
                            return null;
                        }
                        string s = readString((long)offset);
                        int i = 0;
                        // Positions in the record line map to columns by list order, as in
                        // loadIndices.
                        foreach (string str_val in s.Split(FIELD_SEPARATOR_CHAR))
                        {
                            if (i < _ADCacheIndices.Count && ((ADCacheIndex)_ADCacheIndices[i]).Field == fieldName)
                            {
                                MCMSyslog.Write(2, "AD Cache: getValue: \"" + str_val + "\" found");
                                return str_val;
                            }
                            i++;
                        }
                        // The loop then continues, so a later column with the same name as
                        // indexName gets its turn.
                        MCMSyslog.Write(2, "AD Cache: getValue: return field not found");
                    }
                }
                MCMSyslog.Write(2, "AD Cache: getValue: Index not found");
                return null;
            }
        }

        /// <summary>
        /// Returns every column of the matched record as a name-to-value table, or null when the
        /// cache is not initialized, the column is unknown or the key is absent. Null arguments
        /// throw before the lock is taken. Because msRTCSIP-Line names two columns, the table keeps
        /// the later one, the full line value, under that name, and the trailing empty column is
        /// stored under an empty key.
        /// </summary>
        public Hashtable getValues(string indexName, string indexValue)
        {
            if (indexName == null || indexValue == null)
            {
                throw new ArgumentNullException((indexName == null) ? "indexName" : "indexValue");
            }
            lock (this)
            {
                if (!Initialized)
                {
                    return null;
                }
                MCMSyslog.Write(2, "AD Cache: getValues: indexName: \"" + indexName + "\" indexValue: \"" + indexValue + "\"");
                indexValue = indexValue.ToLower();
                foreach (ADCacheIndex index in _ADCacheIndices)
                {
                    if (index.Field == indexName)
                    {
                        object offset = index.index[indexValue];
                        if (offset == null)
                        {
                            MCMSyslog.Write(2, "AD Cache: getValues: Index found, record not found");
                            return null;
                        }
                        string s = readString((long)offset);
                        Hashtable dict = new Hashtable();
                        int i = 0;
                        foreach (string str_val in s.Split(FIELD_SEPARATOR_CHAR))
                        {
                            if (i < _ADCacheIndices.Count)
                            {
                                dict[((ADCacheIndex)_ADCacheIndices[i]).Field] = str_val;
                            }
                            i++;
                        }
                        return dict;
                    }
                }
                MCMSyslog.Write(2, "AD Cache: getValues: Index not found");
                return null;
            }
        }

        //get data from AD and fill cache
        public void renew()
        {
            // Rebuilds the cache from the directory. Records go to a side file named after the
            // cache with "_" appended, so lookups keep using the old file and maps while the
            // search runs. Only after every search base succeeds is the old file closed, deleted
            // and replaced, and the maps rebuilt. exchangeData gets a count and a completion flag
            // at the start, every tenth record, at the end, and "err" on failure.
            MCMSyslog.Write(2, "AD Cache: renew started");
            MCMEventLog.WriteEntry(logEvents.GetDescriptionByID(106), logEvents.GetEntryTypeByID(106), 106);
            long recordsCount = 0;
            if (exchangeData != null)
            {
                exchangeData.setValue(ExchangeData.adSyncCount, recordsCount.ToString());
                exchangeData.setValue(ExchangeData.adSyncComplete, "FALSE");
                exchangeData.Store();
            }
            FileStream writeFS = null;
            string tmpFileName = _fileName + "_";
            try
            {
                // FileMode.Create truncates a side file left by an earlier failed run.
                writeFS = new FileStream(tmpFileName, FileMode.Create, FileAccess.Write);
                MCMSyslog.Write(2, "AD Cache: new AD Cache file created");
                ArrayList searchBase = new ArrayList();
                string str_ldap_path = "GC://" + (ConfigurationData.ldapDefaultSrv ? "" : ADMapper.ldapSrv_Address + (ConfigurationData.ldapSrvPort == "" ? "" : ":" + ConfigurationData.ldapSrvPort));
                int i;
                DirectoryEntry de_base = null;
                // For the default server, the RootDSE of the bound server supplies its DNS host
                // name, which becomes the server part of the path.
                if (ConfigurationData.ldapDefaultSrv)
                {
                    de_base = new DirectoryEntry(str_ldap_path + "RootDSE");
                    de_base.AuthenticationType = ADMapper.ADSIAttributes;
                    str_ldap_path += de_base.Properties["dnsHostName"].Value.ToString();
                }
                // The domain walk runs when configuration forces it, or for an explicit
                // non-default server on a port other than 3268 and 3269. Otherwise a single empty
                // base searches the whole catalog from the root.
                if (ConfigurationData.ldapForceSubDomains
                    //no automatic discovery of subdomains when port 3269, 3268
                    || !ConfigurationData.ldapDefaultSrv && ConfigurationData.ldapSrvPort != "" && ConfigurationData.ldapSrvPort != "3269" && ConfigurationData.ldapSrvPort != "3268") 
                {
                    if (de_base == null)
                    {
                        de_base = new DirectoryEntry(str_ldap_path + "/RootDSE");
                        de_base.AuthenticationType = ADMapper.ADSIAttributes;
                    }
                    searchBase.Add("/" + de_base.Properties["rootDomainNamingContext"].Value.ToString());
                    MCMSyslog.Write(2, "AD Cache: added root domain " + (string)searchBase[0]);
                    // searchBase grows while this loop runs, so domains found in one entry's
                    // subRefs are visited later in turn, breadth first. Only references starting
                    // with "DC=" are followed.
                    for (i = 0; i < searchBase.Count; i++)
                    {
                        MCMSyslog.Write(2, "AD Cache: search domain " + (string)searchBase[i]);
                        de_base = new DirectoryEntry(str_ldap_path + (string)searchBase[i]);
                        de_base.AuthenticationType = ADMapper.ADSIAttributes;
                        try
                        {
                            foreach (Object sub_ref in de_base.Properties["subRefs"])
                            {
                                if (sub_ref.ToString().StartsWith("DC=") && sub_ref.ToString() != (string)searchBase[i])
                                {
                                    searchBase.Add("/" + sub_ref.ToString());
                                    MCMSyslog.Write(2, "AD Cache: added domain /" + sub_ref);
                                }
                            }
                        }
                        catch (System.Runtime.InteropServices.COMException e)
                        {
                            // A domain whose subRefs cannot be read is logged, and the walk goes
                            // on with the rest.
                            MCMSyslog.Write(2, "AD Cache: got LDAP exception " + e.ErrorCode + " " + e.Message);
                        }
                    }
                }
                else
                {
                    searchBase.Add("");
                }

                // Each keyed column name here is followed by INDEX_SEPARATOR. The column order
                // must match the field order of the record lines below, since loadIndices and the
                // lookups pair names with values by position.
                string s_title =
                    "msRTCSIP-PrimaryUserAddress" + INDEX_SEPARATOR +
                    "msRTCSIP-Line" + INDEX_SEPARATOR +
                    "msRTCSIP-Line" + INDEX_SEPARATOR +
                    "msRTCSIP-Line=tel:*;ext" + INDEX_SEPARATOR +
                    "telephoneNumber" + INDEX_SEPARATOR +
                    "displayName" + FIELD_SEPARATOR +
                    "givenName" + FIELD_SEPARATOR +
                    "sn" + FIELD_SEPARATOR +
                    "msRTCSIP-OptionFlags" + FIELD_SEPARATOR +
                    LINE_SEPARATOR;
                byte[] buf = Encoding.ASCII.GetBytes(s_title);
                writeFS.Write(buf, 0, buf.Length);

                for (i = 0; i < searchBase.Count; i++)
                {
                    if ((string) searchBase[i] == "")
                    {
                        MCMSyslog.Write(2, "AD Cache: search entire global catalog");
                    }
                    else
                    {
                        MCMSyslog.Write(2, "AD Cache: search domain " + (string) searchBase[i]);
                    }
                    // Every base is searched with the same filter and property list, and results
                    // are written straight to the side file.
                    DirectorySearcher searcher = new DirectorySearcher(
                                new DirectoryEntry(str_ldap_path + (string)searchBase[i], null, null, ADMapper.ADSIAttributes));

                    foreach (string fl in ADAttributes.CACHED_FIELDS_LIST)
                    {
                        searcher.PropertiesToLoad.Add(fl);
                    }

                    searcher.PropertiesToLoad.Add("msRTCSIP-Line");
                    searcher.Filter = "(&(objectCategory=user)(msRTCSIP-UserEnabled=TRUE))";

                    // A nonzero PageSize makes the searcher fetch results in pages of 500, so
                    // result sets larger than one server response still come back whole.
                    searcher.PageSize = 500;
                    try
                    {
                        SearchResultCollection results = searcher.FindAll();
                        string s_primary_user_address = string.Empty;
                        string s_avLineURIext = string.Empty;
                        string s_avLineURI = string.Empty;
                        string s_phone = string.Empty;
                        string s_last_name = string.Empty;
                        string s_first_name = string.Empty;
                        string s_display_name = string.Empty;
                        string s_optionFlags = string.Empty;
                        string s_msRTCSIP_LineFull = string.Empty;
                        foreach (SearchResult result in results)
                        {
                            // Values are reset for each user so one user's attributes never carry
                            // into the next record.
                            s_primary_user_address = string.Empty;
                            s_avLineURI = string.Empty;
                            s_last_name = string.Empty;
                            s_avLineURIext = string.Empty;
                            s_first_name = string.Empty;
                            s_phone = string.Empty;
                            s_display_name = string.Empty;
                            s_optionFlags = string.Empty;
                            s_msRTCSIP_LineFull = string.Empty;
                            foreach (Object ldapField in result.Properties.PropertyNames)
                            {
                                string s_ldapField = (string)ldapField;
                                string s_ldapFieldLower = s_ldapField.ToLower();
                                // For a multi-valued attribute each value overwrites the previous
                                // one, so the last value returned wins.
                                foreach (Object val in result.Properties[s_ldapField])
                                {
                                    // Key columns are lowercased when read so that lookups, which
                                    // lowercase their argument, match them.
                                    if (s_ldapFieldLower == ADAttributes.PRIMARY_USER_ADDRESS_LOWER)
                                    {
                                        s_primary_user_address = val.ToString().ToLower();
                                    }
                                    if (s_ldapFieldLower == ADAttributes.TELEPHONE_NUMBER_LOWER)
                                    {
                                        s_phone = val.ToString().ToLower();
                                    }
                                    if (s_ldapFieldLower == "msRTCSIP-Line".ToLower())
                                    {
                                        s_avLineURI = val.ToString().ToLower();
                                    }
                                    if (s_ldapFieldLower == ADAttributes.DISPLAY_NAME_LOWER)
                                    {
                                        s_display_name = val.ToString();
                                    }
                                    if (s_ldapFieldLower == ADAttributes.LAST_NAME_LOWER)
                                    {
                                        s_last_name = val.ToString();
                                    }
                                    if (s_ldapFieldLower == ADAttributes.FIRST_NAME_LOWER)
                                    {
                                        s_first_name = val.ToString();
                                    }
                                    if (s_ldapFieldLower == ADAttributes.OPTION_FLAG_LOWER)
                                    {
                                        s_optionFlags = val.ToString().ToLower();
                                    }
                                    if (s_ldapFieldLower == ADAttributes.LINE_URI_LOWER)
                                    {
                                        s_msRTCSIP_LineFull = val.ToString().ToLower();
                                        // The extension is the text after the last ";ext=", so
                                        // "tel:+15550100;ext=123" gives "123". Without ";ext=",
                                        // LastIndexOf gives -1 and the substring starts at index
                                        // 4, so "tel:+15550100" gives "+15550100". A value shorter
                                        // than four chars throws and ends the renew through the
                                        // outer catch.
                                        s_avLineURIext = s_msRTCSIP_LineFull.Substring(s_msRTCSIP_LineFull.LastIndexOf(";ext=") + 5);
                                    }
                                }
                            }
                            // Only users with all four of these values are written; others are
                            // skipped and not counted.
                            if (s_primary_user_address != string.Empty && s_avLineURI != string.Empty && s_msRTCSIP_LineFull != string.Empty && s_phone != string.Empty)
                            {
                                recordsCount++;
                                // Progress is published at every tenth written record, counted
                                // across all search bases.
                                if (recordsCount % 10 == 0 && exchangeData != null)
                                {
                                    exchangeData.setValue(ExchangeData.adSyncCount, recordsCount.ToString());
                                    exchangeData.setValue(ExchangeData.adSyncComplete, "FALSE");
                                    exchangeData.Store();
                                }
                                // The trailing separator leaves a final empty field, matching the
                                // header's empty last column.
                                string s = s_primary_user_address + FIELD_SEPARATOR +
                                           s_avLineURI + FIELD_SEPARATOR +
                                           s_msRTCSIP_LineFull + FIELD_SEPARATOR +
                                           s_avLineURIext + FIELD_SEPARATOR +
                                           s_phone + FIELD_SEPARATOR +
                                           s_display_name + FIELD_SEPARATOR +
                                           s_first_name + FIELD_SEPARATOR +
                                           s_last_name + FIELD_SEPARATOR +
                                           s_optionFlags + FIELD_SEPARATOR +
                                            LINE_SEPARATOR;
                                // Written as ASCII, which readString decodes back one byte to one
                                // char.
                                buf = Encoding.ASCII.GetBytes(s);
                                writeFS.Write(buf, 0, buf.Length);
                            }
                        }
                        results.Dispose();
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        MCMSyslog.Write(2, "AD Cache: LDAP exception: " + e.Message);
                        // A search that failed leaves the file short: it must not replace the cache.
                        throw;
                    }
                    MCMSyslog.Write(2, "AD Cache: domain search finished");
                }
                // The swap holds lock(this), so no lookup runs between closing the old reader and
                // opening the new one. The flag stays false until loadIndices finishes, and
                // lookups in the meantime return null.
                lock (this)
                {
                    lock (_initializedSync)
                    {
                        _initialized = false;
                    }
                    if (_readFS != null)
                    {
                        _readFS.Close();
                        _readFS = null;
                        MCMSyslog.Write(2, "AD Cache: old AD cache closed");
                    }
                    // The window still holds bytes of the old file; resetting both values to -1
                    // forces readString to seek in the new one.
                    _readBufStartOffset = -1;
                    _readBufSize = -1;
                    // The writer is closed before the move so the side file is complete and no
                    // longer held open.
                    writeFS.Close();
                    writeFS = null;
                    // The one-second pause is taken with the lock held, so lookups block for its
                    // length.
                    Thread.Sleep(1000);
                    if (File.Exists(_fileName))
                    {
                        File.Delete(_fileName);
                        MCMSyslog.Write(2, "AD Cache: old AD cache deleted");
                    }
                    // If the delete or move throws, the outer catch runs with the reader already
                    // closed and Initialized false. The cache then answers null until a later
                    // renew or Initialize succeeds.
                    File.Move(tmpFileName, _fileName);
                    MCMSyslog.Write(2, "AD Cache: new AD Cache file moved");
                    _readFS = new FileStream(_fileName, FileMode.Open, FileAccess.Read);
                }
                // loadIndices takes lock(this) itself.
                loadIndices();
                if (exchangeData != null)
                {
                    exchangeData.setValue(ExchangeData.adSyncCount, recordsCount.ToString());
                    exchangeData.setValue(ExchangeData.adSyncComplete, "TRUE");
                    exchangeData.Store();
                }
                MCMSyslog.Write(2, "AD Cache: renew finished");
                MCMEventLog.WriteEntry(logEvents.GetDescriptionByID(107), logEvents.GetEntryTypeByID(107), 107);
            }
            catch (Exception e)
            {
                // A failure before the swap leaves the old file, reader and maps in place, so
                // lookups keep returning the earlier data.
                if (writeFS != null)
                {
                    writeFS.Close();
                }
                if (exchangeData != null)
                {
                    exchangeData.setValue(ExchangeData.adSyncCount, "err");
                    exchangeData.setValue(ExchangeData.adSyncComplete, "TRUE");
                    exchangeData.Store();
                }
                MCMSyslog.Write(2, "AD Cache: Unable to renew. \nException: " + e.Message);
                MCMEventLog.WriteEntry(logEvents.GetDescriptionByID(317), logEvents.GetEntryTypeByID(317), 317);
            }
        }

        //Add renew to repeating time
        public void renewTimeout(Object sender, ElapsedEventArgs e)
        {
            // Rearms the one-shot timer, normally for the next day, before starting the renew, so
            // the schedule continues even if the renew fails. The renew runs on its own thread,
            // and the callback returns at once.
            setRenewTimer(ConfigurationData.adSyncTime);
            Thread th_renew = new Thread(new ThreadStart(renew));
            th_renew.Start();
        }

        //start renews on regular basis
        public void setRenewTimer(TimeSpan startTime)
        {
            // Locking the timer keeps two callers from interleaving their Interval and Start.
            lock (renewTimer)
            {
                TimeSpan now = DateTime.Now.TimeOfDay;
                // If now is later than 30 s before startTime, the run goes to tomorrow with an
                // interval of 86,400,000 − now + start ms. Example: start 02:00 (7,200,000) and
                // now 01:59:45 (7,185,000), past 7,170,000, give 86,415,000. Otherwise the run is
                // today, so now 01:00 gives 3,600,000. The margin keeps a same-day interval at
                // least 30,000 ms, so a callback arriving just before startTime does not trigger a
                // second run moments later.
                if (now.TotalMilliseconds > startTime.TotalMilliseconds - 30 * ((double)TimeSpan.TicksPerSecond) / TimeSpan.TicksPerMillisecond)
                    renewTimer.Interval = 24 * TimeSpan.TicksPerHour / TimeSpan.TicksPerMillisecond - now.TotalMilliseconds + startTime.TotalMilliseconds;
                else
                    renewTimer.Interval = startTime.TotalMilliseconds - now.TotalMilliseconds;
                renewTimer.Start();
            }
        }
    }
}
