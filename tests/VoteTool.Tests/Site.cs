// Starts the website stand-in (stubs/VoteSite) once for all tests on a free 127.0.0.1 port
// and a window manager, points votetool.ini beside the test exe at it, and drives MainForm through its fields.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AssemblyFixture(typeof(DALVONOR.VoteTool.Tests.Site))]

namespace DALVONOR.VoteTool.Tests
{
    /// <summary>
    /// Built once before any test and disposed after all of them through the AssemblyFixture
    /// attribute; the constructor returns only after the server has answered.
    /// </summary>
    public class Site : IDisposable
    {
        /// <summary>
        /// Set by the constructor without a trailing slash; every static helper builds its URLs
        /// from it, so the helpers work only after the fixture exists.
        /// </summary>
        public static string BaseUrl;
        private readonly Process _site, _wm;

        public Site()
        {
            // Port 0 makes the OS pick a free loopback port. The listener is stopped at once so
            // VoteSite can bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            BaseUrl = "http://127.0.0.1:" + port + "/web-ro-v2";
            // Written before any form is opened, into the folder of the test exe.
            File.WriteAllText(Path.Combine(Application.StartupPath, "votetool.ini"), "base=" + BaseUrl + "\n");
            // VoteSite takes prefix, cooldown, daily cap and newest version in that order, here 3
            // seconds, 3 verifies a day and 1.10.0; the added slash gives the trailing slash that
            // an HttpListener prefix needs.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Application.StartupPath, "VoteSite.exe") + "\" " + BaseUrl + "/ 3 3 1.10.0");
            psi.UseShellExecute = false;
            _site = Process.Start(psi);
            // minimizing needs a window manager; Xvfb has none
            psi = new ProcessStartInfo("openbox");
            psi.UseShellExecute = false;
            _wm = Process.Start(psi);
            // Polls the stats action until the server answers. Each failure up to i = 100 sleeps
            // 100 ms, so start-up gets about 10 seconds before the next failure is rethrown.
            for (int i = 0; ; i++)
            {
                try { TotalVotes(); return; }
                catch { if (i > 100) throw; Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            try { _site.Kill(); _wm.Kill(); } catch { }
        }

        /// <summary>
        /// Gets a fresh code from vote.php and cuts it out of the element with id code; if nothing
        /// matches, the group value is an empty string.
        /// </summary>
        public static string NewCode()
        {
            using (WebClient w = new WebClient())
                return Regex.Match(w.DownloadString(BaseUrl + "/vote.php"), "id=\"code\">([A-Z0-9]+)<").Groups[1].Value;
        }

        /// <summary>
        /// UploadString sends a POST, which the API path requires. While the server is not up, the
        /// call throws, and the start-up loop catches that.
        /// </summary>
        public static string TotalVotes()
        {
            using (WebClient w = new WebClient())
                return Regex.Match(w.UploadString(BaseUrl + "/vote_tool_api.php", "action=stats"), "\"total_vote\":([0-9]+)").Groups[1].Value;
        }

        /// <summary>
        /// Reads a private instance field of MainForm by name, so the tests depend on those field
        /// names; an unknown name gives a null FieldInfo and a NullReferenceException.
        /// </summary>
        public static T Get<T>(MainForm f, string field)
        {
            return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
        }

        public static string Text(MainForm f, string field)
        {
            return Get<Control>(f, field).Text;
        }

        /// <summary>
        /// Pumps the message queue every 20 ms so the form's timers and UI-thread callbacks run
        /// while the test waits. After 15 seconds the final check fails with the given label.
        /// </summary>
        public static void WaitFor(Func<bool> done, string what)
        {
            DateTime end = DateTime.Now.AddSeconds(15);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(done(), "waited for " + what);
        }

        // A new MainForm as Program.Main makes it, shown, with its start-up requests answered.
        public static MainForm Open()
        {
            MainForm f = new MainForm();
            Thread.Sleep(500); // the start-up answers come back before the form is shown
            f.Show();
            // Done when the stats label has left its loading text and, if the stored game id
            // passes the same 4-23 character rule that the server uses, the info line has been
            // filled.
            WaitFor(delegate()
            {
                return !Text(f, "_lblStats").Contains("กำลังโหลด")
                    && (!Regex.IsMatch(Text(f, "_txtGame"), @"^[A-Za-z0-9_]{4,23}$") || Text(f, "_lblInfo").Length > 0);
            }, "start-up status and stats");
            return f;
        }

        /// <summary>
        /// The test expects the form to disable the verify button while a request is out, so the
        /// button coming back enabled marks the answer as shown.
        /// </summary>
        public static void Verify(MainForm f, string code)
        {
            Get<TextBox>(f, "_txtCode").Text = code;
            Get<Button>(f, "_btnVerify").PerformClick();
            WaitFor(delegate() { return Get<Button>(f, "_btnVerify").Enabled; }, "verify answer");
        }

        public static void Close(MainForm f)
        {
            // The four timers are stopped first so none fires into a disposed form, and the tray
            // icon is disposed so it leaves the tray.
            foreach (string t in new string[] { "_tmrAuto", "_tmrTick", "_tmrDom", "_tmrStats" })
                Get<System.Windows.Forms.Timer>(f, t).Stop();
            Get<NotifyIcon>(f, "_tray").Dispose();
            // The form is disposed rather than closed because closing only hides it to the tray.
            f.Dispose();
        }
    }
}
