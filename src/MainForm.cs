/*
 * Hosts an embedded browser on the vote page next to a panel where the user enters a game id and a
 * vote code, then checks that code against the tool's own web API. Settings come from an ini file
 * beside the executable and from the current user's registry key. The game id, code and auto flag
 * are saved back there as they change. A two-second timer reads the page's success counter and
 * error text, and a rise in the counter marks the vote done and starts verification. API calls run
 * on the thread pool through RunAsync, and their replies come back on the UI thread to update the
 * cooldown, daily count, update notice and base URL.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DALVONOR.VoteTool
{
    /// <summary>
    /// Exposes the form to COM so the injected page script can reach the public CopyText through
    /// window.external, since ObjectForScripting points at this form.
    /// </summary>
    [ComVisible(true)]
    public class MainForm : Form
    {
        /// <summary>
        /// Sent in the User-Agent header and compared part by part with the server's tool_version
        /// to decide whether the update button appears.
        /// </summary>
        private const string ToolVersion = "1.2.0";
        /// <summary>
        /// Fixed page loaded into the embedded browser; OnWebCompleted only acts on loads whose
        /// address contains its "Vote/prokud" path.
        /// </summary>
        private const string VoteUrl = "https://playserver.in.th/index.php/Vote/prokud/00000";
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER holding game_id, code and auto.
        /// </summary>
        private const string RegPath = @"Software\TELVORIX\VoteTool";

        private WebBrowser _wb;
        private TextBox _txtGame, _txtCode;
        private Button _btnSite, _btnVote, _btnVerify, _btnCopy, _btnUpdate, _btnStart;
        private CheckBox _chkAuto;
        private Label _lblStatus, _lblInfo, _lblStats, _lblStep, _lblTool;
        private NotifyIcon _tray;
        private System.Windows.Forms.Timer _tmrAuto, _tmrTick, _tmrDom, _tmrStats;
        private int _cooldownLeft;
        /// <summary>
        /// Root for vote.php, vote_tool_api.php and relative update links. The ini file can replace
        /// it at start, and a site_url in the status reply can replace it for the rest of the
        /// session without being written to disk.
        /// </summary>
        private string _baseUrl = "http://vote-site.example:8080/web-ro-v2";
        /// <summary>
        /// True while a verify request is in flight; it makes a second Verify return at once and
        /// keeps the one-minute timer off.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Last value read from the page's success counter. -1 means no baseline yet, so the first
        /// reading after a page load is recorded without counting as a vote.
        /// </summary>
        private int _lastSuccess = -1;
        /// <summary>
        /// Last error text already shown, so the two-second poll does not rewrite the status with
        /// the same message.
        /// </summary>
        private string _lastError = "";
        private string _toolUrl = "";

        // Info
        private int _today = -1, _cap = -1;
        /// <summary>
        /// Last verification as Unix seconds in string form, as the server sends it; "0" or empty
        /// hides that part of the info line. _today and _cap start at -1 for unknown, and
        /// RenderInfo draws nothing until _today is set.
        /// </summary>
        private string _lastVerified = "0";

        // 3-step flow
        private bool _voted;
        /// <summary>
        /// _voted is set when the page counter rises and _verified when the API accepts a code;
        /// typing a new code of four or more characters clears both.
        /// </summary>
        private bool _verified;
        /// <summary>
        /// Limits NotifyReady to one sound and balloon per cooldown; a successful verify clears it.
        /// </summary>
        private bool _readyNotified;

        public MainForm()
        {
            Text = "evleNex · โหวตขุด Playserver";
            ClientSize = new Size(950, 800);
            MinimumSize = new Size(820, 660);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9.5f);
            BackColor = Color.FromArgb(24, 20, 16);
            ForeColor = Color.FromArgb(232, 220, 198);
            Icon = SystemIcons.Application;

            // Config must load before anything reads _baseUrl, and the controls must exist before
            // RestoreState writes into them and RefreshStatus reads the game id.
            LoadConfig();
            BuildUi();
            BuildTray();
            RestoreState();
            LoadVotePage();
            // Without a handle, BeginInvoke throws inside RunAsync's worker, the exception is
            // swallowed and the reply is lost.
            CreateHandle(); // the answers below come back through BeginInvoke
            RefreshStatus();
            RefreshStats();
        }

        private void LoadConfig()
        {
            try
            {
                string ini = Path.Combine(Application.StartupPath, "votetool.ini");
                if (File.Exists(ini))
                {
                    string[] lines = File.ReadAllLines(ini);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string t = lines[i].Trim();
                        if (t.StartsWith("base=", StringComparison.OrdinalIgnoreCase) ||
                            t.StartsWith("site_url=", StringComparison.OrdinalIgnoreCase))
                        {
                            string v = t.Substring(t.IndexOf('=') + 1).Trim().TrimEnd('/');
                            if (v.Length > 7) _baseUrl = v;
                        }
                    }
                }
            }
            catch { }
        }

        private RegistryKey OpenReg()
        {
            // CreateSubKey opens the key or creates it if absent; callers dispose it through
            // using.
            return Registry.CurrentUser.CreateSubKey(RegPath);
        }

        private void RestoreState()
        {
            try
            {
                // Registry failures are swallowed and leave the controls at their defaults. auto
                // defaults to 1, so the one-minute check is on when nothing was saved, and setting
                // _chkAuto fires CheckedChanged, which saves and arms the timer.
                using (RegistryKey k = OpenReg())
                {
                    // game id last: setting it saves the state
                    string game = (string)(k.GetValue("game_id") ?? "");
                    _txtCode.Text = (string)(k.GetValue("code") ?? "");
                    _chkAuto.Checked = Convert.ToInt32(k.GetValue("auto", 1)) == 1;
                    _txtGame.Text = game;
                }
            }
            catch { }
        }

        private void SaveState()
        {
            try
            {
                using (RegistryKey k = OpenReg())
                {
                    // The code is stored upper-case and auto as 1 or 0; any registry error is
                    // ignored.
                    k.SetValue("game_id", _txtGame.Text.Trim());
                    k.SetValue("code", _txtCode.Text.Trim().ToUpperInvariant());
                    k.SetValue("auto", _chkAuto.Checked ? 1 : 0);
                }
            }
            catch { }
        }

        private Label MakeLabel(Control parent, string text, int x, int y, int w)
        {
            // Builds a 22-pixel-high label in the form's text colour, adds it to parent and
            // returns it so callers can restyle it.
            Label l = new Label();
            l.Text = text;
            l.Left = x;
            l.Top = y;
            l.Width = w;
            l.Height = 22;
            l.ForeColor = Color.FromArgb(232, 220, 198);
            parent.Controls.Add(l);
            return l;
        }

        private Button MakeButton(Control parent, string text, int x, int y, int w, int h)
        {
            // Builds a flat button in the dark palette, adds it to parent and returns it for more
            // styling and a Click handler.
            Button b = new Button();
            b.Text = text;
            b.Left = x;
            b.Top = y;
            b.Width = w;
            b.Height = h;
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = Color.FromArgb(52, 43, 32);
            b.ForeColor = Color.FromArgb(246, 236, 214);
            b.FlatAppearance.BorderColor = Color.FromArgb(96, 78, 52);
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(70, 58, 42);
            parent.Controls.Add(b);
            return b;
        }

        // ---------- UI ----------
        private void BuildUi()
        {
            Panel top = new Panel();
            top.Dock = DockStyle.Top;
            top.Height = 224;
            top.BackColor = Color.FromArgb(24, 20, 16);

            // Script error dialogs are suppressed, and NewWindow is cancelled, so links that would
            // open a new window do nothing instead of leaving the embedded view.
            _wb = new WebBrowser();
            _wb.Dock = DockStyle.Fill;
            _wb.ScriptErrorsSuppressed = true;
            _wb.AllowWebBrowserDrop = false;
            _wb.ObjectForScripting = this;
            _wb.DocumentCompleted += OnWebCompleted;
            _wb.NewWindow += delegate(object s, System.ComponentModel.CancelEventArgs e) { e.Cancel = true; };
            // The browser is added before the top panel, so the Top-docked panel claims its strip
            // first and the Fill browser takes the area left below it.
            Controls.Add(_wb);
            Controls.Add(top);

            _lblTool = MakeLabel(top, "evleNex  v" + ToolVersion + "  ·  ผู้ช่วยโหวต Playserver", 18, 12, 720);
            _lblTool.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            _lblTool.ForeColor = Color.FromArgb(226, 184, 96);
            _btnUpdate = MakeButton(top, "อัปเดตเวอร์ชันใหม่", 760, 10, 174, 24);
            _btnUpdate.BackColor = Color.FromArgb(226, 184, 96);
            _btnUpdate.ForeColor = Color.FromArgb(28, 23, 18);
            _btnUpdate.FlatAppearance.MouseOverBackColor = Color.FromArgb(240, 200, 120);
            _btnUpdate.Visible = false;
            _btnUpdate.Click += delegate(object s, EventArgs e)
            {
                // A tool_url starting with "http" is opened as is; otherwise it is joined to
                // _baseUrl with exactly one slash between, e.g. "/dl/tool.zip" under
                // ".../web-ro-v2" becomes ".../web-ro-v2/dl/tool.zip". The button only becomes
                // visible once RefreshStatus sees a newer version.
                if (_toolUrl.Length > 0)
                    OpenUrl(_toolUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                        ? _toolUrl : _baseUrl.TrimEnd('/') + "/" + _toolUrl.TrimStart('/'));
            };

            // Row 1: game id + the 3-step actions
            MakeLabel(top, "ไอดีเกม", 18, 50, 80);
            _txtGame = new TextBox();
            _txtGame.Left = 104; _txtGame.Top = 47; _txtGame.Width = 186; _txtGame.Height = 26;
            // 23 matches the upper bound of the game id pattern used by StartFlow, Verify,
            // PushGameId and RefreshStatus.
            _txtGame.MaxLength = 23;
            _txtGame.BackColor = Color.FromArgb(38, 31, 24); _txtGame.ForeColor = Color.White;
            _txtGame.BorderStyle = BorderStyle.FixedSingle;
            // Each edit pushes the id into the page's field, when it matches the pattern and the
            // vote page is open, and saves state.
            _txtGame.TextChanged += delegate(object s, EventArgs e) { PushGameId(); SaveState(); };
            top.Controls.Add(_txtGame);
            _btnStart = MakeButton(top, "เริ่มโหวต", 300, 46, 104, 28);
            _btnStart.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            _btnStart.BackColor = Color.FromArgb(226, 184, 96);
            _btnStart.ForeColor = Color.FromArgb(28, 23, 18);
            _btnStart.FlatAppearance.MouseOverBackColor = Color.FromArgb(240, 200, 120);
            _btnStart.Click += delegate(object s, EventArgs e) { StartFlow(); };
            _btnSite = MakeButton(top, "ขอรหัสโหวต", 410, 46, 106, 28);
            _btnSite.Click += delegate(object s, EventArgs e) { OpenSite(); };
            _btnVote = MakeButton(top, "หน้าโหวต Playserver", 522, 46, 170, 28);
            _btnVote.Click += delegate(object s, EventArgs e) { LoadVotePage(); };

            // Row 2: code + verify
            MakeLabel(top, "รหัสโหวต", 18, 86, 80);
            _txtCode = new TextBox();
            _txtCode.Left = 104; _txtCode.Top = 83; _txtCode.Width = 186; _txtCode.Height = 30;
            // Codes are capped at 8 characters and shown upper-case; Verify and SaveState also
            // upper-case them.
            _txtCode.MaxLength = 8;
            _txtCode.CharacterCasing = CharacterCasing.Upper;
            _txtCode.Font = new Font("Consolas", 13f, FontStyle.Bold);
            _txtCode.BackColor = Color.FromArgb(38, 31, 24); _txtCode.ForeColor = Color.FromArgb(246, 236, 214);
            _txtCode.BorderStyle = BorderStyle.FixedSingle;
            _txtCode.TextChanged += delegate(object s, EventArgs e)
            {
                // A code of four or more characters starts a new round, so both ticks are cleared.
                // Clearing the box after a successful verify leaves them set, because the length
                // drops below four.
                if (_txtCode.Text.Trim().Length >= 4) { _verified = false; _voted = false; }
                UpdateSteps();
            };
            _txtCode.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // SuppressKeyPress stops Enter from also reaching the text box.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Verify(); }
            };
            top.Controls.Add(_txtCode);
            _btnCopy = MakeButton(top, "คัดลอก", 300, 82, 76, 28);
            _btnCopy.Click += delegate(object s, EventArgs e)
            {
                if (_txtCode.Text.Trim().Length > 0)
                {
                    // Copies the upper-cased code; clipboard errors are ignored and the status
                    // line stays as it was.
                    try { Clipboard.SetText(_txtCode.Text.Trim().ToUpperInvariant()); SetStatus("คัดลอกรหัสแล้ว", false); }
                    catch { }
                }
            };
            _btnVerify = MakeButton(top, "ยืนยันรหัสโหวต", 382, 82, 136, 28);
            _btnVerify.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            _btnVerify.BackColor = Color.FromArgb(226, 184, 96);
            _btnVerify.ForeColor = Color.FromArgb(28, 23, 18);
            _btnVerify.FlatAppearance.MouseOverBackColor = Color.FromArgb(240, 200, 120);
            _btnVerify.Click += delegate(object s, EventArgs e) { Verify(); };

            _chkAuto = new CheckBox();
            _chkAuto.Text = "ตรวจรหัสอัตโนมัติทุก 1 นาที";
            _chkAuto.Left = 530; _chkAuto.Top = 87; _chkAuto.Width = 300;
            _chkAuto.CheckedChanged += delegate(object s, EventArgs e) { SaveState(); UpdateTimer(); };
            top.Controls.Add(_chkAuto);

            // Steps + status lines
            _lblStep = MakeLabel(top, "", 18, 122, 910);
            _lblStep.Height = 18;
            _lblStep.ForeColor = Color.FromArgb(140, 128, 110);
            _lblStep.Font = new Font("Segoe UI", 8.5f);

            _lblStatus = MakeLabel(top, "พร้อมใช้งาน", 18, 146, 910);
            _lblStatus.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            _lblInfo = MakeLabel(top, "", 18, 170, 910);
            _lblInfo.Height = 18;
            _lblInfo.ForeColor = Color.FromArgb(168, 156, 136);
            _lblStats = MakeLabel(top, "Playserver: กำลังโหลดสถิติ...", 18, 192, 910);
            _lblStats.Height = 18;
            _lblStats.ForeColor = Color.FromArgb(226, 184, 96);

            // Auto-verify every 1 minute
            _tmrAuto = new System.Windows.Forms.Timer();
            // Verify runs only when the box is ticked and a code of four or more characters is
            // present; Verify still checks the game id and _busy itself.
            _tmrAuto.Interval = 60 * 1000;
            _tmrAuto.Tick += delegate(object s, EventArgs e)
            {
                if (_chkAuto.Checked && _txtCode.Text.Trim().Length >= 4) Verify();
            };

            _tmrTick = new System.Windows.Forms.Timer();
            // Drives the cooldown countdown once per second for the life of the form.
            _tmrTick.Interval = 1000;
            _tmrTick.Tick += delegate(object s, EventArgs e) { TickCooldown(); };
            _tmrTick.Start();

            _tmrDom = new System.Windows.Forms.Timer();
            // Polls the vote page every two seconds for its success counter and error text.
            _tmrDom.Interval = 2000;
            _tmrDom.Tick += delegate(object s, EventArgs e) { PollVotePage(); };
            _tmrDom.Start();

            _tmrStats = new System.Windows.Forms.Timer();
            _tmrStats.Interval = 10 * 60 * 1000;
            _tmrStats.Tick += delegate(object s, EventArgs e) { RefreshStats(); };
            _tmrStats.Start();

            Resize += delegate(object s, EventArgs e)
            {
                // Minimising hides the window and shows the tray balloon; the timers keep running,
                // so polling and auto-verify continue while hidden.
                if (WindowState == FormWindowState.Minimized)
                {
                    Hide();
                    _tray.Visible = true;
                    _tray.ShowBalloonTip(2000, "evleNex", "ย่อลงถาดแล้ว — ยังตรวจรหัสให้อัตโนมัติ", ToolTipIcon.Info);
                }
            };

            UpdateSteps();
        }

        private void BuildTray()
        {
            // The tray icon is visible from the start, so balloons from NotifyReady and Verify
            // show even while the window is open.
            _tray = new NotifyIcon();
            _tray.Text = "TELVORIX VoteTool";
            _tray.Icon = SystemIcons.Application;
            _tray.Visible = true;
            ContextMenu m = new ContextMenu();
            // The first two items both restore the window; only the last item exits, through
            // CloseApp.
            m.MenuItems.Add("เปิดโปรแกรม", delegate(object s, EventArgs e) { ShowApp(); });
            m.MenuItems.Add("ยกเลิกการย่อ", delegate(object s, EventArgs e) { ShowApp(); });
            m.MenuItems.Add("-");
            m.MenuItems.Add("ออก", delegate(object s, EventArgs e) { CloseApp(); });
            _tray.ContextMenu = m;
            _tray.DoubleClick += delegate(object s, EventArgs e) { ShowApp(); };

            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                // A user close only hides the window, so CloseApp is the way out; other close
                // reasons, such as a Windows shutdown, go ahead.
                if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
            };
        }

        private void ShowApp()
        {
            Show();
            // Show alone leaves a minimised window minimised, so the state is reset to Normal
            // before activating.
            WindowState = FormWindowState.Normal;
            Activate();
        }

        private void CloseApp()
        {
            // The page is blanked, and the tray icon is hidden and disposed, so the icon does not
            // linger in the notification area after Application.Exit.
            try { if (_wb != null) _wb.Navigate("about:blank"); } catch { }
            if (_tray != null)
            {
                _tray.Visible = false;
                _tray.Dispose();
            }
            Application.Exit();
        }

        private void SetStatus(string text, bool error)
        {
            _lblStatus.Text = text;
            // Errors are drawn red and everything else green. Step prompts and API results share
            // this one label, so the latest call wins.
            _lblStatus.ForeColor = error ? Color.FromArgb(255, 120, 130) : Color.FromArgb(126, 220, 160);
        }

        private void UpdateTimer()
        {
            // Verify calls this when it starts and again when its reply arrives, so the timer
            // pauses during a request.
            _tmrAuto.Enabled = _chkAuto.Checked && !_busy;
        }

        // ---------- bridge ----------
        public void CopyText(string text)
        {
            // Called by the injected page button through window.external; empty text is ignored
            // and clipboard failures are swallowed.
            try { if (!string.IsNullOrEmpty(text)) Clipboard.SetText(text); }
            catch { }
        }

        // ---------- cooldown / info ----------
        private void TickCooldown()
        {
            // The count only moves while positive. The step from 1 to 0 fires NotifyReady before
            // the info line is redrawn.
            if (_cooldownLeft > 0)
            {
                _cooldownLeft--;
                if (_cooldownLeft == 0) NotifyReady();
                RenderInfo();
            }
        }

        private void RenderInfo()
        {
            // Cooldown is shown as minutes and zero-padded seconds, e.g. 125 gives m=2, s=5 and
            // "2:05". With no cooldown, the line reports either that the daily cap is reached or
            // that a new round is ready.
            if (_today < 0) return;
            string st;
            if (_cooldownLeft > 0)
            {
                int m = _cooldownLeft / 60, s = _cooldownLeft % 60;
                st = "คูลดาวน์ " + m + ":" + (s < 10 ? "0" : "") + s;
            }
            else if (_cap > 0 && _today >= _cap) st = "ครบโควต้าวันนี้";
            else st = "พร้อมโหวตรอบใหม่";
            string last = (_lastVerified != null && _lastVerified != "0" && _lastVerified != "")
                ? " · ยืนยันล่าสุด " + When(_lastVerified) : "";
            _lblInfo.Text = "วันนี้ " + _today + "/" + _cap + " · " + st + last;
        }

        private void NotifyReady()
        {
            // Skipped if already raised for this cooldown or if today's count has reached a known
            // cap. Otherwise it sets the flag, shows the status, plays the exclamation sound and,
            // if the tray icon is visible, shows a five-second balloon.
            if (_readyNotified) return;
            if (_cap > 0 && _today >= _cap) return;
            _readyNotified = true;
            SetStatus("ถึงเวลาโหวตรอบใหม่แล้ว — ขอรหัสแล้วกด VOTE ได้เลย", false);
            try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
            if (_tray != null && _tray.Visible)
                _tray.ShowBalloonTip(5000, "TELVORIX VoteTool", "ถึงเวลาโหวตรอบใหม่แล้ว", ToolTipIcon.Info);
        }

        // ---------- beginner flow ----------
        private void UpdateSteps()
        {
            // Step 1 counts as done when the code box holds at least four characters; the line
            // turns green only when all three steps are done.
            bool hasCode = _txtCode.Text.Trim().Length >= 4;
            string s1 = hasCode ? "✓ ขอรหัส" : "1 ขอรหัส";
            string s2 = _voted ? "✓ โหวต" : "2 โหวต";
            string s3 = _verified ? "✓ ยืนยัน" : "3 ยืนยัน";
            _lblStep.Text = "ขั้นตอน:  " + s1 + "   ›   " + s2 + "   ›   " + s3;
            _lblStep.ForeColor = (hasCode && _voted && _verified)
                ? Color.FromArgb(126, 220, 160) : Color.FromArgb(140, 128, 110);
        }

        private void StartFlow()
        {
            // With a valid game id, a missing code opens the site's vote.php in the default
            // browser to fetch one. When a code is present, the vote page is reloaded so the user
            // can type the image text and vote.
            string game = _txtGame.Text.Trim();
            if (!Regex.IsMatch(game, @"^[A-Za-z0-9_]{4,23}$"))
            {
                SetStatus("กรอกไอดีเกมก่อน (a-z 0-9 _ 4-23 ตัว)", true);
                _txtGame.Focus();
                return;
            }
            if (_txtCode.Text.Trim().Length < 4)
            {
                SetStatus("ขั้น 1: ขอรหัสโหวตที่หน้าเว็บ (เปิดให้แล้ว) แล้วกลับมาวางในช่องรหัสโหวต", false);
                OpenSite();
            }
            else
            {
                LoadVotePage();
                SetStatus("ขั้น 2: พิมพ์รหัสตามภาพในหน้านี้แล้วกด VOTE (หรือ Enter)", false);
            }
        }

        private void RefreshStats()
        {
            // A network failure, or a reply without ok true, leaves a failure message. Each of
            // total_vote, rank_ro and rank_global is appended only when present, and stale true
            // adds an old-data marker.
            RunAsync(delegate()
            {
                return ApiPost("action=stats");
            }, delegate(string body, Exception err)
            {
                if (err != null || body == null) { _lblStats.Text = "Playserver: ดึงสถิติไม่ได้"; return; }
                if (JGet(body, "ok") != "true") { _lblStats.Text = "Playserver: ดึงสถิติไม่ได้ชั่วคราว"; return; }
                string votes = JGet(body, "total_vote");
                string ro = JGet(body, "rank_ro");
                string gl = JGet(body, "rank_global");
                string text = "Playserver";
                if (votes != null) text += " · โหวตรวม " + votes + " ครั้ง";
                if (ro != null) text += " · อันดับ RO " + ro;
                if (gl != null) text += " · Global " + gl;
                if (JGet(body, "stale") == "true") text += " (ข้อมูลเก่า)";
                _lblStats.Text = text;
            });
        }

        // ---------- web page ----------
        private void LoadVotePage()
        {
            // Only exceptions thrown by Navigate itself reach this status message; load failures
            // later do not pass through here.
            try { _wb.Navigate(VoteUrl); }
            catch (Exception e) { SetStatus("เปิดหน้าโหวตไม่สำเร็จ: " + e.Message, true); }
        }

        private bool OnVotePage()
        {
            // Compares only the host's suffix, ignoring case; a missing Url or any exception
            // counts as off the page.
            try { return _wb.Url != null && _wb.Url.Host.EndsWith("playserver.in.th", StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        private void OnWebCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            // Runs after every document load. If reading e.Url throws, the path check is skipped
            // and the script is injected anyway.
            if (!OnVotePage()) return;
            try { if (e.Url.AbsoluteUri.IndexOf("Vote/prokud", StringComparison.OrdinalIgnoreCase) < 0) return; }
            catch { }

            // The script enlarges the captcha image and input, hides the side banners and clears
            // beforeunload handlers. It also makes Enter in the input click the vote button and
            // adds a copy button once, checked by its id, that passes the typed text to CopyText.
            InjectScript(@"(function(){try{var s=document.createElement('style');document.getElementsByTagName('head')[0].appendChild(s);var css='#prokud-picarea-img{width:100%!important;max-width:420px!important;height:auto!important;}#prokud-captchainput{font-size:24px!important;height:48px!important;letter-spacing:5px;text-align:center;}#prokud-leftbanner,#prokud-rightbanner{display:none!important;}';if(s.styleSheet){s.styleSheet.cssText=css;}else{s.appendChild(document.createTextNode(css));}window.onbeforeunload=null;if(window.jQuery){jQuery(window).unbind('beforeunload');}var c=document.getElementById('prokud-captchainput');if(c){var fn=function(ev){ev=ev||window.event;if(ev.keyCode===13||ev.which===13){if(ev.preventDefault){ev.preventDefault();}ev.returnValue=false;var b=document.getElementById('prokud-votebtn');if(b){b.click();}}};if(c.addEventListener){c.addEventListener('keydown',fn,false);}else{c.attachEvent('onkeydown',fn);}}if(!document.getElementById('dalvonor-copy-btn')){var bx=document.getElementById('prokud-captchainput');if(bx){var btn=document.createElement('button');btn.type='button';btn.id='dalvonor-copy-btn';btn.className='button secondary';btn.style.cssText='margin:6px 0 0 0;width:100%;font-size:14px;';btn.innerHTML='คัดลอกข้อความที่พิมพ์';btn.onclick=function(){try{var v=bx.value||'';if(!v){btn.innerHTML='ยังไม่ได้พิมพ์';}else{window.external.CopyText(v);btn.innerHTML='คัดลอกแล้ว';}}catch(e){btn.innerHTML='คัดลอกไม่ได้';}setTimeout(function(){btn.innerHTML='คัดลอกข้อความที่พิมพ์';},1200);};bx.parentNode.insertBefore(btn,bx.nextSibling);}}}catch(e){}})();");

            PushGameId();
            // Each reload resets the counter baseline and the error memory, so the counter seen on
            // the fresh page becomes the new starting point rather than a vote.
            _lastSuccess = -1;
            _lastError = "";
            SetStatus("หน้านี้: พิมพ์รหัสตามภาพแล้วกด VOTE!", false);
        }

        private void InjectScript(string js)
        {
            // Runs the string through the page's eval; with no document nothing happens, and
            // script errors are ignored.
            try { if (_wb.Document != null) _wb.Document.InvokeScript("eval", new object[] { js }); }
            catch { }
        }

        private void PushGameId()
        {
            if (_wb == null || !OnVotePage()) return;
            string game = _txtGame.Text.Trim();
            // The pattern allows only letters, digits and underscore, so the id goes into the
            // quoted script string unchanged; the field is written only when its value differs.
            if (!Regex.IsMatch(game, @"^[A-Za-z0-9_]{4,23}$")) return;
            InjectScript("(function(){try{var g=document.getElementById('prokud-gameidinput');if(g&&g.value!=='" + game + "'){g.value='" + game + "';}}catch(e){}})();");
        }

        private string DomText(string id)
        {
            try
            {
                // Null means no document or no such element, while an empty string means the
                // element has no text.
                if (_wb.Document == null) return null;
                HtmlElement el = _wb.Document.GetElementById(id);
                return el == null ? null : (el.InnerText ?? "");
            }
            catch { return null; }
        }

        private void PollVotePage()
        {
            if (!OnVotePage()) return;
            string sc = DomText("prokud-successcount");
            int n;
            // Only a parsed value that differs from the last one is handled. It counts as a vote
            // only with a baseline and a rise, e.g. 3 then 4; a first reading or a drop just
            // becomes the new baseline.
            if (sc != null && int.TryParse(sc.Trim(), out n) && n != _lastSuccess)
            {
                if (_lastSuccess >= 0 && n > _lastSuccess)
                {
                    _voted = true;
                    UpdateSteps();
                    // Verification starts by itself only when a code is entered and no request is
                    // running; otherwise the status asks the user to fetch and paste a code.
                    if (_txtCode.Text.Trim().Length >= 4 && !_busy)
                    {
                        SetStatus("โหวต Playserver สำเร็จแล้ว — กำลังยืนยันรหัสให้...", false);
                        Verify();
                    }
                    else
                    {
                        SetStatus("โหวต Playserver สำเร็จแล้ว — ขอรหัสจากเว็บเรา แล้ววางรหัสเพื่อยืนยัน", false);
                    }
                }
                _lastSuccess = n;
            }
            string er = DomText("prokud-noticeerror-text");
            // Only non-empty text that differs from the last error is shown.
            if (!string.IsNullOrEmpty(er) && er != _lastError)
            {
                _lastError = er;
                SetStatus("Playserver: " + er.Trim(), true);
            }
        }

        private void OpenSite()
        {
            OpenUrl(_baseUrl.TrimEnd('/') + "/vote.php");
        }

        private void OpenUrl(string url)
        {
            // Process.Start with a URL hands it to the default browser; failures appear in a
            // message box.
            try { System.Diagnostics.Process.Start(url); }
            catch (Exception e) { MessageBox.Show("เปิดลิงก์ไม่สำเร็จ: " + e.Message); }
        }

        // ---------- verify ----------
        private void Verify()
        {
            // Reached from the button, Enter, the one-minute timer and PollVotePage, and _busy
            // drops overlapping calls. The id and code are checked before any request is sent.
            if (_busy) return;
            string game = _txtGame.Text.Trim();
            string code = _txtCode.Text.Trim().ToUpperInvariant();
            if (!Regex.IsMatch(game, @"^[A-Za-z0-9_]{4,23}$"))
            {
                SetStatus("ไอดีเกมไม่ถูกต้อง (a-z 0-9 _ 4-23 ตัว)", true);
                return;
            }
            if (code.Length < 4)
            {
                SetStatus("ยังไม่มีรหัสโหวต — กด “ขอรหัสโหวต” ก่อน", true);
                return;
            }
            // While the request runs the timer is stopped and the button disabled; the callback
            // reverses both on every outcome, including network errors.
            _busy = true;
            UpdateTimer();
            _btnVerify.Enabled = false;
            SetStatus("กำลังตรวจสอบกับ Playserver...", false);

            RunAsync(delegate()
            {
                // Both values are URL-encoded into the form body; the request runs on a pool
                // thread and the callback below runs back on the UI thread.
                return ApiPost("action=verify&game_id=" + Uri.EscapeDataString(game) + "&code=" + Uri.EscapeDataString(code));
            }, delegate(string body, Exception err)
            {
                _busy = false;
                _btnVerify.Enabled = true;
                UpdateTimer();
                if (err != null) { SetStatus("เชื่อมต่อเซิร์ฟเวอร์ไม่สำเร็จ: " + err.Message, true); return; }
                string ok = JGet(body, "ok");
                string msg = JGet(body, "message");
                if (ok == "true")
                {
                    string pt = JGet(body, "point");
                    string today = JGet(body, "today");
                    string cap = JGet(body, "daily_cap");
                    string cd = JGet(body, "cooldown_sec");
                    // The used code is cleared and saved so it is not restored on the next start.
                    // today, daily_cap and cooldown_sec change their fields only when they parse
                    // as integers, so a missing key keeps the old value.
                    _txtCode.Text = "";
                    SaveState();
                    int nt;
                    if (today != null && int.TryParse(today, out nt)) _today = nt;
                    int nc;
                    if (cap != null && int.TryParse(cap, out nc)) _cap = nc;
                    int nd;
                    if (cd != null && int.TryParse(cd, out nd)) _cooldownLeft = nd;
                    _lastVerified = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString();
                    // Clearing the flag lets the end of the new cooldown raise a fresh ready
                    // notice.
                    _readyNotified = false;
                    _verified = true;
                    UpdateSteps();
                    RenderInfo();
                    SetStatus("ยืนยันโหวตสำเร็จ! แต้ม Playserver: " + pt, false);
                    if (_tray != null && _tray.Visible)
                        _tray.ShowBalloonTip(3000, "ยืนยันโหวตสำเร็จ", "+1 แต้ม · แต้มรวม " + pt, ToolTipIcon.Info);
                }
                else
                {
                    // Shows the server's message, or a default when none is given. A positive
                    // retry_after goes to the info line, which the next RenderInfo during a
                    // cooldown overwrites.
                    SetStatus(msg ?? "ยังยืนยันไม่ได้", true);
                    string ra = JGet(body, "retry_after");
                    int ri;
                    if (ra != null && int.TryParse(ra, out ri) && ri > 0)
                        _lblInfo.Text = "ลองใหม่ในอีก " + ri + " วินาที";
                }
            });
        }

        private void RefreshStatus()
        {
            string game = _txtGame.Text.Trim();
            // Called from the constructor with the restored id; failures and replies without ok
            // true are ignored silently.
            if (!Regex.IsMatch(game, @"^[A-Za-z0-9_]{4,23}$")) return;
            RunAsync(delegate()
            {
                return ApiPost("action=status&game_id=" + Uri.EscapeDataString(game));
            }, delegate(string body, Exception err)
            {
                if (err != null || body == null) return;
                if (JGet(body, "ok") != "true") return;
                string today = JGet(body, "today");
                string cap = JGet(body, "daily_cap");
                // Status replies use cooldown_left where verify replies use cooldown_sec. Each
                // field changes only when its value parses, and last_verified only when non-empty.
                string cd = JGet(body, "cooldown_left");
                string last = JGet(body, "last_verified");
                int n1;
                if (today != null && int.TryParse(today, out n1)) _today = n1;
                int n2;
                if (cap != null && int.TryParse(cap, out n2)) _cap = n2;
                int n3;
                if (cd != null && int.TryParse(cd, out n3)) _cooldownLeft = n3;
                if (last != null && last != "") _lastVerified = last;
                RenderInfo();

                string tv = JGet(body, "tool_version");
                string tu = JGet(body, "tool_url");
                // A tool_url replaces the stored link even when no newer version is announced; the
                // button appears only when tool_version is newer.
                if (!string.IsNullOrEmpty(tu)) _toolUrl = tu;
                if (tv != null && VersionNewer(tv, ToolVersion))
                {
                    _lblTool.Text = "evleNex  v" + ToolVersion + "  ·  มีเวอร์ชันใหม่ v" + tv + " บนเว็บ";
                    _btnUpdate.Visible = true;
                }
                string su = JGet(body, "site_url");
                // site_url replaces the base only when it starts with "http" and is longer than
                // seven characters, with trailing slashes removed.
                if (!string.IsNullOrEmpty(su) && su.Length > 7 && su.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    _baseUrl = su.TrimEnd('/');
            });
        }

        private static bool VersionNewer(string remote, string local)
        {
            try
            {
                // Compares dot-separated parts as integers from the left, with missing or
                // non-numeric parts counted as 0. "1.10.0" against "1.2.0" differs at the second
                // part, 10 > 2, so it returns true; "1.2" against "1.2.0" is equal and returns
                // false.
                string[] r = (remote ?? "").Split('.'), l = (local ?? "").Split('.');
                int n = Math.Max(r.Length, l.Length);
                for (int i = 0; i < n; i++)
                {
                    int a = 0, b = 0;
                    if (i < r.Length) int.TryParse(r[i], out a);
                    if (i < l.Length) int.TryParse(l[i], out b);
                    if (a != b) return a > b;
                }
            }
            catch { }
            return false;
        }

        private static string Minutes(string sec)
        {
            int s;
            if (!int.TryParse(sec, out s) || s <= 0) return "0 นาที";
            return ((s + 59) / 60) + " นาที";
        }

        private static string When(string unix)
        {
            long t;
            // Converts Unix seconds to local time as day/month hour:minute; unparsable or
            // non-positive input gives a dash.
            if (!long.TryParse(unix, out t) || t <= 0) return "—";
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(t).ToLocalTime();
            return dt.ToString("dd/MM HH:mm");
        }

        private string ApiPost(string body)
        {
            // Posts a form-encoded UTF-8 body and returns the whole reply as text. Connect and
            // read each time out after 15 seconds, and failures or error HTTP statuses throw,
            // which RunAsync passes to the callback as err.
            string url = _baseUrl.TrimEnd('/') + "/vote_tool_api.php";
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
            req.Timeout = 15000;
            req.ReadWriteTimeout = 15000;
            req.UserAgent = "evleNex/" + ToolVersion;
            byte[] data = Encoding.UTF8.GetBytes(body);
            req.ContentLength = data.Length;
            using (Stream s = req.GetRequestStream())
            {
                s.Write(data, 0, data.Length);
            }
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                return r.ReadToEnd();
            }
        }

        private void RunAsync(Func<string> work, Action<string, Exception> done)
        {
            // The work runs on a pool thread, and its result or exception goes to done through
            // BeginInvoke, so done runs on the UI thread. If BeginInvoke fails, for example once
            // the handle is gone, done is never called.
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                string res = null;
                Exception err = null;
                try { res = work(); }
                catch (Exception e) { err = e; }
                try
                {
                    BeginInvoke((MethodInvoker)delegate() { done(res, err); });
                }
                catch { }
            });
        }

        // Tiny JSON string-or-scalar extractor (no extra dependencies).
        private static string JGet(string json, string key)
        {
            // Takes the first "key": anywhere in the text, nested objects included. A quoted value
            // is returned unescaped, and true, false or a number as the raw token, e.g.
            // {"ok":true,"point":"12"} gives "true" and "12". Null values, arrays, objects and
            // missing keys give null.
            if (json == null) return null;
            Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*(\"((?:\\\\.|[^\"\\\\])*)\"|true|false|-?[0-9.]+)");
            if (!m.Success) return null;
            if (m.Groups[2].Success) return Unescape(m.Groups[2].Value);
            return m.Groups[1].Value;
        }

        private static string Unescape(string s)
        {
            s = Regex.Replace(s, @"\\u([0-9a-fA-F]{4})", delegate(Match m) { return ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString(); });
            return s.Replace("\\n", "\n").Replace("\\\"", "\"").Replace("\\\\", "\\");
        }
    }
}
