/*
 * Supplies a per-date DSI value to EasyLanguage studies from yearly CSV files kept under the
 * user's roaming AppData folder, and keeps those files in sync with a remote service. The public
 * entry points record the calling study object, resolve its symbol through the downloaded symbol
 * map and load the JSON config once. They then read a value from disk, while a background task
 * refreshes config, symbol map and DSI records in that order. All state is static and shared by
 * every caller in the process, and the m_updCount flag keeps to one the number of refreshes
 * running at a time. Web calls append a daily token, and access is cached for 24 hours by
 * isAllowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net;
using System.Text;
using System.Threading.Tasks;

using TSKITLib;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Timers;
using System.Runtime.CompilerServices;

namespace JB_TradeStation_DSI
{
    public class JB_TradeStation_DSI
    {

        /// <summary>
        /// Every file the class reads or writes lives under this roaming AppData folder. DSI data
        /// goes into DSI\&lt;symbol&gt;\&lt;year&gt;.csv, the ".updated" file holds the newest
        /// synced date as yyyyMMdd, and ".symbols" holds the symbol map.
        /// </summary>
        private static readonly string m_dataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\JB_TradeStation";
        private static readonly string m_configFile = m_dataFolder + @"\JB_TradeStation_DSI.json";
        private static readonly string m_logFile = m_dataFolder + @"\JB_TradeStation_DSI.log";
        private static readonly string m_updatedFile = m_dataFolder + @"\.updated";
        private static readonly string m_symbolsFile = m_dataFolder + @"\.symbols";

        /// <summary>
        /// These are in-memory caches filled lazily. An empty string means "not loaded yet", so
        /// initDSI and getIP retry until a non-empty value is stored.
        /// </summary>
        private static string m_jsonConfig = "";
        private static string m_dsiSymbol = "";
        private static string m_ipAddress = "";
        private static string m_authToken = "";

        /// <summary>
        /// These are default endpoints, used when the config has no entry for a key or none of its
        /// listed URLs responds (see getConfigURL).
        /// </summary>
        private static string m_url_Auth = "https://dsi-service.example/jb/dsi/login";
        private static string m_url_Config = "https://dsi-service.example/jb/dsi/config.json";
        private static string m_url_Ping = "https://dsi-service.example/ip";
        private static string m_url_Sync = "https://dsi-service.example/jb/dsi/sync";
        private static string m_url_Symbols = "https://dsi-service.example/jb/dsi/symbols";
        private static string m_url_Updated = "https://dsi-service.example/jb/dsi/updated";

        /// <summary>
        /// Authorization state in ticks. A value of 0 means unknown, a positive value means allowed
        /// until that time, and a negative value means blocked until its absolute value.
        /// </summary>
        private static long m_authDateTime = 0;
        private static int m_TSCustomerID = 0;
        /// <summary>
        /// Both hold dates as yyyyMMdd integers, for example 20240115. A value of 0 means no date
        /// is known yet.
        /// </summary>
        private static int m_localUpdated = 0;
        private static int m_serverUpdated = 0;

        /// <summary>
        /// Counts getDSI calls across the whole process, so only the very first call starts a
        /// background update.
        /// </summary>
        private static int m_barCount = 0;
        /// <summary>
        /// A 0/1 flag set atomically in asyncUpdate. A non-zero value means an update is running
        /// and blocks another one from starting.
        /// </summary>
        private static int m_updCount = 0;
        private static IEasyLanguageObject m_elObj = null;
        /// <summary>
        /// A single shared client is reused for every string download.
        /// </summary>
        private static readonly HttpClient m_httpClient = new HttpClient();

        /// <summary>
        /// Called per bar by a study. elDate is an EasyLanguage date such as 1240115, which readDSI
        /// turns into 20240115. The call returns 0 when no value is stored or a read fails.
        /// </summary>
        public static double getDSI(IEasyLanguageObject elObj, string symbol, int elDate)
        {
            double dsiValue = 0;
            
            // Runs on every call so that m_dsiSymbol follows the symbol of the current study
            // before readDSI uses it.
            initDSI(elObj, symbol);

            m_barCount++;
            try
            {
                // Only the first bar of the process starts a refresh. Later bars read whatever is
                // already on disk.
                if ((m_barCount == 1) && !isUpdating())
                {
                    Task updateTask = new Task(asyncUpdate);
                    updateTask.Start();
                }
            }
            catch (Exception ex)
            {
                logFile(String.Format("getDSI({0}, {1}) -> asyncUpdate", symbol, elDate), ex);
            }

            try
            {
                dsiValue = readDSI(symbol, elDate);
            }
            catch (Exception ex)
            {
                logFile(String.Format("getDSI({0}, {1})", symbol, elDate), ex);
            }
            return dsiValue;
        }

        /// <summary>
        /// Forces a background refresh. It returns 1 if one was already running, in which case none
        /// is started, and 0 otherwise.
        /// </summary>
        public static double updDSI(IEasyLanguageObject elObj, string symbol, int elDate)
        {
            int updateStatus = isUpdating() ? 1 : 0;
            try
            {
                if (!isUpdating())
                {
                    initDSI(elObj, symbol);

                    Task updateTask = new Task(asyncUpdate);
                    updateTask.Start();
                }
            }
            catch (Exception ex)
            {
                logFile(String.Format("updDSI({0}, {1})", symbol, elDate), ex);
            }
            return updateStatus;
        }

        /// <summary>
        /// Returns the current cached auth token only when the recorded platform customer ID equals
        /// this fixed value, and an empty string otherwise. The ID is checked before initDSI, so a
        /// first call in a fresh process sees 0 and returns an empty string.
        /// </summary>
        public static string dbgDSI(IEasyLanguageObject elObj, string symbol, int elDate)
        {
            string msgDSI = "";
            try
            {
                if (m_TSCustomerID == 3503221)
                {
                    initDSI(elObj, symbol);
                    msgDSI = m_authToken;
                }    
            }
            catch (Exception ex)
            {
                logFile(String.Format("dbgDSI({0}, {1})", symbol, elDate), ex);
            }
            return msgDSI;
        }

        /// <summary>
        /// Passing an empty symbol makes getDSISymbol return immediately, so only the customer ID
        /// and config get initialized.
        /// </summary>
        public static bool isAuthorized(IEasyLanguageObject elObj)
        {
            initDSI(elObj, "");
            return isAllowed();
        }

        /// <summary>
        /// The customer ID is captured once. The symbol is re-resolved on every call, and config is
        /// read from disk until a non-empty value is loaded.
        /// </summary>
        private static void initDSI(IEasyLanguageObject elObj, string elSymbol)
        {
            m_elObj = elObj;

            if (m_TSCustomerID == 0)
            {
                m_TSCustomerID = elObj.Platform.CustomerID;
            }

            try
            {
                m_dsiSymbol = getDSISymbol(elSymbol);
            }
            catch (Exception ex)
            {
                logFile(String.Format("initDSI({0}) -> getDSISymbol() -> {1}", elSymbol, m_dsiSymbol), ex);
            }
            
            try
            {
                if (m_jsonConfig == "")
                {
                    m_jsonConfig = getConfig();
                }
            }
            catch (Exception ex)
            {
                logFile(String.Format("initDSI({0}) -> getConfig()", elSymbol), ex);
            }

        }

        /// <summary>
        /// The server is queried again only when the state is unknown or the cached window has
        /// expired. Abs() makes the expiry test work for both allowed (positive) and blocked
        /// (negative) values.
        /// </summary>
        public static bool isAllowed()
        {
            if ((m_authDateTime == 0) || (DateTime.UtcNow.Ticks > Math.Abs(m_authDateTime)))
            {
                try
                {
                    string configURL = getConfigURL("auth", m_url_Auth);
                    string resp = fetchURL(configURL, true);
                    // A reply of "1" allows access for 24 hours and "0" blocks it for 24 hours.
                    // Any other reply, including the empty string fetchURL returns on failure,
                    // resets the state to unknown so the next call asks again.
                    if (resp.Equals("1"))
                    {
                        m_authDateTime = DateTime.UtcNow.AddHours(24).Ticks;
                    }
                    else if (resp.Equals("0"))
                    {
                        m_authDateTime = -DateTime.UtcNow.AddHours(24).Ticks;
                    }
                    else
                    {
                        m_authDateTime = 0;
                    }
                }
                catch (Exception ex)
                {
                    // An exception leaves the cached state as it was. The log shows the current
                    // decision and its expiry in local format.
                    string auth = (m_authDateTime > 0) ? "Allowed" : "Blocked";
                    string until = (m_authDateTime.Equals(0)) ? "" : new DateTime(Math.Abs(m_authDateTime)).ToString("yyyyMMdd hh:mm tt");
                    logFile(String.Format("isAllowed({0}[{1}])", auth, until), ex);
                }
            }
            return (m_authDateTime > 0);
        }

        /// <summary>
        /// Returns the cached address when there is one. Otherwise it fetches one from the external
        /// or internal source and caches it. If the result is not an IPv4 address, the cache is
        /// cleared and the other source is tried recursively.
        /// </summary>
        private static string getIP(bool external)
        {
            string curIP = m_ipAddress.Trim();
            try
            {
                if (curIP.Equals(""))
                {
                    if (external)
                    {
                        string configURL = getConfigURL("ip", "https://api.ipify.org/");
                        curIP = fetchURL(configURL, false);
                    }
                    else
                    {
                        string ping = getConfigURL("ping", m_url_Ping);
                        curIP = fetchURL(ping, false);
                    }
                    m_ipAddress = curIP;
                }
                if (!testIPAddress(curIP))
                {
                    m_ipAddress = "";
                    curIP = getIP(!external);
                }
            }
            catch (Exception ex)
            {
                logFile(String.Format("getIP({0}) -> {1}", external ? "external" : "internal", curIP), ex);
            }
            return curIP;
        }

        /// <summary>
        /// Only a parseable IPv4 address passes. IPv6 and unparseable strings return false.
        /// </summary>
        private static bool testIPAddress(string ip)
        {
            try
            {
                IPAddress address;
                if (IPAddress.TryParse(ip, out address))
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                        return true;
            }
            catch (Exception ex)
            {
                logFile(String.Format("testIPAddress({0})", ip), ex);
            }
            return false;
        }

        /// <summary>
        /// Decides whether local DSI data is current. With checkServer it compares the local date
        /// with the server's newest date. Otherwise it uses local time rules: false when there is
        /// no local date, when the ".updated" file is older than 12 hours (48 on Sunday, 72 on
        /// Monday UTC), or when the local date is too many days back.
        /// </summary>
        private static bool isLocalUpdated(bool checkServer)
        {
            try
            {
                int localLastUpdate = getLocalLastUpdate();
                if (localLastUpdate == 0)
                {
                    return false;
                }

                if (checkServer)
                {
                    int serverLastUpdate = getServerLastUpdate();
                    return ((localLastUpdate == serverLastUpdate));
                }
                else
                {
                    DateTime lastModified = File.GetLastWriteTime(m_updatedFile).AddHours(12);
                    // convertToDateTime returns null for a malformed date.
                    // Convert.ToDateTime(null) then gives DateTime.MinValue, which makes
                    // marketClosedDays huge and forces an update.
                    DateTime localDate = Convert.ToDateTime(convertToDateTime(localLastUpdate));
                    // Rounded absolute day difference. For example, on a Monday with a local date
                    // of the previous Friday, the gap is about 3 days, which passes because Monday
                    // allows 3.
                    int marketClosedDays = Convert.ToInt32(Math.Abs((DateTime.UtcNow - localDate).TotalDays));
                    int allowedClosedDays = 1; 

                    if (DateTime.UtcNow.DayOfWeek == DayOfWeek.Sunday)
                    {
                        allowedClosedDays = 2;
                        lastModified = File.GetLastWriteTime(m_updatedFile).AddHours(48);
                    }
                    else if (DateTime.UtcNow.DayOfWeek == DayOfWeek.Monday)
                    {
                        allowedClosedDays = 3;
                        lastModified = File.GetLastWriteTime(m_updatedFile).AddHours(72);
                    }

                    if ((DateTime.Now.Ticks > lastModified.Ticks) || (marketClosedDays > allowedClosedDays))
                    {
                        return false;
                    }

                    System.DayOfWeek weekDay = DateTime.UtcNow.DayOfWeek;
                    switch (weekDay)
                    {
                        case DayOfWeek.Monday:
                        case DayOfWeek.Tuesday:
                        case DayOfWeek.Wednesday:
                        case DayOfWeek.Thursday:
                        case DayOfWeek.Friday:
                            // After 21:00 UTC on a weekday, the current day's value is expected. A
                            // local date earlier than today's UTC date then counts as stale.
                            if (Convert.ToInt32(DateTime.UtcNow.ToString("HH")) >= 21)
                            {
                                if (localLastUpdate < Convert.ToInt32(DateTime.UtcNow.ToString("yyyyMMdd")))
                                {
                                    return false;
                                }
                            }
                            break;
                    }
                }

            }
            catch (Exception ex)
            {
                logFile(String.Format("isLocalUpdated({0})", checkServer ? "checkServer" : ""), ex);
            }

            // Reached when no rule marked the data stale, and also after any exception, so errors
            // count as up to date.
            return true;
        }

        /// <summary>
        /// Returns the cached server date. The server is asked only when nothing is cached yet or
        /// it is a weekday at or after 21:00 UTC. A failed or empty reply stores 0.
        /// </summary>
        private static int getServerLastUpdate()
        {
            // Default of 24 means a failure to read the hour still counts as "after 21:00" on
            // weekdays and triggers a fetch.
            int hour = 24;
            string serverLastUpdated = "";
            bool getLastUpdated = false;

            try
            {
                hour = Convert.ToInt32(DateTime.UtcNow.ToString("HH"));
            }
            catch (Exception ex)
            {
                logFile("getServerLastUpdate() -> UTC(HH)", ex);
            }
            
            try
            {
                if (m_serverUpdated == 0)
                {
                    getLastUpdated = true;
                }
                System.DayOfWeek weekDay = DateTime.UtcNow.DayOfWeek;
                switch (weekDay)
                {
                    case DayOfWeek.Monday:
                    case DayOfWeek.Tuesday:
                    case DayOfWeek.Wednesday:
                    case DayOfWeek.Thursday:
                    case DayOfWeek.Friday:
                        if (hour >= 21)
                        {
                             getLastUpdated = true;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                logFile("getServerLastUpdate()", ex);
            }

            try
            {
                if (getLastUpdated)
                {
                    string configURL = getConfigURL("updated", m_url_Updated);
                    serverLastUpdated = fetchURL(configURL, true);
                    m_serverUpdated = (serverLastUpdated.Trim().Length>0) ? Convert.ToInt32(serverLastUpdated.Trim()) : 0;
                }
            }
            catch (Exception ex)
            {
                logFile(String.Format("getServerLastUpdate({0})", serverLastUpdated), ex);
            }

            return m_serverUpdated;
        }

        /// <summary>
        /// Reads the newest synced date from ".updated". When that file is missing, it is rebuilt
        /// from the newest year file under DSI\SP.
        /// </summary>
        private static int getLocalLastUpdate()
        {
            try
            {
                if (File.Exists(m_updatedFile))
                {
                    string readUpdated = readFile(m_updatedFile);
                    m_localUpdated = (readUpdated.Trim().Length>0 ? Convert.ToInt32(readUpdated.Trim()) : 0);
                }
                else
                {
                    int curYear = Convert.ToInt32(DateTime.Now.ToString("yyyy"));
                    string lastKnownFile = ""; 
                    while (!File.Exists(lastKnownFile) && (curYear >= 1900))
                    {
                        lastKnownFile = m_dataFolder + @"\DSI\SP\" + curYear.ToString() + ".csv";
                        curYear--;
                    }

                    int lastKnownDate = 0;
                    IDictionary<int, double> lastKnownDSIDict = readKeyValueCSV(lastKnownFile);
                    // Picks the largest date whose value is positive. Rows with zero or negative
                    // values are ignored.
                    foreach (KeyValuePair<int, double> kvp in lastKnownDSIDict)
                    {
                        if (kvp.Key > lastKnownDate)
                        {
                            if (kvp.Value > 0)
                            {
                                lastKnownDate = kvp.Key;
                            }
                        }
                    }
                    // With no usable row, m_localUpdated keeps its previous value and no file is
                    // written.
                    if (lastKnownDate > 0)
                    {
                        m_localUpdated = lastKnownDate;
                        writeFile(m_updatedFile, m_localUpdated.ToString(), false);
                    }

                }
            }
            catch (Exception ex)
            {
                logFile("getLocalLastUpdate()", ex);
            }
            return m_localUpdated;
        }

        /// <summary>
        /// Returns the JSON array stored under configKey, or null when the key is absent or the
        /// config cannot be parsed.
        /// </summary>
        private static JArray getConfigValue(string configKey)
        {
            JArray configValue = null;
            try 
            {
                JObject configObj = JObject.Parse(m_jsonConfig);
                configValue = (JArray)configObj[configKey];
            }
            catch (Exception ex) 
            {
                logFile("getConfigValue(" + configKey + ")", ex);
            }
            return configValue;
        }

        /// <summary>
        /// The config maps each key to a list of candidate URLs, and the first working one is
        /// returned. For "ip" a URL works if its body is an IPv4 address, while for other keys
        /// pingURL must report it reachable. An empty config, a missing key (null array throws and
        /// is caught) or no working URL returns defaultValue.
        /// </summary>
        private static string getConfigURL(string configKey, string defaultValue)
        {
            try
            {
                if (!m_jsonConfig.Equals(""))
                {
                    JObject configObj = JObject.Parse(m_jsonConfig);
                    JArray configValues = (JArray)configObj[configKey];

                    if (configKey == "ip")
                    {
                        foreach (string curValue in configValues)
                        {
                            string ipAddress = fetchURL(curValue, false);
                            if (testIPAddress(ipAddress))
                            {
                                return curValue;
                            }
                        }
                    }
                    else
                    {
                        foreach (string curValue in configValues)
                        {
                            bool online = pingURL(curValue, true);
                            if (online)
                            {
                                return curValue;
                            }
                        }
                    }
                }
  
            }
            catch (Exception ex)
            {
                logFile(String.Format("getConfigURL({0}, {1})", configKey, defaultValue ), ex);
            }
            return defaultValue;
        }

        /// <summary>
        /// Runs on a worker task. When access is allowed and no other update holds the flag, it
        /// refreshes only if local data is stale. Config comes first so the symbol and sync steps
        /// resolve their URLs from the newest config.
        /// </summary>
        private static void asyncUpdate()
        {
            try
            {
                if (isAllowed())
                {
                    // Atomically switches the flag from 0 to 1. A caller that finds it already 1
                    // skips the whole update.
                    if (System.Threading.Interlocked.CompareExchange(ref m_updCount, 1, 0) == 0)
                    {
                        if (!isLocalUpdated(false))
                        {
                            updateConfigFile();

                            updateSymbolsFile();

                            updateDSIFiles();
                        }
                        // Released here on the normal path and in the catch below, so an exception
                        // cannot leave updates blocked.
                        m_updCount = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                m_updCount = 0;
                logFile("asyncUpdate()", ex);
            }
        }

        /// <summary>
        /// Re-downloads the config when the file is missing or more than 7 days old. Memory and
        /// disk are updated only when the download is non-empty and differs from the cached text.
        /// </summary>
        private static void updateConfigFile()
        {
            try
            {
                if ((!File.Exists(m_configFile)) || (DateTime.Now.Ticks > File.GetLastWriteTime(m_configFile).AddDays(7).Ticks))
                {
                    // Without a config file, the default URL is used directly, because candidate
                    // URLs come only from a config that is already loaded.
                    string cloudData = File.Exists(m_configFile) ? fetchURL(getConfigURL("config", m_url_Config), true) : fetchURL(m_url_Config, true);
                    if (cloudData.Length > 0)
                    {
                        if (!cloudData.Equals(m_jsonConfig))
                        {
                            m_jsonConfig = cloudData;
                            writeFile(m_configFile, cloudData, false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logFile("updateConfigFile()", ex);
            }
        }

        /// <summary>
        /// Same 7-day refresh rule as the config. When nothing is written, the file's timestamp is
        /// bumped to now, so the next attempt waits another 7 days.
        /// </summary>
        private static void updateSymbolsFile()
        {
            try
            {
                if ((!File.Exists(m_symbolsFile)) || (DateTime.Now.Ticks >= File.GetLastWriteTime(m_symbolsFile).AddDays(7).Ticks))
                {
                    string cloudData = File.Exists(m_symbolsFile) ? fetchURL(getConfigURL("symbols", m_url_Symbols), true) : fetchURL(m_url_Symbols, true);
                    if ((cloudData.Length > 0) && (!cloudData.Equals(m_jsonConfig)))
                    {
                        writeFile(m_symbolsFile, cloudData, false);
                    }
                    else
                    {
                        File.SetLastWriteTime(m_symbolsFile, DateTime.Now);
                    }
                }
            }
            catch (Exception ex)
            {
                logFile("updateSymbolsFile()", ex);
            }
        }

        /// <summary>
        /// Pulls records newer than the local date, writes each into its year file and then
        /// advances ".updated" to the newest date seen.
        /// </summary>
        private static void updateDSIFiles()
        {
            try
            {
                if (!isLocalUpdated(true))
                {
                    string syncConfigURL = getConfigURL("sync", m_url_Sync);
                    // Sends the local yyyyMMdd as "last". A value of 0 is sent when no local date
                    // is known.
                    string cloudData = fetchURL(syncConfigURL + "?last=" + getLocalLastUpdate().ToString(), true);
                    string[] cloudRecords = cloudData.Split('\n');
                    int updatedValue = 0;
                    foreach (string dataRecord in cloudRecords)
                    {
                        // Each record is "<symbol><yyyyMMdd>,<value>". Lines without a comma, such
                        // as the trailing empty line, are skipped.
                        if (dataRecord.Contains(","))
                        {
                            string[] dataKeyValue = dataRecord.Split(',');
                            string dataKey = dataKeyValue[0];
                            double dataValue = Convert.ToDouble(dataKeyValue[1]);
                            // The last 8 characters of the key are the date. For example, "SP
                            // 20240115,1.5" gives date 20240115, symbol "SP" and value 1.5.
                            int dataDate = Convert.ToInt32(dataKey.Substring(dataKey.Length - 8));
                            // Removes the date digits from the key and trims the rest to leave the
                            // symbol.
                            string dataSymbol = dataKey.Replace(dataDate.ToString(), "").Trim();

                            // writeDSI statuses: 2 means a new file, 1 means appended, 0 means the
                            // same value already exists, -2 means a different value already exists
                            // and was kept, and -1 means an error.
                            int updateStatus = writeDSI(dataSymbol, dataDate, dataValue);
                            if (updateStatus == -1)
                            {
                                logFile(String.Format("updateDSIFiles({0}, {1}, {2}) - ERROR: {3}", dataSymbol, dataDate, dataValue, dataRecord), null);
                            }
                            else if (updateStatus == -2)
                            {
                                logFile(String.Format("updateDSIFiles({0}, {1}, {2}) - DUP_!MATCH: {3}", dataSymbol, dataDate, dataValue, dataRecord), null);
                            }
                            // The newest date counts even when its write failed. A parse error in
                            // any record ends the loop through the outer catch before ".updated"
                            // is advanced.
                            if (dataDate>updatedValue) {
                                updatedValue = dataDate;
                            }
                        }
                    }

                    if (updatedValue > 0)
                    {
                        m_localUpdated = updatedValue;
                        writeFile(m_updatedFile, m_localUpdated.ToString(), false);
                    }
                }
            }
            catch (Exception ex)
            {
                logFile("updateDSIFiles()", ex);
            }
        }

        private static bool updateELVariable(string symbol, int date, double dsi)
        {
            if (m_dsiSymbol == getDSISymbol(symbol))
            {
            }
             return true;
        }

        /// <summary>
        /// Reports whether the update flag is currently held.
        /// </summary>
        private static bool isUpdating()
        {
            try
            {
                if (m_updCount > 0)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                logFile(String.Format("isUpdating({0})", m_updCount), ex);
            }
            return false;
        }
   
        /// <summary>
        /// Appends the daily token as a query parameter when asked, forces TLS 1.1/1.2 for the
        /// process-wide ServicePointManager, and downloads the body as a string.
        /// </summary>
        async private static Task<string> getWebResponse(string url, bool tokenize)
        {
            Uri _uri = null;
            string safeURL = url;

            try
            {
                if (tokenize)
                {
                    string token = getAuthToken();
                    url = (url.Contains("?")) ? (url + "&token=" + token) : (url + "?token=" + token);
                }

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                _uri = new Uri(url); 
            }
            catch (AggregateException ae)
            {
                foreach (Exception ex in ae.InnerExceptions)
                {
                    logFile(String.Format("getWebResponse({0}, {1})", safeURL, tokenize ? "true" : "false"), ex);
                }
            }
            return await m_httpClient.GetStringAsync(_uri);
        }

        /// <summary>
        /// Blocks on the async download. Failures reach this point wrapped in an
        /// AggregateException; each inner error is logged and an empty string is returned.
        /// </summary>
        private static string fetchURL(string url, bool tokenize)
        {
            string webData = "";
            try
            {
                Task<string> getData = getWebResponse(url, tokenize);
                webData = getData.Result;
            }
            catch (AggregateException ae)
            {
                foreach (Exception ex in ae.InnerExceptions)
                {
                    logFile(String.Format("fetchURL({0}, {1})", url, tokenize ? "true" : "false"), ex);
                }
            }
            return webData;
        }

        /// <summary>
        /// Probes a URL with a single request that does not follow redirects and has 3-second
        /// timeouts.
        /// </summary>
        private static bool pingURL(string url, bool tokenize)
        {
            bool validURL = false;
            string safeURL = url;
            HttpWebResponse resp = null;
            try
            {
                if (tokenize)
                {
                    string token = getAuthToken();
                    url = (url.Contains("?")) ? (url + "&token=" + token) : (url + "?token=" + token);
                }

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                HttpWebRequest req = WebRequest.Create(url) as HttpWebRequest;
                req.AllowAutoRedirect = false;
                req.Timeout = 3000;  //3 seconds timeout
                req.ReadWriteTimeout = 3000;  //3 second read-write timeout
                resp = req.GetResponse() as HttpWebResponse;

                // Evaluates to true for 200, 401 or 404 responses and false for every other
                // status.
                validURL = !((resp.StatusCode != HttpStatusCode.OK) && (resp.StatusCode != HttpStatusCode.Unauthorized)) || (resp.StatusCode == HttpStatusCode.NotFound);
            }
            catch (WebException ex)
            {
                // Error statuses arrive as a WebException that still carries the response. They
                // are judged by the same rule, while transport failures with no response yield
                // false.
                resp = ex.Response as HttpWebResponse;
                if (resp == null)
                {
                    validURL = false;
                    logFile(String.Format("pingURL({0}, {1})", safeURL, tokenize ? "true" : "false"), ex);
                }
                else
                { 
                    validURL = !((resp.StatusCode != HttpStatusCode.OK) && (resp.StatusCode != HttpStatusCode.Unauthorized)) || (resp.StatusCode == HttpStatusCode.NotFound);
                    logFile(String.Format("HTTP: {0} - pingURL({1}, {2})", resp.StatusCode.ToString(), safeURL, tokenize ? "true" : "false"), ex);
                }
            }
            finally
            {
                if (resp != null)
                {
                    // Closes the response on every path, including error responses taken from the
                    // exception.
                    resp.Close();
                }
            }
            return validURL;
        }

        /// <summary>
        /// Builds the daily token: an MD5 hex digest of salt + customer ID + local yyyyMMdd,
        /// lowercased, prefixed with "&lt;ID&gt;|", Base64-encoded and then URL-escaped. The token
        /// changes at local midnight. On failure the previously cached token is returned.
        /// </summary>
        private static string getAuthToken()
        {
            string token = m_authToken;

            try
            {
                // Decode Salt
                string salt = Encoding.UTF8.GetString(Convert.FromBase64String("A192CHMANXpCUE59B1oMDwddQ3IJCG4QFwQOcFxTKx8cGwIiHxUMJwIVbwAEHh0EU1AC"));
                string requestTime = "";
                string dayToken = salt + m_TSCustomerID.ToString() + requestTime + DateTime.Now.ToString("yyyyMMdd");

                byte[] temtok = Encoding.UTF8.GetBytes(dayToken);
                byte[] hashtok = MD5.Create().ComputeHash(temtok);
                StringBuilder sBuilder = new StringBuilder();

                for (int i = 0; i < hashtok.Length; i++)
                {
                    sBuilder.Append(hashtok[i].ToString("X2"));
                }

                string baseToken = Convert.ToBase64String(Encoding.UTF8.GetBytes(m_TSCustomerID.ToString() + "|" + sBuilder.ToString().ToLower()));
                token = Uri.EscapeDataString(baseToken);

                m_authToken = token;
            }
            catch (Exception ex)
            {
                logFile("getAuthToken()", ex);
            }

            return token;
        }

        /// <summary>
        /// Turns an 8-digit yyyyMMdd integer into a date. It returns null for values ≤ 0 or invalid
        /// dates such as 20240230, which throw and are logged.
        /// </summary>
        private static Nullable<DateTime> convertToDateTime(int date)
        {
            Nullable<DateTime> _dateTime = null;

            int year = 0, month = 0, day = 0;
            try
            {
                if (date > 0)
                {
                    year = Convert.ToInt32(date.ToString().Substring(0, 4));
                    month = Convert.ToInt32(date.ToString().Substring(4, 2));
                    day = Convert.ToInt32(date.ToString().Substring(6, 2));
                    _dateTime = new DateTime(year, month, day);
                }
            }
            catch (Exception ex)
            {
                logFile(String.Format("convertToDateTime({0} => {1}.{2}.{3})", date, year, month, day), ex);
            }

            return _dateTime;
        }

        /// <summary>
        /// Treats elObj[0] as a day count from 1900-01-01 offset by 2 days. For example, a value of
        /// 2 gives 19000101.
        /// </summary>
        private static int getStandardDate(IEasyLanguageObject elObj)
        {
            DateTime calendarDate = new DateTime(1900, 1, 1, 0, 0, 0);
            calendarDate = calendarDate.AddHours(((elObj[0] * 24) - 48));
            return Convert.ToInt32(calendarDate.ToString("yyyyMMdd"));
        }

        /// <summary>
        /// Converts an EasyLanguage date into yyyyMMdd. For 1240115, the month and day are "0115"
        /// and the year is 2024, giving 20240115.
        /// </summary>
        private static int convertELDate(int elDate)
        {
            string curDate = elDate.ToString();
            string rightDate = curDate.Substring(curDate.Length - 4);
            string leftDate = getELYear(elDate).ToString();
            return Convert.ToInt32(leftDate + rightDate);
        }

        /// <summary>
        /// Seven digits carry a three-digit year offset (124 → 2024), and six digits carry a
        /// two-digit one (990115 → 1999).
        /// </summary>
        private static int getELYear(int elDate)
        {
            string curDate = elDate.ToString();
            string leftDate;

            if (curDate.Length > 6)
            {
                leftDate = (1900 + Convert.ToInt32(curDate.Substring(0, 3))).ToString();
            }
            else
            {
                leftDate = (1900 + Convert.ToInt32(curDate.Substring(0, 2))).ToString();
            }

            return Convert.ToInt32(leftDate);
        }

        /// <summary>
        /// The inverse of convertELDate. For 20240115, 2024 − 1900 = 124 followed by "0115" gives
        /// 1240115.
        /// </summary>
        private static int getELDate(int date)
        {
            int leftNum = Convert.ToInt32(date.ToString().Substring(0, 4)) - 1900;
            string rightNum = date.ToString().Substring(4, 4);
            return Convert.ToInt32(leftNum.ToString() + rightNum);
        }

        /// <summary>
        /// Maps a study symbol to its DSI symbol using the ".symbols" file. Lines there have the
        /// form "from,to" and are compared in upper case. The file is read on every call, later
        /// duplicate keys overwrite earlier ones, and an unmapped or empty mapping returns the
        /// input unchanged.
        /// </summary>
        private static string getDSISymbol(string elSymbol)
        {
            if (elSymbol.Trim().Length == 0)
            {
                return elSymbol;
            }
            string curDSI = elSymbol;
            IDictionary<string, string> dsiSymbols = new Dictionary<string, string>();

            try
            {
                StreamReader csvReader = null;
                if (File.Exists(m_symbolsFile))
                {
                    csvReader = new StreamReader(File.OpenRead(m_symbolsFile));
                    while (!csvReader.EndOfStream)
                    {
                        string symbolLine = csvReader.ReadLine();
                        if (symbolLine.Contains(","))
                        {
                            string[] dataValues = symbolLine.Split(',');
                            dsiSymbols[dataValues[0].Trim().ToUpper()] = dataValues[1].Trim().ToUpper();
                        }
                    }
                    csvReader.Close();
                }
            }
            catch (Exception ex)
            {
                logFile("getDSISymbol(" + elSymbol + ")", ex);
            }

            try
            {
                if (dsiSymbols.ContainsKey(elSymbol.ToUpper()))
                {
                    curDSI = dsiSymbols[elSymbol.ToUpper()];
                }
            }
            catch (Exception ex)
            {
                logFile(String.Format("getDSISymbol({0}) -> {1}", elSymbol, curDSI), ex);
            }

            return (curDSI.Length > 0) ? curDSI : elSymbol;
        }

        /// <summary>
        /// Appends one "date,value" row to DSI\&lt;symbol&gt;\&lt;year&gt;.csv, with the year taken
        /// from the first 4 digits of the date. An existing date is never rewritten, and a
        /// conflicting value only yields status -2.
        /// </summary>
        private static int writeDSI(string symbol, int date, double dsi)
        {
            int updateStatus = 0;
            try
            {
                int year = Convert.ToInt32(date.ToString().Substring(0, 4));
                string csvFile = m_dataFolder + @"\DSI\" + symbol + @"\" + year.ToString() + ".csv";
                // Resolving the full path rejects symbols such as "..\x" whose file would land
                // outside the DSI folder. This is reported as status -1.
                if (!isInDSIFolder(csvFile))
                {
                    throw new ArgumentException("Symbol does not resolve to a file in the DSI folder.", "symbol");
                }
                string dataLine = date.ToString() + "," + dsi.ToString();

                if (File.Exists(csvFile))
                {
                    IDictionary<int, double> existingDSIDict = readKeyValueCSV(csvFile);
                    if (!existingDSIDict.ContainsKey(date))
                    {
                        writeFile(csvFile, dataLine, true);
                        updateStatus = 1;
                    }
                    else
                    {
                        // Exact double comparison, so a value that differs only by rounding still
                        // counts as a conflict.
                        if (!existingDSIDict[date].Equals(dsi))
                        {
                            updateStatus = -2;
                        }
                    }
                }
                else
                {
                    writeFile(csvFile, dataLine, true);
                    updateStatus = 2;
                }
            }
            catch (Exception ex)
            {
                updateStatus = -1;
                logFile(String.Format("writeDSI({0}, {1} , {2})", symbol, date, dsi), ex);
            }

            return updateStatus;
        }

        /// <summary>
        /// Looks up the value for the symbol most recently resolved by initDSI, not for elSymbol,
        /// which is used only in the log. It returns 0 when the path leaves the DSI folder, the
        /// file or date is missing, or reading fails.
        /// </summary>
        private static double readDSI(string elSymbol, int elDate)
        {
            double dsiValue = 0;
            int year = getELYear(elDate);
            int date = convertELDate(elDate);
            string csvFile = m_dataFolder + @"\DSI\" + m_dsiSymbol + @"\" + year.ToString() + ".csv";

            if (isInDSIFolder(csvFile) && File.Exists(csvFile))
            {
                try
                {
                    IDictionary<int, double> existingDSIDict = readKeyValueCSV(csvFile);
                    if (existingDSIDict.ContainsKey(date))
                    {
                        dsiValue = existingDSIDict[date];
                    }
                }
                catch (Exception ex)
                {
                    logFile(String.Format("readDSI([el: {0} | dsi: {1}], {2})", elSymbol, m_dsiSymbol, elDate), ex);
                }
            }
            return dsiValue;
        }

        /// <summary>
        /// True when the fully resolved path starts with the DSI folder, compared
        /// case-insensitively. Paths that cannot be resolved return false.
        /// </summary>
        private static bool isInDSIFolder(string filePath)
        {
            try
            {
                string baseFolder = Path.GetFullPath(m_dataFolder + @"\DSI\");
                string fullPath = Path.GetFullPath(filePath);
                return fullPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the cached config file text, or an empty string when the file is missing or
        /// unreadable.
        /// </summary>
        private static string getConfig()
        {
            try
            {
                if (File.Exists(m_configFile))
                {
                    return readFile(m_configFile);
                }
            }
            catch (Exception ex)
            {
                logFile("getConfig()", ex);
            }
            return "";
        }

        /// <summary>
        /// Parses "int,double" lines into a dictionary. A malformed line or a repeated date throws,
        /// is logged, and ends parsing, so only the entries read before it are returned.
        /// </summary>
        private static IDictionary<int, double> readKeyValueCSV(string fileName)
        {
            IDictionary<int, double> returnData = new Dictionary<int, double>();
            StreamReader csvReader = null;
            try
            {
                if (File.Exists(fileName))
                {
                    csvReader = new StreamReader(File.OpenRead(fileName));
                    while (!csvReader.EndOfStream)
                    {
                        string line = csvReader.ReadLine();
                        string[] dataValues = line.Split(',');
                        returnData.Add(Convert.ToInt32(dataValues[0]), Convert.ToDouble(dataValues[1]));
                    }
                }
            }
            catch (Exception ex)
            {
                logFile("readKeyValueCSV(" + fileName + ")", ex);
            }
            finally
            {
                if (csvReader != null)
                {
                    csvReader.Close();
                }
            }

            return returnData;
        }

        /// <summary>
        /// Appends only when the file exists and append is true. Otherwise it creates the parent
        /// folder if needed and overwrites the file. Each call writes one line.
        /// </summary>
        private static void writeFile(string fileName, string data, bool append)
        {
            try
            {
                StreamWriter csvWriter = null;

                if (File.Exists(fileName) && append)
                {
                    csvWriter = File.AppendText(fileName);
                }
                else
                {
                    string strFileName = Path.GetFileName(fileName);
                    string directoryName = fileName.Replace(strFileName, "");
                    if (!Directory.Exists(directoryName))
                    {
                        Directory.CreateDirectory(directoryName);
                    }
                    csvWriter = File.CreateText(fileName);
                }

                csvWriter.WriteLine(data);
                csvWriter.Close();
            }
            catch (Exception ex)
            {
                // Failures while writing the log itself are not logged, which keeps logFile from
                // recursing into writeFile.
                if (!fileName.Equals(m_logFile))
                {
                    logFile("writeFile(" + fileName  + ", " + data.GetType() + ", " + ((append) ? "append" : "overwrite") + ")", ex);
                }
            }
        }

        /// <summary>
        /// Returns the whole file text, or an empty string when the file is missing or unreadable.
        /// </summary>
        private static string readFile(string fileName)
        {
            try
            {
                if (File.Exists(fileName))
                {
                    return File.ReadAllText(fileName);
                }
            }
            catch (Exception ex)
            {
                logFile("readFile("+ fileName + ")", ex);
            }
            return "";
        }

        /// <summary>
        /// Appends one line with a local timestamp. When an exception is given, its message and
        /// stack trace are appended to the same line.
        /// </summary>
        private static void logFile(string message, Exception ex)
        {
            if (ex == null)
            {
                writeFile(m_logFile, DateTime.Now.ToString() + " - " + message, true);
            }
            else
            {
                writeFile(m_logFile, DateTime.Now.ToString() + " - " + message + " - " + ex.Message + " | Stack Trace: " + ex.StackTrace, true);
            }
        }



    }
}

namespace JB_TradeStation_DSI.Properties
{
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.10.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// A single synchronized settings instance shared through Default.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }
    }
}
