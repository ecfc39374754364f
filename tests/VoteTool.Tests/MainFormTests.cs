/*
 * Drives MainForm through its private controls and fields against the VoteSite server that Site
 * starts with a 3-second cooldown, a daily cap of 3 and newest tool version 1.10.0, and the
 * expected "1/3" and "0:0" texts follow from those settings. Each test opens a form with
 * Site.Open, sets controls or clicks buttons, waits with WaitFor while messages are pumped, and
 * ends with Site.Close. Server state lives on in that one process across tests, so each test uses
 * its own game id and starts the day at zero verifies. The restart test expects what it set on the
 * first form to come back on a second one.
 */
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static DALVONOR.VoteTool.Tests.Site;

namespace DALVONOR.VoteTool.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// Leading text of the status line that the form is expected to show when a cooldown ends;
        /// used only by the cooldown test.
        /// </summary>
        private const string Ready = "ถึงเวลาโหวตรอบใหม่แล้ว";

        [Fact]
        public void VerifyAcceptedShowsPointsAndTicksStepThree()
        {
            MainForm f = Open();
            Get<TextBox>(f, "_txtGame").Text = "tester_ok";
            Verify(f, NewCode());
            Assert.Contains("ยืนยันโหวตสำเร็จ! แต้ม Playserver: 1", Text(f, "_lblStatus"));
            Assert.StartsWith("วันนี้ 1/3 · คูลดาวน์ 0:0", Text(f, "_lblInfo"));
            // After a successful verify, the code box is expected to be cleared.
            Assert.Equal("", Text(f, "_txtCode"));
            Assert.Contains("✓ ยืนยัน", Text(f, "_lblStep"));
            Close(f);
        }

        [Fact]
        public void VerifyRefusalsShowTheirMessages()
        {
            MainForm f = Open();
            Get<TextBox>(f, "_txtGame").Text = "tester_no";
            // QQQQ was never issued, so the server's code check refuses it with its
            // unknown-or-used message; tester_no passes the 4-23 character id rule first.
            Verify(f, "QQQQ");
            Assert.Equal("รหัสโหวตไม่ถูกต้องหรือถูกใช้ไปแล้ว", Text(f, "_lblStatus"));

            // The first fresh code succeeds and records the verify time; the second comes within
            // the 3-second cooldown, so the server answers ok false with retry_after, and the form
            // is expected to show a retry countdown.
            Verify(f, NewCode());
            Verify(f, NewCode());
            Assert.Equal("ยังอยู่ในช่วงคูลดาวน์", Text(f, "_lblStatus"));
            Assert.StartsWith("ลองใหม่ในอีก ", Text(f, "_lblInfo"));

            // "ab" has 2 characters, below the 4-character minimum of the id rule, so the
            // invalid-id message is expected.
            Get<TextBox>(f, "_txtGame").Text = "ab";
            Get<TextBox>(f, "_txtCode").Text = "ABCD12";
            Get<Button>(f, "_btnVerify").PerformClick();
            Assert.StartsWith("ไอดีเกมไม่ถูกต้อง", Text(f, "_lblStatus"));
            Get<TextBox>(f, "_txtGame").Text = "tester_no";
            // An empty code gets its own message, and the verify button must be enabled again
            // afterwards.
            Get<TextBox>(f, "_txtCode").Text = "";
            Get<Button>(f, "_btnVerify").PerformClick();
            Assert.StartsWith("ยังไม่มีรหัสโหวต", Text(f, "_lblStatus"));
            Assert.True(Get<Button>(f, "_btnVerify").Enabled);
            Close(f);
        }

        [Fact]
        public void AutoTimerVerifiesTheCodeWhileTicked()
        {
            MainForm f = Open();
            Get<TextBox>(f, "_txtGame").Text = "tester_auto";
            Get<TextBox>(f, "_txtCode").Text = NewCode();
            Get<CheckBox>(f, "_chkAuto").Checked = true;
            // Timer is System.Windows.Forms.Timer here; OnTick is protected, so reflection raises
            // one tick at once instead of waiting for the interval.
            Timer auto = Get<Timer>(f, "_tmrAuto");
            Assert.True(auto.Enabled);
            typeof(Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(auto, new object[] { System.EventArgs.Empty });
            // The form is expected to stop the auto timer while its verify request is out, and to
            // start it again once the success answer is shown.
            Assert.False(auto.Enabled);
            WaitFor(delegate() { return Text(f, "_lblStatus").StartsWith("ยืนยันโหวตสำเร็จ"); }, "auto verify");
            Assert.True(auto.Enabled);
            // Unticking the box must stop the timer.
            Get<CheckBox>(f, "_chkAuto").Checked = false;
            Assert.False(auto.Enabled);
            Close(f);
        }

        [Fact]
        public void NextStartRestoresStateStatusAndUpdateNotice()
        {
            MainForm f = Open();
            // Builds state that must survive a restart: one verify on the server, a typed code,
            // and the auto box ticked and then left unticked.
            Get<TextBox>(f, "_txtGame").Text = "tester_next";
            Verify(f, NewCode());
            Get<TextBox>(f, "_txtCode").Text = "ABCD12";
            Get<CheckBox>(f, "_chkAuto").Checked = true;
            Get<CheckBox>(f, "_chkAuto").Checked = false;
            Close(f);

            // The second form must bring back the game id and code. The server still holds
            // tester_next's verify, so its status answer must give today 1/3 and a last-verify
            // time.
            f = Open();
            Assert.Equal("tester_next", Text(f, "_txtGame"));
            Assert.Equal("ABCD12", Text(f, "_txtCode"));
            Assert.False(Get<CheckBox>(f, "_chkAuto").Checked);
            Assert.StartsWith("วันนี้ 1/3", Text(f, "_lblInfo"));
            Assert.Contains("ยืนยันล่าสุด", Text(f, "_lblInfo"));
            // The server reports 1.10.0 as the newest version, and the form is expected to show it
            // as a newer version with a visible update button.
            Assert.Contains("มีเวอร์ชันใหม่ v1.10.0", Text(f, "_lblTool"));
            Assert.True(Get<Button>(f, "_btnUpdate").Visible);
            Close(f);
        }

        [Fact]
        public void StatsLineShowsTheSiteTotal()
        {
            // The total is read before the form opens and must match the stats line; tests do not
            // run in parallel, so no other test can add a vote in between.
            string total = TotalVotes();
            MainForm f = Open();
            Assert.Equal("Playserver · โหวตรวม " + total + " ครั้ง", Text(f, "_lblStats"));
            Close(f);
        }

        [Fact]
        public void CooldownEndNotifiesOnceUnlessTheCapIsReached()
        {
            MainForm f = Open();
            Get<TextBox>(f, "_txtGame").Text = "tester_cd";
            // Two rounds: after verifies 1 and 2, today stays below the cap of 3, so the ready
            // notice is expected each time the 3-second cooldown runs out.
            for (int i = 1; i <= 2; i++)
            {
                Verify(f, NewCode());
                Assert.Contains("คูลดาวน์ 0:0", Text(f, "_lblInfo"));
                WaitFor(delegate() { return Text(f, "_lblStatus").StartsWith(Ready); }, "ready notice");
                Assert.Contains("พร้อมโหวตรอบใหม่", Text(f, "_lblInfo"));
                System.Threading.Thread.Sleep(2000); // the tool counts down in whole-second ticks and the site in whole seconds: either may be a second early
            }
            // The third verify makes today 3, equal to the cap. When that cooldown ends, the info
            // line must report the cap reached, and the status must keep the success text instead
            // of the ready notice.
            Verify(f, NewCode());
            WaitFor(delegate() { return Text(f, "_lblInfo").Contains("ครบโควต้าวันนี้"); }, "cooldown end at the cap");
            Assert.StartsWith("ยืนยันโหวตสำเร็จ", Text(f, "_lblStatus"));
            Close(f);
        }

        [Fact]
        public void StartFlowChecksTheGameIdAndCopyUpperCasesTheCode()
        {
            MainForm f = Open();
            // "x" has 1 character, too short for a game id, so Start is expected to ask for the id
            // first.
            Get<TextBox>(f, "_txtGame").Text = "x";
            Get<Button>(f, "_btnStart").PerformClick();
            Assert.StartsWith("กรอกไอดีเกมก่อน", Text(f, "_lblStatus"));

            Get<TextBox>(f, "_txtGame").Text = "tester_start";
            // The code is typed in lower case and copying must give it upper-cased, the same form
            // the server converts codes to before checking them.
            Get<TextBox>(f, "_txtCode").Text = "ab12cd";
            Get<Button>(f, "_btnStart").PerformClick();
            Assert.StartsWith("ขั้น 2", Text(f, "_lblStatus"));
            Get<Button>(f, "_btnCopy").PerformClick();
            Assert.Equal("AB12CD", Clipboard.GetText());
            Close(f);
        }

        [Fact]
        public void TrayHidesOnCloseAndMinimizeAndMenuReopens()
        {
            MainForm f = Open();
            // Closing is expected to hide the form to the tray without disposing it, which is why
            // Site.Close disposes instead of closing.
            f.Close();
            Assert.False(f.Visible);
            Assert.False(f.IsDisposed);
            // The first tray menu item must show the window again.
            Get<NotifyIcon>(f, "_tray").ContextMenu.MenuItems[0].PerformClick();
            Assert.True(f.Visible);
            // Hiding on minimize needs the openbox window manager that Site starts, and it arrives
            // through the message loop, so the test waits for it.
            f.WindowState = FormWindowState.Minimized;
            WaitFor(delegate() { return !f.Visible; }, "hidden on minimize");
            Close(f);
        }
    }
}
