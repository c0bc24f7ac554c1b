/*
 * Shared static state and helpers for a desktop agent that checks a local accounting server at
 * TallyHost:TallyPort and talks to a web API at ApiServerUrl. Collected data is written as SQL
 * statements into a temporary file. OpenSqlFile starts the file, writeSql appends to it, and
 * uploadToCloud closes it, zips it under the password enckey, posts it through UploadFile and
 * deletes both files. mId and enckey must be set before OpenSqlFile, showQrCode or the payload
 * builders run, because each of them reads these values. PostApi sends JSON requests with Basic
 * authentication and returns an empty string on any failure. Month is a small calendar-month value
 * used for stepping through date ranges.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Data.SQLite;
using System.Xml;
using AMS.Profile;
using System.Security.Cryptography;
using System.IO;
using Ionic.Zip;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Management;
using NLog;
using System.Diagnostics;
using AutoUpdaterDotNET;
using CrashReporterDotNET;
using DeviceId;

namespace BrariVia
{
    public partial class frmMain : Form
    {
        delegate void SetTextCallback(string text);

    }
    /// <summary>
    /// Process-wide state kept in static fields with no locking, so the UI thread and background
    /// tasks all read and write the same values.
    /// </summary>
    class Globals
    {

        public static string appVersion = "2.3.0.0";
        public static string dbVersion = "2.0";
        public static string env = "production";

        /// <summary>
        /// Set by getWMInfo from the processor id, motherboard serial and system drive serial, then
        /// sent as the registration identity.
        /// </summary>
        public static string desktopId;
        /// <summary>
        /// Forms the prefix of the SQL and zip file names and is included in the QR text and the
        /// alter-id and auto-voucher payloads.
        /// </summary>
        public static long mId;

        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Folder under roaming application data that holds config.xml and the .sq and .zip work
        /// files.
        /// </summary>
        public static string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrariVia2");
        public static string DataFileName;
        /// <summary>
        /// This initial name is replaced by OpenSqlFile with a per-session name.
        /// </summary>
        public static string SqlFileName = Path.Combine(appDataPath, "local.sq");
        /// <summary>
        /// Stays null until OpenSqlFile runs, and uploadToCloud depends on it.
        /// </summary>
        public static string zipFileName;

        public static SQLiteDatabase db = new SQLiteDatabase();
        public static AppNetworkListUser nlmUser = new AppNetworkListUser();

        public static bool isAutoStart = false;
        public static bool isTallySyncing = false;
        public static bool isTallyConnected = true;
        public static bool isInternetConnected = true;
        public static bool processDelete = false;
        /// <summary>
        /// One writer shared by OpenSqlFile, writeSql and CloseSqlFile; writeSql throws if
        /// OpenSqlFile has not opened it.
        /// </summary>
        public static StreamWriter sw;

        /// <summary>
        /// One client is used for every request and its proxy is turned off, so calls go direct.
        /// The Authorization header set by PostApi stays on the client and is sent with later
        /// requests, including chk_TallyConn.
        /// </summary>
        public static HttpClient httpClient = new HttpClient(handler: new HttpClientHandler { UseProxy = false });

        public static Profile settings = new Xml(Path.Combine(appDataPath, "config.xml"));
        public static string ApiServerUrl = "";

        public static string TallyHost = "localhost";
        public static string TallyPort = "9000";

        public static string qrCodeStr = "";
        /// <summary>
        /// Serves as the zip password and goes into the QR text and the registration payload;
        /// getWMInfo fills it with 8 random characters when it is empty.
        /// </summary>
        public static string enckey = "";
        /// <summary>
        /// Only the exact, case-sensitive value "HTTPS" makes PostApi force TLS 1.2.
        /// </summary>
        public static string sProtocol = "";
        /// <summary>
        /// Sent unchanged as the parameter of the Basic scheme, so it must already be the encoded
        /// credential string.
        /// </summary>
        public static string basicAuth = "";

        public static int syncMinutes = 30;
        public static bool autosync = false;
        public static bool isPermFlagOn = false;
        public static string syncType = "Regular";
        public static List<Task> tasksToWait = new List<Task>();

        // Filled by CheckInternetConn from desktop/check-internet-conn; frmFeatures shows them.
        public static string showNotification, showContinue, showContinueNo, registerPremise;
        public static string trialEndDate = "", tdresp = "", subscription = "", subEndDate = "", showHelpText = "";
        public static string sessionId = "";
        public static string currentIP = "";
        public static bool communicationAllowed = false;
        public static TallySync tsm;

        // Read by CheckTallyConn; an empty company skips that check.
        public static string strTallyVersion = "";
        public static string company = "";
        public static string tallyXmlLandedOn = "";
        public static string TALLY_INITIAL_DIR = appDataPath;
        public static string TALLY_CREDITNOTES_DIR = "CreditNotes";
        public static string TALLY_DEBITNOTES_DIR = "DebitNotes";
        public static bool openTallyMessageBox = false;
        public static string checkTallyConnectionXML = BrariVia.TallyWs.Envelope.ActiveCompany;


        #region "Process"
        public const string AppUpdateUrl = "https://static.vendor.example/AutoUpdate.xml";
        public const string smtpHost = "email-smtp.ap-south-1.amazonaws.com";
        public const int smtpPort = 587;
        public const string smtpUser = "YOUR_SMTP_USER";
        public const string smtpPwd = "YOUR_SMTP_PASSWORD";
        public const string smtpFrom = "noreply@vendor.example";
        public const string smtpTo = "project@vendor.example";

        /// <summary>
        /// Win32 call that writes the short (8.3) form of an existing path into the buffer.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern int GetShortPathName(
         [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
            string path,
         [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
           System.Text.StringBuilder shortPath,
         int shortPathLength);

        /// <summary>
        /// Uses a 255-character buffer and ignores the call's return value, so a failed call, or a
        /// path that needs more room, gives back an empty string.
        /// </summary>
        public static string ShortPath(string longpath)
        {
            StringBuilder shortPath = new StringBuilder(255);
            GetShortPathName(longpath, shortPath, shortPath.Capacity);
            return shortPath.ToString();
        }
        #endregion "Process"

        /// <summary>
        /// ramCounter reports available memory in megabytes; cpuCounter reports total processor
        /// time as a percentage.
        /// </summary>
        public static PerformanceCounter ramCounter = new PerformanceCounter("Memory", "Available MBytes");
        public static PerformanceCounter cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");


        /// <summary>
        /// Before each delete the writer is closed so the earlier session's file is not locked. The
        /// first exception stops the deletion loop and is only logged, and a new file is opened
        /// anyway.
        /// </summary>
        public static void OpenSqlFile()
        {
            try
            {
                string[] Files = Directory.GetFiles(appDataPath, "*.sq");
                foreach (string File in Files)
                {
                    CloseSqlFile();
                    System.IO.File.Delete(File);
                }
            }
            catch (Exception ex)
            {
                writeLog("OpenSqlFile", $"{ex}");
            }

            // File time counts 100-ns ticks, so mId 42 gives names like "42-<ticks>.sq" and
            // "42-<ticks>.zip", and the shared stem pairs the SQL file with its zip.
            var ft = DateTimeOffset.UtcNow.ToFileTime().ToString();
            SqlFileName = Path.Combine(appDataPath, mId + "-" + ft + ".sq");
            zipFileName = Path.Combine(appDataPath, mId + "-" + ft + ".zip");
            // The name is new each time, so CreateText is the normal path and AppendText only runs
            // if the same tick repeats.
            if (File.Exists(SqlFileName))
            {
                sw = File.AppendText(SqlFileName);
            }
            else
            {
                sw = File.CreateText(SqlFileName);
            }
            // Every file starts with these two session statements, and each is followed by the
            // same "~|~" separator writeSql uses, so the file is one unbroken run of delimited
            // statements.
            sw.Write("set sql_safe_updates=0~|~SET sql_mode = ALLOW_INVALID_DATES~|~");
        }


        /// <summary>
        /// A missing or null value becomes "", anything else its trimmed text.
        /// </summary>
        public static string ValidateString(object value)
        {
            return value == null ? "" : value.ToString().Trim();
        }

        /// <summary>
        /// StringDictionary stores its keys in lower case, so {"Name":"x"} comes out as
        /// {"name":"x"}.
        /// </summary>
        public static string DictToJson(System.Collections.Specialized.StringDictionary dict)
        {
            return JsonConvert.SerializeObject(dict.Keys.Cast<string>().ToDictionary(k => k, k => dict[k]));
        }

        public static string myIp()
        {
            return nlmUser.NLM.GetInternetIP();
        }

        /// <summary>
        /// The phone pairs by scanning this text, so it holds the machine id, the IP it reaches the
        /// desktop on and the zip key. The open main window shows it on its own thread.
        /// </summary>
        public static void showQrCode()
        {
            // Because mId is a long, machineId is serialized as a number, for example
            // {"machineId":42,"ipAddress":"…","key":"…"}.
            qrCodeStr = JsonConvert.SerializeObject(new { machineId = mId, ipAddress = currentIP, key = enckey });
            foreach (frmMain frm in Application.OpenForms.OfType<frmMain>().ToList())
            {
                // BeginInvoke queues the drawing on the form's UI thread and returns at once, so
                // this method can be called from background tasks.
                frm.BeginInvoke(new Action(() => frm.GenerateQrCode(qrCodeStr)));
            }
        }

        /// <summary>
        /// Adds no newline. A statement that itself contains "~|~" would be read as two statements.
        /// </summary>
        public static void writeSql(string text)
        {
            sw.Write(text + "~|~");
        }

        /// <summary>
        /// Leaves sw set after closing, so a later writeSql throws, while a second CloseSqlFile
        /// does nothing harmful.
        /// </summary>
        public static void CloseSqlFile()
        {
            if (sw != null)
            {
                sw.Close();
                sw.Dispose();
            }
        }

        /// <summary>
        /// Errors are swallowed, for example when the file is still held open by the writer.
        /// </summary>
        public static void DeleteSqlFile()
        {
            try
            {
                if (File.Exists(SqlFileName))
                {
                    File.Delete(SqlFileName);
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Writes one Info entry formatted as "module:text".
        /// </summary>
        public static void writeLog(string module, string text)
        {
            logger.Info(module + ":" + text);

        }

        /// <summary>
        /// Blocks the caller until the GET finishes or the client times out.
        /// HttpResponseMessage.ToString includes the status line, so a 200 response with reason
        /// "OK" returns true; other statuses, and any exception including an unreachable host,
        /// return false.
        /// </summary>
        public static bool chk_TallyConn()
        {
            bool returnValue = false;
            try
            {
                Uri requestUri = new Uri(@"http://" + TallyHost + ":" + TallyPort);
                var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, requestUri);
                using (var response = Task.Run(async () =>
                {
                    return await httpClient.SendAsync(httpRequestMessage).ConfigureAwait(false);
                }).Result)
                if (response.ToString().ToUpper().Contains("OK"))
                {
                    returnValue = true;
                }
                else
                {
                    returnValue = false;
                }
            }
            catch
            {
                returnValue = false;
            }

            return returnValue;
        }

        /// <summary>
        /// Returns the response body on success and an empty string on a non-success status or an
        /// exception, so callers can only detect failure by the empty result. The TLS setting
        /// changes ServicePointManager for the whole process.
        /// </summary>
        public static async Task<string> PostApi(string apiName, string body)
        {
            string returnValue = string.Empty;
            try
            {
                var requestUri = Globals.ApiServerUrl + apiName;

                if (Globals.sProtocol.Equals("HTTPS"))
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }
                httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Globals.basicAuth);

                var response = await httpClient.PostAsync(requestUri, new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    writeLog("PostApi", $"{response.ToString()}");
                    return string.Empty;
                }
                returnValue = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                writeLog("PostApi", $"{ex}");
                returnValue = string.Empty;
            }

            return returnValue;
        }

        /// <summary>
        /// The writer is closed first so its buffered text reaches disk and the file is unlocked
        /// before zipping. Returns "" when there is no SQL file and {"status":"FAIL"} after an
        /// exception. The files are deleted only after UploadFile returns, so a failed upload
        /// leaves them on disk.
        /// </summary>
        public static string uploadToCloud()
        {
            string returnValue = "";
            CloseSqlFile();

            try
            {
                if (File.Exists(SqlFileName))
                {
                    if (File.Exists(zipFileName))
                    {
                        File.Delete(zipFileName);
                    }
                    using (ZipFile z = new ZipFile())
                    {
                        z.Password = enckey;
                        // The empty directory name puts the entry at the root of the archive.
                        z.AddFile(SqlFileName, "");
                        z.Save(zipFileName);
                    }
                    returnValue = UploadFile("desktop/push-tally-data", zipFileName);
                    File.Delete(zipFileName);
                    File.Delete(SqlFileName);
                }
            }
            catch (Exception ex)
            {
                writeLog("uploadFile", $"{ex}");
                returnValue = "{\"status\":\"FAIL\"}";
            }
            return returnValue;
        }

        /// <summary>
        /// Reads the whole file into memory and posts it as multipart form data with filename,
        /// fileformat "zip" and the file part, then returns the response body as text. Exceptions
        /// are not caught here; uploadToCloud catches them.
        /// </summary>
        public static string UploadFile(string apiName, string filePath, string compId = "")
        {
            string url = Globals.ApiServerUrl + apiName;
            string fileName = Path.GetFileName(filePath);
            string paramName = "Api";

            FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            byte[] data = new byte[fs.Length];
            fs.Read(data, 0, data.Length);
            fs.Close();

            Dictionary<string, object> postParameters = new Dictionary<string, object>();
            postParameters.Add("filename", fileName);
            postParameters.Add("fileformat", "zip");
            postParameters.Add("file", new FormUpload.FileParameter(data, fileName, "application/zip"));
            HttpWebResponse webResponse = FormUpload.MultipartFormDataPost(url, paramName, postParameters, compId);
            StreamReader responseReader = new StreamReader(webResponse.GetResponseStream());
            string returnValue = responseReader.ReadToEnd();
            webResponse.Close();
            return returnValue;
        }

        /// <summary>
        /// A processor counter's first NextValue reads 0, so real values start from the second
        /// call; errors also return 0.
        /// </summary>
        public static int getCurrentCpuUsage()
        {
            try
            {
                return Convert.ToInt32(Globals.cpuCounter.NextValue());
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns 2048 when the counter cannot be read.
        /// </summary>
        public static int getAvailableRAM()
        {
            try
            {
                return Convert.ToInt32(Globals.ramCounter.NextValue());
            }
            catch
            {
                return 2048;
            }
        }

        /// <summary>
        /// Gives 32 uppercase hex characters. ASCII encoding turns every non-ASCII character into
        /// '?', so such inputs can hash the same.
        /// </summary>
        public static string CalculateMD5Hash(string input)
        {
            // step 1, calculate MD5 hash from input
            MD5 md5 = MD5.Create();
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // step 2, convert byte array to hex string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Prepares text for a quoted SQL literal: CRLF is removed, both ' and ` become '', empty
        /// FLDBLANK elements and "UDF:" prefixes are dropped, and the result is trimmed, so
        /// "O'Neil\r\n" becomes "O''Neil".
        /// </summary>
        public static String XmlToStr(String strXml)
        {
            return (String.IsNullOrEmpty(strXml) ? "" : strXml.Replace("\r\n", "").Replace("'", "''").Replace("`", "''").Replace("<FLDBLANK></FLDBLANK>", "").Replace("UDF:", "")).Trim();
        }
        /// <summary>
        /// Removes control characters except tab, line feed and carriage return, and also removes
        /// DEL.
        /// </summary>
        private static string ReplaceHexadecimalSymbols(string txt)
        {
            string r = "[\x00-\x08\x0B\x0C\x0E-\x1F\x7F]";
            return Regex.Replace(txt, r, "", RegexOptions.Compiled);
        }

        public static string stripNonValidXMLCharacters(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }

            StringBuilder outPut = new StringBuilder(s.Length, s.Length); //Output string with exact length required
            char c; //Temp varible for hold single char

            char[] chars = s.ToCharArray();  //Input a char array

            //Loop char array till all char checked
            for (int i = 0; i < chars.Length; i++)
            {
                c = chars[i];


                //Check and remove on Valid Character based on previous theory
                if ((c == 0x9 ||
                     c == 0xA ||
                     c == 0xD ||
                     (c >= 0x20 && c <= 0xD7FF) ||
                     (c >= 0xE000 && c <= 0xFFFD) ||
                     char.IsSurrogatePair(s, i) || (i > 0 && char.IsSurrogatePair(s, i - 1))))
                {
                    //Include Character as valid char into Output string
                    outPut.Append(c);
                }

            }


            return outPut.ToString();
        }

        /// <summary>
        /// Runs perf_cnt.bat from the current directory with an elevation prompt and blocks until
        /// it exits. The "runas" verb works only with UseShellExecute set to true, and declining
        /// the prompt throws.
        /// </summary>
        public static void runPerfCounter()
        {
            Process process = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                UseShellExecute = true,
                WorkingDirectory = Environment.CurrentDirectory,
                FileName = ShortPath(Directory.GetCurrentDirectory() + "\\perf_cnt.bat"),
                Verb = "runas",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Minimized
            };
            process = Process.Start(startInfo);
            process.WaitForExit();
        }

        /// <summary>
        /// Builds the registration JSON by joining strings, makes sure enckey exists, posts the
        /// JSON and returns the response body, or "" on failure.
        /// </summary>
        public static async Task<string> getWMInfo()
        {
            desktopId = new DeviceIdBuilder()
                .OnWindows(windows =>
                    windows
                        .AddProcessorId()
                        .AddMotherboardSerialNumber()
                        .AddSystemDriveSerialNumber())
                .ToString();

            // Get Windows Computer details
            var mos = new ManagementObjectSearcher("select * from Win32_OperatingSystem");
            var pList = "{\"desktopId\": \"" + desktopId;

            if (enckey == "")
            {
                enckey = AES.RandomString(8);
            }
            foreach (var o in mos.Get())
            {
                var mo = (ManagementObject)o;
                // Appends the OS fields and the closing brace once for each operating-system
                // instance returned; dashes are removed from the serial.
                pList += "\","
                    + "\"desktopVersion\": \"" + Globals.appVersion + "\","
                    + "\"OSName\": \"" + mo["Caption"].ToString() + "\","
                    + "\"OSSerial\": \"" + mo["SerialNumber"].ToString().Replace("-", "") + "\","
                    + "\"OSArch\": \"" + mo["OSArchitecture"].ToString() + "\","
                    + "\"encKey\": \"" + Globals.enckey + "\"}";
            }
            return await PostApi(@"desktop/desktop-registartion", pList).ConfigureAwait(false);

        }

        /// <summary>
        /// The same machine and company payload is used by getAutoVoucher; machineId is sent as a
        /// quoted string here.
        /// </summary>
        public static async Task<string> getMaxAlterId(string companyId)
        {
            var pList = "{\"machineId\": \"" + Globals.mId +
                "\",\"companyId\": \"" + companyId + "\"}";
            return await PostApi(@"desktop/get-alter-id", pList).ConfigureAwait(false);
        }

        public static async Task<string> getAutoVoucher(string companyId)
        {
            var pList = "{\"machineId\": \"" + Globals.mId +
                "\",\"companyId\": \"" + companyId + "\"}";
            return await PostApi(@"desktop/get-auto-voucher", pList).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// One calendar month running from day 1 to its last day, both at midnight.
    /// </summary>
    public class Month
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public Month(int year, int month)
        {
            StartDate = new DateTime(year, month, 1);
            // DaysInMonth handles leap years, so February of a leap year ends on the 29th.
            EndDate = new DateTime(year, month, DateTime.DaysInMonth(year, month));
        }

        public static Month NextMonth(Month month)
        {
            // AddMonths rolls over the year, so month 12 is followed by month 1 of the next year.
            var nextMonth = month.StartDate.AddMonths(1);
            return new Month(nextMonth.Year, nextMonth.Month);
        }

        /// <summary>
        /// Compares by StartDate only. C# requires &lt;= and &gt;= to be declared together, and no
        /// &lt; or == operators are defined; a null argument throws.
        /// </summary>
        public static bool operator <=(Month month1, Month month2)
        {
            return month1.StartDate <= month2.StartDate;
        }

        public static bool operator >=(Month month1, Month month2)
        {
            return month1.StartDate >= month2.StartDate;
        }
    }
}
