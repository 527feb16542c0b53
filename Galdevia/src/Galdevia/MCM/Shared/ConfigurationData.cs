/*
 * Loads the text settings file MCM.ini into static fields and tables, writes those fields back in
 * the same layout, and builds lookup tables for mediation pools from what was read. ReadConfigFile
 * finds the file, copies one in from an older install folder or writes a default file if none is
 * present, checks the header line, and then dispatches each key=value line through a switch into
 * the matching field. WriteConfigFile emits the keys in the shape the reader parses: the
 * configuration section, a blank line, then the log section. The three update methods rebuild the
 * round robin, status and SIP gateway tables from mediationConfigTable, so they give current
 * results only after a read has filled it. setSyslog supplies the logger that the read and write
 * paths use for invalid values and caught exceptions; without it those messages are dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Text.RegularExpressions;
using System.Security.Principal;
using System.DirectoryServices;

namespace Galdevia.MCM.Shared
{
    /// <summary>
    /// Static settings mirror MCM.ini beside the running programs; every instance reads and
    /// writes the same shared fields, so the last ReadConfigFile wins for the whole process.
    /// </summary>
    public class ConfigurationData
    {

        /// <summary>
        /// Defaults here stand until a valid line replaces them; an invalid address in the file is
        /// logged and leaves the default in place.
        /// </summary>
        public static string primaryNRS = "0.0.0.0";
        public static string secondaryNRS = "0.0.0.0";
        //CR47809 -- RAS - Registeration Id and IP Address fields added to Network
        public static string registerationId = "";
        public static string registerationIPAddress = "";
        public static string nodeIP = "0.0.0.0";
        public static bool enableSRS = true;
        public static bool enableSPS = false;                          // OnsiteOnPrem SPS, formerly enableSBL
        public static bool enableDirect = false;                       // Onsite OnPrem Direct, formerly enableSIP
        public static bool supportRegistration = false;                // Offsite enableRegistrar
        public static bool enableMediationServer = true;
        public static bool enableMediationServerHealthChecking = true;
        public static bool enableLCS2005 = false;
        public static bool enableOCS2007 = true;
        /// <summary>
        /// Values 0 and 1 line up with the Transport enum and with the two entries of
        /// regTransport_ParameterStrings; the read path stores any integer without a range check.
        /// </summary>
        public static int regTransport = 0;
        public static string regPort = "5060";
        public static string phoneContext = "LCS2005C_UDP";
        public static decimal calledPhonePrefixDelete = 0;
        public static string calledPhonePrefixInsert = "";
        public static decimal callerPhonePrefixDelete = 0;
        public static string callerPhonePrefixInsert = "6";
        public static decimal callerIdPrefixDelete = 0;
        public static string callerIdPrefixInsert = "";
        /// <summary>
        /// Only the read path links this to adQueryConfiguration: true gives 1 and false gives 0,
        /// unless a later adQueryConfiguration line replaces that value.
        /// </summary>
        public static bool adConfiguration = true;
        public static int adQueryConfiguration = 0;
        public static bool tr87Authorization = false;

        /// <summary>
        /// The file holds this as its integer value, so this default is written as 4.
        /// </summary>
        public static CLIDFormat clidNameFormat = CLIDFormat.FROM_HEADER;

        /// <summary>
        /// Fallback also used when the adSyncTime value in the file fails to parse.
        /// </summary>
        public static TimeSpan adSyncTime = TimeSpan.Parse("3:00:00");
        public static bool ldapEncryption = false;
        public static bool ldapDefaultSrv = true;
        public static string ldapSrvIPAddress = "0.0.0.0";
        /// <summary>
        /// Stored as plain text with no numeric or range check, both when read and when written.
        /// </summary>
        public static string ldapSrvPort = "";
        public static bool ldapForceSubDomains = false;
        /// <summary>
        /// Keys and values come from VoIP_replace lines written as &lt;key&gt;&lt;value&gt;; a
        /// duplicate key throws on read.
        /// </summary>
        public static Hashtable VoIP_ConfigTable = new Hashtable();
        /// <summary>
        /// Filled from RCC_replace lines and written back exactly as VoIP_ConfigTable is, including
        /// the throw on a repeated key.
        /// </summary>
        public static Hashtable RCC_ConfigTable = new Hashtable();

        /// <summary>
        /// Holds pool names in file order, because Hashtable enumeration order is not stable;
        /// writing and building the SIP gateway table walk this list to keep that order.
        /// </summary>
        public static ArrayList mediationConfigTableSorted = new ArrayList();
        /// <summary>
        /// Maps each pool name to the text after the first ";" of its mediationPool line. The
        /// update methods split that text on ";", take field 1 as the address count, and take
        /// fields 2 onward as addresses.
        /// </summary>
        public static Hashtable mediationConfigTable = new Hashtable();
        /// <summary>
        /// Synchronized wrappers because these tables are rebuilt by Clear and Add while other
        /// threads may read them.
        /// </summary>
        public static Hashtable mediationRoundRobinTable = Hashtable.Synchronized(new Hashtable());
        /// <summary>
        /// Address to bool, rebuilt by updateMediationStatusTable with every distinct pool address
        /// set to true.
        /// </summary>
        public static Hashtable mediationStatusTable = Hashtable.Synchronized(new Hashtable());
        /// <summary>
        /// Address to a ";"-delimited list of the pool names that contain it, rebuilt by
        /// updateMediationSipGWTable.
        /// </summary>
        public static Hashtable mediationSipGWTable = Hashtable.Synchronized(new Hashtable());
        public static int mediationTransport = 0;
        public static string mediationPort = "5060";

        public const string adPhoneField = "msRTCSIP-Line";
        public const string adPhoneFormat = "";
        /// <summary>
        /// Keys are compared exactly, case and spaces included, against the text before the first
        /// "=" of each line.
        /// </summary>
        const string PriNRS = "primaryNRS";
        const string SecNRS = "secondaryNRS";
        const string NodeIP = "nodeIP";
        const string EnSRS = "enableSRS";
        const string EnSPS = "enableSPS";
        const string EnDirect = "enableDirect";
        const string supportRegistration_str = "supportRegistration";
        const string EnMediation = "enableMediation";
        const string EnMedHealthChecking = "enableMedHealthChecking";
        const string regTransport_str = "regTransport";
        const string regPort_str = "regPort";

        const string ADPhone = "adPhoneField";
        const string ADFormat = "adPhoneFormat";
        const string Context = "phoneContext";
        const string CalledPxDel = "calledPhonePrefixDelete";
        const string CalledPxIns = "calledPhonePrefixInsert";
        const string CallerPxDel = "callerPhonePrefixDelete";
        const string CallerPxIns = "callerPhonePrefixInsert";
        //CR51328 -- Added CallerID options in Network pane
        const string CallerIdPxDel = "callerIdPrefixDelete";
        const string CallerIdPxIns = "callerIdPrefixInsert";

        //47809
        const string RegId = "registerationId";
        const string RegIp = "registerationIPAddress";

        const string adConfig = "adConfiguration";
        const string adQueryConfig = "adQueryConfiguration";
        const string adSync = "adSyncTime";

        const string tr87Auth = "tr87Authorization";
        const string clidNameFormatKey = "clidNameFormat";

        /// <summary>
        /// These three keys are matched only inside the [MCM Log] section; if they appear in the
        /// configuration section, that switch has no case for them and ignores them.
        /// </summary>
        const string LOG = "logLevel";
        const string SIZE = "logSize";
        const string FILTER = "dnFilter";
        const string ldapEncryption_Str = "ldapEncryption";
        const string ldapDefaultSrv_Str = "ldapDefault";
        const string ldapSrvIPAddress_Str = "ldapIPAddress";
        const string ldapSrvPort_Str = "ldapPort";
        const string ldapForceSubDomains_Str = "ldapForceSubDomains";

        const string spsMode_str = "spsMode";

        const string csType_str = "csType";
        const string dialPlan_str = "dialPlan";
        const string accessCode_str = "accessCode";
        const string mediationPool_str = "mediationPool"; //periodically saved to keep the state of mediation
                                                            //status and round robin.
        const string mediationTransport_str = "mediationTransport";
        const string mediationPort_str = "mediationPort";

        /// <summary>
        /// Paired with multipleCSConfig_str, whose lines fill multipleCSConfigTable with name;value
        /// entries.
        /// </summary>
        const string multipleCS_str = "enableMultipleCallServers";
        const string multipleCSConfig_str = "multipleCSconfiguration";       
        const string ocsAppCritical_str = "ocsAppCritical";

        const string defaultCodec_str = "defaultCodec";

        //SR860742
        const string remove100rel_str = "remove100rel";
          
        /// <summary>
        /// Name to the text after the first ";" of a multipleCSconfiguration line. A repeated name
        /// throws from Dictionary.Add, which ends the whole read through the outer catch.
        /// </summary>
        public static Dictionary<string, string> multipleCSConfigTable = new Dictionary<string, string>();
        public static bool multipleCS = false;
        public static bool ocsAppCritical = false;

        public static int defaultCodec = 0;

        //SR860742
        public static bool remove100rel = true;
        
        public static int csType = 0;
        public static int dialPlan = 0;
        public static string accessCode = "";
        public static int spsMode = 0;
        /// <summary>
        /// Read from the log section with no range check; SysLogLevelNames only has names for 0
        /// through 3.
        /// </summary>
        public static int LogLevel = 0;
        public static int LogSize = 16;
        public static string dnFilter = "";
        /// <summary>
        /// Four names, so only log levels 0 to 3 have an entry here.
        /// </summary>
        public static string[] SysLogLevelNames = { "None", "SIP", "Debug", "SIP and Debug" };
        /// <summary>
        /// Two entries only, so a regTransport of 0 or 1 is the only index this array can serve.
        /// </summary>
        public static string[] regTransport_ParameterStrings = { "transport=tcp", "transport=tls" };

        const string VoIPtable_str = "VoIP_replace";
        const string RCCtable_str = "RCC_replace";

        public enum Transport
        {
            TCP = 0,
            TLS = 1,
        }

        public enum SPSMODE
        {
            MCMONLY = 0,
            MIXMODE = 1,
            SPSONLY = 2,
        }

        public enum MESSAGETYPE
        {
            INVITE = 0,
            REGISTRATION = 1,
        }

        public enum CLIDFormat
        {
            FIRST_LAST = 0,             // First Name, last Name
            LAST_COMMA_FIRST = 1,       // Last Name, First Name
            LAST_FIRST = 2,             // Last Name, First Name
            DISPLAY_NAME = 3,           // Phone or Contact Display Name
            FROM_HEADER = 4,            // From Header
        }

        /// <summary>
        /// Unlike the settings, this is per instance and stays null until setSyslog is called; each
        /// use checks for null, so every warning and exception message is dropped until then.
        /// </summary>
        Syslog MCMSyslog;
        /// <summary>
        /// Call this before ReadConfigFile or WriteConfigFile so invalid addresses and caught
        /// exceptions are logged at level 2 instead of dropped.
        /// </summary>
        public void setSyslog(Syslog mcmSyslog)
        {
            MCMSyslog = mcmSyslog;
        }

        // Read configuration file and setup local variables.
        public void ReadConfigFile()
        {
            // Read and write both resolve the path through the same call, so they work on one
            // file.
            string strPath = SharedUtils.FileBesidePrograms("MCM.ini");
            string strLine;
            // Reused as the index of "=" in each line and of ";" inside pool and call server
            // values.
            int equalsign;
            string strToken = null;
            string strParam = null;
            string strMediationName = null;
            string strMediationValue = null;
            string multipleCSName = null;
            string multipleCSValue = null;

            // Every failure below, such as a missing file copy or a bad number, lands in the one
            // catch at the end, so one bad line ends the whole read.
            try
            {
                // If configuration file does not exist, check for the Minotra version to see whether this is an upgrade
                // from a Minotra to an Galdevia release and copy MCM.ini from Minotra if present.
                if (!File.Exists(strPath))
                {
                    // Every "Galdevia" in the path is replaced, giving the matching path under the
                    // older product folder.
                    string strMinotraFilePath = strPath.Replace("Galdevia", "Minotra");
                    if (File.Exists(strMinotraFilePath))
                    {
                        // Runs only when the target is absent, so File.Copy, which does not
                        // overwrite, does not meet an existing file here.
                        File.Copy(strMinotraFilePath, strPath);
                    }
                    else
                    {
                        // The second candidate folder is tried only if the first is missing; when
                        // neither exists, nothing is copied and the default file is written
                        // further down.
                        strMinotraFilePath = strPath.Replace("Galdevia", "Minotra Networks");
                        if (File.Exists(strMinotraFilePath))
                        {
                            File.Copy(strMinotraFilePath, strPath);
                        }
                    }
                }
                // Checked again because the copy above may have just created the file.
                if (File.Exists(strPath))
                {
                    // File exists so read from it
                    StreamReader sr = File.OpenText(strPath);

                    // Validate configuration file
                    if (sr.ReadLine() == "[MCM Configuration]")
                    {
                        // Initialize tables
                        mediationConfigTable.Clear();
                        // The tables are emptied only after the header check passes, so pool and
                        // replace entries are rebuilt, not appended, on each read. Scalar fields
                        // are not reset and keep their current values for any key the file omits.
                        mediationConfigTableSorted.Clear();
                        multipleCSConfigTable.Clear();
                        VoIP_ConfigTable.Clear();
                        RCC_ConfigTable.Clear();

                        // Process the file until MCM Log section
                        while (!string.IsNullOrEmpty(strLine = sr.ReadLine()))
                        {
                            // Parse the config file for the token and parameter
                            // If the required "=" is not found, set the default values
                            if ((equalsign = strLine.IndexOf("=")) == -1)
                            {
                                // Lines without "=" fall through the switch with an empty token
                                // and change nothing.
                                strToken = "";
                                // The loop ends at the first blank line or at end of file. That
                                // blank line is where WriteConfigFile puts the gap before [MCM
                                // Log], so any key placed after a blank line in this section is
                                // never read.
                                strParam = "";
                            }
                            // Put the tokens and the parameters in separate strings 
                            else
                            {
                                // Only the first "=" splits, so "a=b=c" gives token "a" and value
                                // "b=c". Nothing is trimmed, so "primaryNRS = x" gives the token
                                // "primaryNRS " and matches no case.
                                strToken = strLine.Substring(0, equalsign);
                                strParam = strLine.Substring(equalsign + 1);
                            }
                            // Check token and set local variables accordingly
                            switch (strToken)
                            {
                                // Four addresses here, plus the registration and LDAP addresses,
                                // pass through IsValidIPAddress first; a rejected value, an empty
                                // one included, leaves the field as it was.
                                case PriNRS:
                                    if (IsValidIPAddress(strParam))
                                    {
                                        primaryNRS = strParam;
                                    }
                                    else if (MCMSyslog != null)
                                    {
                                        MCMSyslog.Write(2, "ConfigurationData: ReadConfigFile: Invalid primary NRS address: " + strParam);
                                    }
                                    break;
                                case SecNRS:
                                    if (IsValidIPAddress(strParam))
                                    {
                                        secondaryNRS = strParam;
                                    }
                                    else if (MCMSyslog != null)
                                    {
                                        MCMSyslog.Write(2, "ConfigurationData: ReadConfigFile: Invalid secondary NRS address: " + strParam);
                                    }
                                    break;
                                case NodeIP:
                                    if (IsValidIPAddress(strParam))
                                    {
                                        nodeIP = strParam;
                                    }
                                    else if (MCMSyslog != null)
                                    {
                                        MCMSyslog.Write(2, "ConfigurationData: ReadConfigFile: Invalid Node IP address: " + strParam);
                                    }
                                    break;
                                case EnSRS:
                                    // Convert.ToBoolean throws on text other than True or False;
                                    // the outer catch then stops the read, and settings after that
                                    // line keep their previous values.
                                    enableSRS = Convert.ToBoolean(strParam);
                                    break;
                                case EnSPS:
                                    enableSPS = Convert.ToBoolean(strParam);
                                    break;
                                case EnDirect:
                                    enableDirect = Convert.ToBoolean(strParam);
                                    break;
                                case supportRegistration_str:
                                    supportRegistration = Convert.ToBoolean(strParam);
                                    break;
                                case EnMediation:
                                    enableMediationServer = Convert.ToBoolean(strParam);
                                    break;
                                case EnMedHealthChecking:
                                    enableMediationServerHealthChecking = Convert.ToBoolean(strParam);
                                    break;
                                case regTransport_str:
                                    // Any integer is accepted, with no check against the two-entry
                                    // parameter array.
                                    regTransport = Convert.ToInt32(strParam);
                                    break;
                                case regPort_str:
                                    // Kept as text with no check that it is a number.
                                    regPort = strParam;
                                    break;
                                case Context:
                                    phoneContext = strParam;
                                    break;
                                case CalledPxDel:
                                    // Text that is not a number throws and ends the read; "2"
                                    // gives 2.
                                    calledPhonePrefixDelete = Convert.ToDecimal(strParam);
                                    break;
                                case CalledPxIns:
                                    calledPhonePrefixInsert = strParam;
                                    break;
                                case CallerPxDel:
                                    callerPhonePrefixDelete = Convert.ToDecimal(strParam);
                                    break;
                                case CallerPxIns:
                                    callerPhonePrefixInsert = strParam;
                                    break;
                                case CallerIdPxDel:
                                    callerIdPrefixDelete = Convert.ToDecimal(strParam);
                                    break;
                                case CallerIdPxIns:
                                    callerIdPrefixInsert = strParam;
                                    break;
                                // Stored as written; an empty value clears it, unlike the address
                                // field that follows.
                                case RegId:
                                    registerationId = strParam;
                                    break;
                                case RegIp:
                                    // An empty value fails validation, so this address can be set
                                    // from the file but not cleared by it.
                                    if (IsValidIPAddress(strParam))
                                    {
                                        registerationIPAddress = strParam;
                                    }
                                    else if (MCMSyslog != null)
                                    {
                                        MCMSyslog.Write(2, "ConfigurationData: ReadConfigFile: Invalid registeration IP address: " + strParam);
                                    }
                                    break;
                                case adConfig:
                                    adConfiguration = Convert.ToBoolean(strParam);
                                    // A later adQueryConfiguration line overrides the value
                                    // derived here, so line order in the file matters.
                                    if (adConfiguration)
                                    {
                                        adQueryConfiguration = 1;
                                    }
                                    else
                                    {
                                        adQueryConfiguration = 0;
                                    }
                                    break;
                                case adQueryConfig:
                                    // No range check; whatever integer is written replaces the
                                    // value derived from adConfiguration.
                                    adQueryConfiguration = Convert.ToInt32(strParam);
                                    break;
                                case tr87Auth:
                                    tr87Authorization = Convert.ToBoolean(strParam);
                                    break;
                                case clidNameFormatKey:
                                    // The integer is cast without a range check, so out-of-range
                                    // numbers become unnamed enum values.
                                    clidNameFormat = (CLIDFormat)Convert.ToInt32(strParam);
                                    break;
                                case adSync:
                                    // Its own try keeps a malformed time such as "abc" from
                                    // reaching the outer catch, so the lines after it are still
                                    // read.
                                    try
                                    {
                                        adSyncTime = TimeSpan.Parse(strParam);
                                    }
                                    catch (Exception)
                                    {
                                        adSyncTime = TimeSpan.Parse("3:00:00");
                                    }
                                    break;
                                case ldapDefaultSrv_Str:
                                    ldapDefaultSrv = Convert.ToBoolean(strParam);
                                    break;
                                case ldapEncryption_Str:
                                    ldapEncryption = Convert.ToBoolean(strParam);
                                    break;
                                case ldapSrvIPAddress_Str:
                                    if (IsValidIPAddress(strParam))
                                    {
                                        ldapSrvIPAddress = strParam;
                                    }
                                    else if (MCMSyslog != null)
                                    {
                                        MCMSyslog.Write(2, "ConfigurationData: ReadConfigFile: Invalid LDAP server IP address: " + strParam);
                                    }
                                    break;
                                case ldapSrvPort_Str:
                                    ldapSrvPort = strParam;
                                    break;
                                case ldapForceSubDomains_Str:
                                    ldapForceSubDomains = Convert.ToBoolean(strParam);
                                    break;
                                // Values 0 to 2 line up with the SPSMODE members, but any integer
                                // is stored.
                                case spsMode_str:
                                    spsMode = Convert.ToInt32(strParam);
                                    break;
                                case csType_str:
                                    csType = Convert.ToInt32(strParam);
                                    break;
                                case dialPlan_str:
                                    dialPlan = Convert.ToInt32(strParam);
                                    break;
                                case accessCode_str:
                                    accessCode = strParam;
                                    break;
                                // A value with no ";" makes IndexOf return -1, so Substring
                                // throws. A repeated pool name throws from Hashtable.Add. Either
                                // one ends the read through the outer catch.
                                case mediationPool_str:
                                    //Format should be DNS name--port as xxx;x, where x is a integer, either 0 for UDP or 1 for TLS,
                                    //ip address, status={true, false}, round robin mode. Sample xxx;1;10.10.8.1;10.10.8.2;true;1
                                    equalsign = strParam.IndexOf(";");
                                    strMediationName = strParam.Substring(0, equalsign);
                                    strMediationValue = strParam.Substring(equalsign + 1);
                                    mediationConfigTable.Add(strMediationName, strMediationValue);
                                    // The list and the table must hold the same names, because the
                                    // writer and updateMediationSipGWTable look up each listed
                                    // name in the table.
                                    mediationConfigTableSorted.Add(strMediationName);
                                    break;
                                case mediationTransport_str:
                                    mediationTransport = Convert.ToInt32(strParam);
                                    break;
                                case mediationPort_str:
                                    mediationPort = strParam;
                                    break;

                                case multipleCS_str:
                                    multipleCS = Convert.ToBoolean(strParam);
                                    break;

                                case multipleCSConfig_str:
                                    // Same split as mediationPool: "cs1;abc;def" stores key "cs1"
                                    // with value "abc;def".
                                    equalsign = strParam.IndexOf(";");
                                    multipleCSName = strParam.Substring(0, equalsign);
                                    multipleCSValue = strParam.Substring(equalsign + 1);
                                    multipleCSConfigTable.Add(multipleCSName, multipleCSValue);
                                    break;
                                case ocsAppCritical_str:
                                    ocsAppCritical = Convert.ToBoolean(strParam);
                                    break;
                                case defaultCodec_str:
                                    defaultCodec = Convert.ToInt32(strParam);
                                    break;
                                case remove100rel_str:
                                    remove100rel = Convert.ToBoolean(strParam);
                                    break;

                                case VoIPtable_str:
                                    // Assumes the value is at least two characters; "<a><b>"
                                    // becomes "a><b", split at index 1 into "a" and "b".
                                    strParam = strParam.Substring(1, strParam.Length - 2); // remove leading and trailing angle bracket
                                    // Only the first "><" splits, so the value may contain it:
                                    // "<a><b><c>" becomes "a><b><c", which gives key "a" and value
                                    // "b><c". That is also how WriteConfigFile's output reads
                                    // back.
                                    equalsign = strParam.IndexOf("><");
                                    // Greater than 0 rather than -1 so an empty key is skipped as
                                    // well.
                                    if(equalsign > 0)
                                        VoIP_ConfigTable.Add(strParam.Substring(0, equalsign), strParam.Substring(equalsign + 2));                
                                    break;
                                case RCCtable_str:
                                    strParam = strParam.Substring(1, strParam.Length - 2); // remove leading and trailing angle bracket
                                    equalsign = strParam.IndexOf("><");
                                    if(equalsign > 0)
                                        RCC_ConfigTable.Add(strParam.Substring(0, equalsign), strParam.Substring(equalsign + 2));                
                                    break;
                            }
                        }
                    }

                    // Read Log section from file (if present) until end of file
                    if (sr.ReadLine() == "[MCM Log]")
                    {
                        // The header is tested on the line right after the blank line or header
                        // mismatch that ended the previous step. If [MCM Log] is not there,
                        // LogLevel, LogSize and dnFilter keep their values.
                        while (!string.IsNullOrEmpty(strLine = sr.ReadLine()))
                        {
                            if ((equalsign = strLine.IndexOf("=")) == -1)
                            {
                                strToken = "";
                                strParam = "";
                            }
                            // Put the tokens and the parameters in separate strings 
                            else
                            {
                                strToken = strLine.Substring(0, equalsign);
                                strParam = strLine.Substring(equalsign + 1);
                            }
                            switch (strToken)
                            {
                                case LOG:
                                    // No range check; a value outside 0 to 3 is stored as is.
                                    LogLevel = Convert.ToInt32(strParam);
                                    break;
                                case SIZE:
                                    LogSize = Convert.ToInt32(strParam);
                                    break;
                                case FILTER:
                                    dnFilter = strParam;
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    // Not in a finally block, so an exception while parsing leaves the reader
                    // open.
                    sr.Close();
                }
                else // Configuration File Does Not Exist--Write it Out Now
                {
                    // Creates the file with the current defaults when neither the file nor an
                    // older copy exists.
                    WriteConfigFile();
                }
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so the caller cannot tell a partial
                // read from a full one.
                if (MCMSyslog != null)
                {
                    MCMSyslog.Write(2, "ConfigurationData: ReadConfigFile: Exception: " + e.Message + e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Rewrites the whole file from the current static values. Every key is written under the
        /// same name the reader's switch matches, and the log section comes after one blank line.
        /// </summary>
        public void WriteConfigFile()
        {
            // Same path as ReadConfigFile, so a write followed by a read round-trips these values.
            string strPath = SharedUtils.FileBesidePrograms("MCM.ini");
            StreamWriter sw = null;
            string strMediationParam = "";

            try
            {

                // Overwrite the existing file
                sw = new StreamWriter(strPath, false, System.Text.Encoding.ASCII);
                sw.WriteLine("[MCM Configuration]");
                // An empty value still produces a non-empty "key=" line, so no value can end the
                // reader's loop early.
                sw.WriteLine("primaryNRS=" + primaryNRS);
                sw.WriteLine("secondaryNRS=" + secondaryNRS);
                sw.WriteLine("nodeIP=" + nodeIP);
                // bool.ToString gives "True" or "False", which Convert.ToBoolean parses back.
                sw.WriteLine("enableSRS=" + enableSRS.ToString());
                sw.WriteLine("enableSPS=" + enableSPS.ToString());
                sw.WriteLine("enableDirect=" + enableDirect.ToString());
                sw.WriteLine("supportRegistration=" + supportRegistration.ToString());
                sw.WriteLine("enableMediation=" + enableMediationServer.ToString());
                sw.WriteLine("enableMedHealthChecking=" + enableMediationServerHealthChecking.ToString());
                sw.WriteLine("regTransport=" + regTransport.ToString());
                sw.WriteLine("regPort=" + regPort);
                sw.WriteLine("phoneContext=" + phoneContext);
                sw.WriteLine("calledPhonePrefixDelete=" + calledPhonePrefixDelete);
                sw.WriteLine("calledPhonePrefixInsert=" + calledPhonePrefixInsert);
                sw.WriteLine("callerPhonePrefixDelete=" + callerPhonePrefixDelete);
                sw.WriteLine("callerPhonePrefixInsert=" + callerPhonePrefixInsert);
                sw.WriteLine("callerIdPrefixDelete=" + callerIdPrefixDelete);
                sw.WriteLine("callerIdPrefixInsert=" + callerIdPrefixInsert);
                sw.WriteLine("registerationId=" + registerationId);
                sw.WriteLine("registerationIPAddress=" + registerationIPAddress);
                // adConfiguration is not written; only the query value is kept, and reading it
                // back restores the setting.
                sw.WriteLine("adQueryConfiguration=" + adQueryConfiguration);
                // TimeSpan.ToString gives "03:00:00" for the default, which TimeSpan.Parse reads
                // back.
                sw.WriteLine("adSyncTime=" + adSyncTime.ToString());
                sw.WriteLine("tr87Authorization=" + tr87Authorization);
                // Written as a number because ReadConfigFile parses it with Convert.ToInt32.
                sw.WriteLine("clidNameFormat=" + ((int)clidNameFormat).ToString("D"));
                sw.WriteLine("ldapEncryption=" + ldapEncryption);
                sw.WriteLine("ldapDefault=" + ldapDefaultSrv);
                sw.WriteLine("ldapIPAddress=" + ldapSrvIPAddress);
                sw.WriteLine("ldapPort=" + ldapSrvPort);
                sw.WriteLine("ldapForceSubDomains=" + ldapForceSubDomains);
                sw.WriteLine("spsMode=" + spsMode);
                sw.WriteLine("csType=" + csType);
                sw.WriteLine("dialPlan=" + dialPlan);
                sw.WriteLine("accessCode=" + accessCode);
                sw.WriteLine("enableMultipleCallServers=" + multipleCS.ToString());
                
                sw.WriteLine("mediationTransport=" + mediationTransport.ToString());
                sw.WriteLine("mediationPort=" + mediationPort);

                sw.WriteLine("ocsAppCritical=" + ocsAppCritical.ToString());
                sw.WriteLine("defaultCodec=" + defaultCodec.ToString());
                sw.WriteLine("remove100rel=" + remove100rel.ToString());

                //write out mediationConfigTable to configuration file.
                //This is to keep the state of the mediation pool.
                foreach (string key in mediationConfigTableSorted)
                {
                    // Walking the ordered list keeps pool lines in the order they were read. Each
                    // line is rebuilt as "mediationPool=name;rest" to match the reader's split at
                    // the first ";".
                    strMediationParam = (string)mediationConfigTable[key];
                    sw.WriteLine("mediationPool=" + key + ";" + strMediationParam);
                }

                //write multipleCSconfiguration key info

                string multipleCSParam = "";
                
                // Written in the Dictionary's enumeration order. The reader does not depend on the
                // order of these lines.
                foreach (string key in multipleCSConfigTable.Keys)
                {
                    multipleCSParam = multipleCSConfigTable[key];
                    sw.WriteLine("multipleCSconfiguration=" + key + ";" + multipleCSParam); 

                }

                // Hashtable order, so these lines may appear in a different order than in the file
                // they were read from; each line still reads back to the same key and value.
                foreach (String key in VoIP_ConfigTable.Keys)
                {
                    strMediationParam = (string)VoIP_ConfigTable[key];
                    sw.WriteLine("VoIP_replace=<" + key + "><" + strMediationParam + ">");
                }

                foreach (String key in RCC_ConfigTable.Keys)
                {
                    strMediationParam = (string)RCC_ConfigTable[key];
                    sw.WriteLine("RCC_replace=<" + key + "><" + strMediationParam + ">");
                }


                // Write Log Information
                sw.WriteLine("");
                sw.WriteLine("[MCM Log]");
                sw.WriteLine("logLevel=" + LogLevel.ToString());
                sw.WriteLine("logSize=" + LogSize.ToString());
                sw.WriteLine("dnFilter=" + dnFilter);

               
                // A trailing blank line, like end of file, ends the reader's log loop.
                sw.WriteLine("");
                sw.Close();
            }
            catch (Exception e)
            {
                // The file was already truncated when the writer opened, so after a failure it
                // holds only what was written before it. Closing here releases the file.
                if (MCMSyslog != null)
                {
                    MCMSyslog.Write(2, "ConfigurationData: WriteConfigFile: Exception: " + e.Message + e.StackTrace);
                }
                if (sw != null)
                {
                    sw.Close();
                }
            }
        }

        /// <summary>
        /// Every pool restarts round robin at position 0.
        /// </summary>
        public void updateMediationRoundRobinTable()
        {
            // Keys come straight from mediationConfigTable, so call this after ReadConfigFile for
            // the positions to match the current pools.
            int startPosition;

            mediationRoundRobinTable.Clear();

            foreach (string key in mediationConfigTable.Keys)
            {
                startPosition = 0;
                mediationRoundRobinTable.Add(key, startPosition);
            }
        }

        /// <summary>
        /// Every distinct address is marked up, and an address shared by several pools appears
        /// once.
        /// </summary>
        public void updateMediationStatusTable()
        {
            // Takes addresses from every pool in mediationConfigTable into one flat table, so a
            // status is kept per address and not per pool.
            string[] mediationParameters = new string[0];
            String ipAddress = "";
            int poolSize = 0;  

            mediationStatusTable.Clear();

            foreach (string key in mediationConfigTable.Keys)
            {
                mediationParameters = ((string)mediationConfigTable[key]).Split(';');
                poolSize = Convert.ToInt32(mediationParameters[1]);
                // A count of 0 or less adds nothing. A non-numeric count throws FormatException,
                // and a count larger than the fields present throws IndexOutOfRangeException;
                // neither is caught in this method.
                if (poolSize > 0)
                {
                    for (int i = 0; i < poolSize; i++)
                    {
                        ipAddress = mediationParameters[i + 2];
                        // Empty fields, as from ";;", are skipped but still count toward the pool
                        // size.
                        if (ipAddress != null && ipAddress != "" && !mediationStatusTable.ContainsKey(ipAddress))
                        {
                            mediationStatusTable.Add(ipAddress, true);
                        }
                    }
                }

            }
        }

        public void updateMediationSipGWTable()
        {
            string[] mediationParameters = new string[0];
            String ipAddress = "";
            int poolSize = 0;
         

            mediationSipGWTable.Clear();

            // Walking the ordered list puts the pool names in each entry in file order; this
            // method splits each value the same way as updateMediationStatusTable.
            foreach (string key in mediationConfigTableSorted)
            {
                mediationParameters = ((string)mediationConfigTable[key]).Split(';');
                poolSize = Convert.ToInt32(mediationParameters[1]);
                if (poolSize > 0)
                {
                    for (int i = 0; i < poolSize; i++)
                    {
                        ipAddress = mediationParameters[i + 2];
                        if (ipAddress != null && ipAddress != "")
                        {
                            // Pool names are cut at the first "/", so "poolA/x" is stored as
                            // "poolA".
                            int slashIndex = key.IndexOf('/');

                            string tempPoolName = slashIndex == -1 ? key : key.Substring(0, slashIndex);
                            
                            if (!mediationSipGWTable.ContainsKey(ipAddress))
                            {
                                // Delimited with ";" on both sides so a caller can test membership
                                // with ";name;"; an address in poolA and poolB gives
                                // ";poolA;poolB;".
                                mediationSipGWTable.Add(ipAddress, ';' + tempPoolName + ';');
                            }
                            else
                            {
                                // Nothing removes duplicates within one pool, so a pool that lists
                                // the same address twice gives ";poolA;poolA;".
                                mediationSipGWTable[ipAddress] = mediationSipGWTable[ipAddress] + tempPoolName + ';';
                            }
                        }

                    }
                }

            }
        }

		public static bool IsValidIPAddress(string addr)
		{
			Regex ipv4Format = new Regex("(?:25[0-4]|2[0-4][0-9]|1[0-9][0-9]|[1-9][0-9]?)\\.(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\\.){2}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)");

			// Null is caught here, before Trim would throw on it.
			if (string.IsNullOrEmpty(addr))
			{
				return false;
			}
			addr = addr.Trim();

			Match match = ipv4Format.Match(addr);
			// Requires a full-length match because Match alone would accept an address embedded in
			// longer text.
			if (match.Success && match.Length == addr.Length)
			{
				return true;
			}

			return false;
		}

    }
}
