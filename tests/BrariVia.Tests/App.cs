using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrariVia.Tests
{
    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<App> { }

    /// <summary>One of the stand-ins in stubs/, run with python3 on a free port of 127.0.0.1.</summary>
    public class StandIn
    {
        public readonly string Script, State;
        public readonly int Port;
        private Process process;

        public StandIn(string script, string state)
        {
            Script = Path.Combine(App.Repo, "stubs", script);
            State = state;
            Port = App.FreePort();
        }

        public void Start()
        {
            process = Process.Start(new ProcessStartInfo("python3", $"\"{Script}\" --port {Port} --state \"{State}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            Assert.True(App.WaitFor(() =>
            {
                try { using (new TcpClient("127.0.0.1", Port)) return true; }
                catch (SocketException) { return false; }
            }, 20), Script + " did not start");
        }

        public void Stop()
        {
            if (process != null && !process.HasExited)
            {
                process.Kill();
                process.WaitForExit(5000);
            }
            process = null;
        }

        /// <summary>Runs one of the stand-in's tester commands and gives what it printed.</summary>
        public string Cli(params string[] args)
        {
            var info = new ProcessStartInfo("python3", $"\"{Script}\" " + string.Join(" ", args.Select(a => "\"" + System.Text.RegularExpressions.Regex.Replace(a, "(\\\\*)\"", "$1$1\\\"") + "\""))
                + $" --state \"{State}\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd();
                string error = p.StandardError.ReadToEnd();
                Assert.True(p.WaitForExit(20000), "stand-in command hung");
                Assert.True(p.ExitCode == 0, string.Join(" ", args) + ": " + error);
                return output;
            }
        }
    }

    /// <summary>
    /// The program as a user starts it: both stand-ins, its own app data folder, one UI thread,
    /// frmWelcome shown there, and the frmMain it opens, shared by every test.
    /// </summary>
    public class App : IDisposable
    {
        public const string CompanyGuid = "6c1f2a9e-3b7d-4c21-9a55-0d2e8f4b7a13";   // the Tally stand-in's current company
        public const string SecondGuid = "a83d5c10-7e42-4f9b-b6d1-2c9e04f7a581";    // its other one, Nilgiri Tea Estates
        public static readonly string Repo = FindRepo();
        public readonly string Root = Path.Combine(Path.GetTempPath(), "brarivia-tests-" + Process.GetCurrentProcess().Id);
        public readonly StandIn Tally, Cloud;
        public readonly List<string> UiErrors = new List<string>();
        public frmWelcome Welcome;
        public frmMain Main;
        private Control marshal;
        private Thread ui;

        public App()
        {
            Directory.CreateDirectory(Root);
            Tally = new StandIn("tally_stub.py", Path.Combine(Root, "tally"));
            Cloud = new StandIn("cloud_stub.py", Path.Combine(Root, "cloud"));
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { Tally.Stop(); Cloud.Stop(); };
            Tally.Start();
            Cloud.Start();

            Globals.appDataPath = Path.Combine(Root, "app");
            Directory.CreateDirectory(Globals.appDataPath);
            Globals.settings = new AMS.Profile.Xml(Path.Combine(Globals.appDataPath, "config.xml"));
            SQLiteDatabase.cnn?.Close();
            SQLiteDatabase.cnn = null;
            Globals.db = new SQLiteDatabase();
            Globals.ApiServerUrl = $"http://127.0.0.1:{Cloud.Port}/";
            Globals.TallyHost = "127.0.0.1";
            Globals.TallyPort = Tally.Port.ToString();

            var ready = new ManualResetEventSlim();
            ui = new Thread(() =>
            {
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (s, e) => { lock (UiErrors) UiErrors.Add(e.Exception.ToString()); };
                marshal = new Control();
                IntPtr handle = marshal.Handle;   // Invoke needs it
                ready.Set();
                Application.Run();
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            Assert.True(ready.Wait(TimeSpan.FromSeconds(30)), "no UI thread");

            Ui(() => { Welcome = new frmWelcome(); Welcome.Show(); });
            Assert.True(WaitFor(() => Ui(() => Application.OpenForms.OfType<frmMain>().Any(f => f.Visible)), 60), "frmMain did not open");
            Main = Ui(() => Application.OpenForms.OfType<frmMain>().Single());
            // Started: the first IP broadcast has shown the pairing QR code.
            Assert.True(WaitFor(() => Ui(() => Get<PictureBox>("picQrCode").Image != null), 30), "no QR code after the start");
        }

        public void Dispose()
        {
            lock (UiErrors) UiErrors.ForEach(Console.WriteLine);
            // A UI thread still waiting in its message loop keeps mono from unloading the test domain.
            Post(Application.ExitThread);
            ui.Join(10000);
            Tally.Stop();
            Cloud.Stop();
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindRepo()
        {
            string dir = Path.GetDirectoryName(typeof(App).Assembly.Location);
            while (dir != null && !File.Exists(Path.Combine(dir, "stubs", "cloud_stub.py")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir ?? throw new InvalidOperationException("stubs/ not found above the test assembly");
        }

        // ---- the UI thread ----

        public T Ui<T>(Func<T> f) => (T)marshal.Invoke(f);

        public void Ui(Action a) => marshal.Invoke(a);

        /// <summary>Queues the action on the UI thread and returns at once (for what opens a modal window).</summary>
        public void Post(Action a) => marshal.BeginInvoke(a);

        // ---- frmMain's private parts, by name ----

        public T Get<T>(string field) => (T)typeof(frmMain).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Main);

        public object Call(string method, params object[] args) =>
            typeof(frmMain).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Main, args);

        public string Text(string control) => Ui(() => Get<Control>(control).Text);

        public void Click(string button) => Ui(() => Get<Button>(button).PerformClick());

        public static object CallPrivate(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).Invoke(target, args);

        /// <summary>
        /// The state every test starts from: the main window shown, no sync running and its
        /// buttons back (a phone entry's sync keeps them off until its loop sees the end), the
        /// companies loaded.
        /// </summary>
        public void Ready()
        {
            Show();
            Assert.True(WaitFor(() => !Globals.isTallySyncing && Ui(() => Get<Button>("btnStart").Enabled), 120), "a sync is still running");
            if (Local("select guid from company where inTally=1").Rows.Count == 0)
            {
                Click("btnRefresh");
            }
        }

        /// <summary>Starts a sync with the Start button and waits for it to end; gives the status line.</summary>
        public string Sync(bool waitForEnd = true)
        {
            Ui(() => Get<Label>("lblStatus").Text = "");
            Click("btnStart");
            Assert.True(WaitFor(() => Globals.isTallySyncing || Text("lblStatus").StartsWith("Error"), 20), "no sync started: " + Text("lblStatus"));
            if (waitForEnd)
            {
                Assert.True(WaitFor(() => !Globals.isTallySyncing, 120), "the sync did not end: " + Text("lblStatus"));
            }
            return Text("lblStatus");
        }

        /// <summary>The script of the last upload the cloud stand-in kept, opened with the machine's key.</summary>
        public string[] LastUpload()
        {
            var file = new DirectoryInfo(Path.Combine(Cloud.State, "uploads")).GetFiles("*.zip")
                .OrderBy(f => int.Parse(f.Name.Split('-')[0])).Last();
            using (var zip = Ionic.Zip.ZipFile.Read(file.FullName))
            using (var text = new MemoryStream())
            {
                zip.Entries.First().ExtractWithPassword(text, Globals.enckey);
                return Script(System.Text.Encoding.UTF8.GetString(text.ToArray()));
            }
        }

        public static string[] Script(string text) => text.Split(new[] { "~|~" }, StringSplitOptions.RemoveEmptyEntries);

        public int CloudRequests() => CloudDb("select id from requests where status='SUCCESS'").Rows.Count;

        /// <summary>Queues a phone's voucher for Brari Traders in the cloud stand-in; gives the entry's id.</summary>
        public string AddEntry(Newtonsoft.Json.Linq.JObject voucher)
        {
            voucher.Remove("id");
            return Cloud.Cli("add-entry", "--machine", Globals.mId.ToString(), "--company", "Brari Traders", "--type", "voucher", "--json", voucher.ToString(Newtonsoft.Json.Formatting.None)).Trim();
        }

        public List<string> TallyVouchers(string company = null) =>
            Tally.Cli(company == null ? new[] { "vouchers" } : new[] { "vouchers", "--company", company }).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();

        /// <summary>Brings the main window back from the tray or from a test that hid it.</summary>
        public void Show() => Ui(() =>
        {
            if (!Main.Visible)
            {
                CallPrivate(Get<NotifyIcon>("notifyIcon1"), "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            }
        });

        // ---- waiting ----

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < seconds)
            {
                if (condition()) return true;
                Thread.Sleep(200);
            }
            return condition();
        }

        /// <summary>
        /// Waits on another thread for a shown window that matches (a modal one included), runs
        /// answer on it on the UI thread and gives back its result; default if none came.
        /// </summary>
        public System.Threading.Tasks.Task<TResult> Answer<TResult>(Func<Form, bool> match, Func<Form, TResult> answer, int seconds = 60) =>
            System.Threading.Tasks.Task.Run(() =>
            {
                Form form = null;
                WaitFor(() => (form = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f)))) != null, seconds);
                return form == null ? default(TResult) : Ui(() => answer(form));
            });

        public static bool IsMessageBox(Form f) => f.GetType().Name == "MessageBoxForm";

        /// <summary>Waits for a message box, presses its OK and gives back its text.</summary>
        public System.Threading.Tasks.Task<string> AnswerMessageBox() => Answer(IsMessageBox, f => { string text = MessageText(f); Press(f, "OK"); return text; });

        /// <summary>Clicks the button with this text somewhere on the form.</summary>
        public static void Press(Control parent, string text)
        {
            var button = Find<Button>(parent).First(b => b.Text.Replace("&", "") == text);
            parent.BeginInvoke(new Action(button.PerformClick));
        }

        public static IEnumerable<T> Find<T>(Control parent) where T : Control =>
            parent.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(Find<T>(c)));

        /// <summary>The text a mono MessageBox shows.</summary>
        public static string MessageText(Form box) =>
            (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(box) ?? box.Text;

        // ---- data: the program's own database and the cloud stand-in's ----

        public static DataTable Local(string sql) => Globals.db.GetDataTable(sql);

        public DataTable CloudDb(string sql, string file = "cloud.db")
        {
            if (!File.Exists(Path.Combine(Cloud.State, file)))
            {
                return new DataTable();
            }
            using (var cnn = new SQLiteConnection("Data Source=" + Path.Combine(Cloud.State, file) + ";Read Only=True"))
            {
                cnn.Open();
                var table = new DataTable();
                try
                {
                    using (var cmd = new SQLiteCommand(sql, cnn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        table.Load(reader);
                    }
                }
                catch (SQLiteException e) when (e.Message.Contains("no such table"))
                {
                }
                return table;
            }
        }

        public static List<object> Column(DataTable table) => table.Rows.Cast<DataRow>().Select(r => r[0]).ToList();

        public DataTable MachineDb(string sql) => CloudDb(sql, "machine-" + Globals.mId + ".db");
    }
}
