/*
 * Runs the launcher's single window, with a Game page, a registration page and a status page. A
 * check, install or repair runs the Updater on a worker task and reports back through
 * BeginInvokeSafe. Play runs PlayFlow on a pool thread, which picks one of three ways to reach the
 * game server: a direct connection, the installed tunnel component, or the web relay. It blocks on
 * UiSync whenever a dialog must answer first. Registration fetches and solves a proof-of-work
 * challenge before it sends the form, and the status page reads stored tokens through Secret. The
 * flags _busy, _gameRunning, _playing and _sending decide which actions may start, and _sending
 * puts off a close or a restart until SentDone runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AldaRio
{
    public class MainForm : Form
    {
        private readonly Env _env;
        private readonly PortalClient _pc;
        private readonly string[] _gameArgs;
        private readonly string[] _args;
        /// <summary>
        /// Path of the screenshot file. When it is set, the window saves a picture of itself and
        /// closes instead of waiting for the player, and the autoplay is skipped.
        /// </summary>
        private readonly string _shot;
        /// <summary>
        /// The Updater of the most recent check. Each StartCheck replaces it, and it is read later
        /// for versions, the manifest, Applying and ShortcutNote. It is null until the first check
        /// starts.
        /// </summary>
        private Updater _u;
        /// <summary>
        /// Result of the last finished check. MainClick reads its download, disk and local sizes,
        /// and the end of HD removal reads its state to decide whether Install stays enabled.
        /// </summary>
        private Result _last;
        /// <summary>
        /// These flags are read from worker threads as well as the UI thread. _busy blocks a second
        /// check or play, _gameRunning is set while the launcher waits on the game process, and
        /// _sending is set while a registration or sign-in request is in flight.
        /// </summary>
        private volatile bool _busy, _gameRunning, _sending;
        /// <summary>
        /// Set on the UI thread when a close or a self-update restart arrives while _sending is
        /// true. SentDone acts on them once the portal has answered.
        /// </summary>
        private bool _closeWhenSent, _restartWhenSent;
        /// <summary>
        /// Text of the last connection probe. It is put back into _lblVpn after the game ends or a
        /// play fails, because the label shows other text while the game runs.
        /// </summary>
        private string _vpnText = "";
        /// <summary>
        /// The search for an existing installation is offered at most once per window.
        /// PickGameFolder also sets this flag, so a folder the player picked by hand is not
        /// second-guessed.
        /// </summary>
        private volatile bool _offered;
        /// <summary>
        /// Set by TryHttps after a successful web check and read by PlayHttps in the same play. It
        /// is only meaningful after TryHttps has set https to true.
        /// </summary>
        private Uri _relayBase;

        // Three pages in one window: Game, registration and status.
        private readonly TabControl _tabs;
        private readonly TabPage _pgGame, _pgReg, _pgStatus;

        // controls
        private readonly TextBox _txtFolder;
        private readonly Button _btnFolder, _btnMain, _btnRetry, _btnRepair, _btnFeedback;
        private readonly Label _lblStatus, _lblDetail, _lblVpn, _lblVersions;
        private readonly ProgressBar _bar;
        private readonly LinkLabel _lnkRemoveVpn, _lnkPickGame;
        private readonly ComboBox _cmbServer;
        /// <summary>
        /// False until a check has settled the region for the current server choice. Changing the
        /// server resets it, so the next check chooses again. While it is false, _lblServerNext tells
        /// the player that the choice applies later.
        /// </summary>
        private volatile bool _regionChosen;

        private readonly CheckBox _chkHd;
        /// <summary>
        /// True while the code itself sets _chkHd.Checked. The CheckedChanged handler then ignores
        /// the change instead of treating it as a player's toggle.
        /// </summary>
        private bool _hdSync;
        private readonly Label _lblServerNext;
        /// <summary>
        /// These are the values stored under the "server" state key and compared with _env.Server.
        /// Index 0, "auto", is the fallback wherever a lookup fails.
        /// </summary>
        private static readonly string[] ServerModes = { "auto", "eu", "kz" };

        private static readonly Color Accent = Color.FromArgb(150, 105, 25);
        private static readonly Color Warn = Color.FromArgb(170, 70, 20);
        private static readonly Color Dim = Color.FromArgb(110, 110, 120);

        // Keyboard badge and Caps Lock warning for the password boxes.
        private readonly KeyboardHint _kbStatus, _kbReg;

        // registration page
        private readonly TextBox _rLogin, _rPw, _rPw2, _rEmail, _rDiscord, _rHeard;
        private readonly ComboBox _rRace;
        private readonly CheckBox _rAgree;
        private readonly Label _rPow, _rErr, _rHave, _rMeter;
        /// <summary>
        /// Maps a field name to the small red label under that field. The keys are also the names
        /// the portal returns in r.Field, so a server error lands in the matching box. "agree" gets
        /// its label outside RegField.
        /// </summary>
        private readonly Dictionary<string, Label> _rFieldErr = new Dictionary<string, Label>();
        private readonly Button _rSubmit;
        /// <summary>
        /// _powChallenge and _powNonce are written together on the UI thread once a challenge is
        /// solved. Null means there is no usable solution and Submit must wait for or request one.
        /// </summary>
        private string _powChallenge, _powNonce;
        /// <summary>
        /// The moment the challenge arrived. Submit adds _powMinFill seconds plus one to it before
        /// it may send.
        /// </summary>
        private DateTime _powIssued;
        private int _powMinFill;
        /// <summary>
        /// The running fetch-and-solve job. Submit waits on it, and EnsurePow uses its completion
        /// to decide whether a new challenge is needed.
        /// </summary>
        private Task _powTask;

        // status page
        private readonly Label _sState, _sInfo, _sSteps;
        private readonly TextBox _sLink;
        private readonly Button _sUse, _sRefresh, _sOpen, _sForget;
        private readonly System.Windows.Forms.Timer _poll;
        /// <summary>
        /// The state last shown on the status page. The poll timer only asks the portal again while
        /// this is "pending" or "approved_vpn_wait".
        /// </summary>
        private string _lastState;
        private readonly Panel _sLoginBox;
        private readonly TextBox _sLogin, _sPw;
        private readonly Button _sSignIn;
        private readonly Label _sLoginErr;
        private readonly LinkLabel _sToRegister, _sHaveLink;

        public MainForm(Env env, string[] gameArgs, string[] args, string shot)
        {
            _env = env;
            _gameArgs = gameArgs;
            _args = args;
            _shot = shot;
            // With --rfu-autoplay, Done starts the game itself, once, as soon as a check leaves
            // Play enabled.
            _autoplay = args.Contains("--rfu-autoplay");
            if (_autoplay) env.Log("autoplay: started by RFClient.exe (direct start); Play follows when the game is ready");
            _pc = new PortalClient(env);

            Text = "RF Unity";
            if (L.IsRtl) { RightToLeft = RightToLeft.Yes; RightToLeftLayout = true; }
            AutoScaleMode = AutoScaleMode.Font;
            Font = new Font("Segoe UI", 9f);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(720, 560);
            // Tabbed: game, registration and status.
            _tabs = new TabControl { Location = new Point(8, 8), Size = new Size(704, 544) };
            _pgGame = new TabPage(L.S("tab_game"));
            _pgReg = new TabPage(L.S("tab_register"));
            _pgStatus = new TabPage(L.S("tab_status"));
            _tabs.TabPages.AddRange(new[] { _pgGame, _pgReg, _pgStatus });
            Controls.Add(_tabs);
            // If the icon cannot be extracted from the launcher's file, the exception is swallowed
            // and the window keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(env.ExePath); } catch (Exception) { }

            var title = new Label
            {
                Text = "RF Unity",
                Font = new Font("Segoe UI", 16f, FontStyle.Bold),
                ForeColor = Accent,
                AutoSize = true,
                Location = new Point(12, 10)
            };

            var lblFolder = new Label
            {
                Text = L.S("folder"),
                AutoSize = true,
                Location = new Point(14, 60)
            };

            _txtFolder = new TextBox
            {
                Location = new Point(110, 57),
                Size = new Size(460, 23),
                ReadOnly = true
            };

            _btnFolder = new Button
            {
                Text = L.S("change"),
                Location = new Point(578, 56),
                Size = new Size(106, 26)
            };
            _btnFolder.Click += delegate { PickFolder(); };

            _lnkPickGame = new LinkLabel
            {
                Text = L.S("pickgame"),
                AutoSize = true,
                Location = new Point(108, 84),
                Font = new Font("Segoe UI", 8f)
            };
            _lnkPickGame.LinkClicked += delegate { PickGameFolder(); };

            _lblStatus = new Label
            {
                Location = new Point(14, 106),
                Size = new Size(670, 138)
            };

            _bar = new ProgressBar
            {
                Location = new Point(14, 250),
                Size = new Size(670, 18),
                Maximum = 1000,
                Style = ProgressBarStyle.Continuous
            };

            _lblDetail = new Label
            {
                Location = new Point(14, 272),
                Size = new Size(670, 18),
                ForeColor = Dim
            };

            _lblVpn = new Label
            {
                Location = new Point(14, 296),
                Size = new Size(670, 42)
            };

            _lblVersions = new Label
            {
                Location = new Point(14, 340),
                Size = new Size(670, 18),
                ForeColor = Dim,
                Font = new Font("Segoe UI", 8f)
            };

            _btnRepair = new Button
            {
                Text = L.S("repair"),
                Location = new Point(14, 456),
                Size = new Size(140, 34)
            };
            _btnRepair.Click += delegate { StartCheck(Mode.Repair); };

            _btnFeedback = new Button
            {
                Text = L.S("feedback"),
                Location = new Point(162, 456),
                Size = new Size(170, 34)
            };
            // The feedback window gets the installed version when a check has already run, and
            // null before that.
            _btnFeedback.Click += delegate { using (var f = new FeedbackForm(_env, _pc, _u != null ? _u.InstalledVersion : null)) f.ShowDialog(this); };

            _btnRetry = new Button
            {
                Text = L.S("retry"),
                Location = new Point(400, 456),
                Size = new Size(120, 34)
            };
            _btnRetry.Click += delegate { StartCheck(Mode.Check); };

            _btnMain = new Button
            {
                Text = L.S("play"),
                Location = new Point(528, 450),
                Size = new Size(156, 42),
                Font = new Font("Segoe UI", 11f, FontStyle.Bold)
            };
            _btnMain.Click += delegate { MainClick(); };

            _lnkRemoveVpn = new LinkLabel
            {
                Text = L.S("conn_remove"),
                AutoSize = true,
                Location = new Point(14, 368),
                Font = new Font("Segoe UI", 8f)
            };
            _lnkRemoveVpn.LinkClicked += delegate { RemoveVpn(); };

            // Server: auto / EU / KZ. ServerModes must stay index-aligned with _cmbServer.Items.
            var lblServer = new Label
            {
                Text = L.S("server_mode"),
                AutoSize = true,
                Location = new Point(14, 404)
            };
            _cmbServer = new ComboBox
            {
                Location = new Point(130, 400),
                Size = new Size(190, 23),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            _cmbServer.Items.AddRange(new object[] { ServerItem("auto"), ServerItem("eu"), ServerItem("kz") });
            // IndexOf gives -1 for a stored server that is not in ServerModes, and Math.Max turns
            // that into 0, "auto". For example, a stored "us" gives -1, which becomes index 0.
            _cmbServer.SelectedIndex = Math.Max(0, Array.IndexOf(ServerModes, _env.Server));
            // A server fixed by configuration cannot be changed here. The handler below also
            // returns early in that case.
            _cmbServer.Enabled = !_env.ServerFixed;
            _cmbServer.SelectedIndexChanged += (sender, e) =>
            {
                var v = ServerModes[Math.Max(0, _cmbServer.SelectedIndex)];
                // This handler is attached after the initial SelectedIndex is set, so only a
                // player's choice reaches it. Picking the value already in use changes nothing.
                if (_env.ServerFixed || v == _env.Server) return;
                _env.Log("server chosen in the window: " + v + " (was " + _env.Server + ", in use " + _env.Region + ")");
                _env.SetState("server", v);
                _env.Server = v;
                _regionChosen = false;
                // While a check, a play or the game is running, the new server only applies to the
                // next check, and the label says so. Otherwise a check starts at once and settles
                // the region.
                if (_busy || _gameRunning || _playing) { _lblServerNext.Visible = true; return; }
                StartCheck(Mode.Check);
            };
            _lblServerNext = new Label
            {
                Text = L.S("conn_mode_next"),
                AutoSize = true,
                Location = new Point(330, 404),
                ForeColor = Dim,
                Visible = false
            };

            _chkHd = new CheckBox
            {
                Text = L.S("hd_textures"),
                Location = new Point(14, 428),
                Size = new Size(500, 22),
                Checked = _env.WantGroup(Env.HdGroup),
                Visible = false
            };
            // The box stays hidden until UpdateHd finds the "hd_chars" group in a manifest.
            // Changes made by code pass through _hdSync and do not call HdToggled.
            _chkHd.CheckedChanged += delegate { if (!_hdSync) HdToggled(); };

            _pgGame.Controls.AddRange(new Control[]
            {
                title, lblFolder, _txtFolder, _btnFolder, _lnkPickGame, _lblStatus, _bar, _lblDetail,
                _lblVpn, _lblVersions, _btnRepair, _btnFeedback, _btnRetry, _btnMain, _lnkRemoveVpn, lblServer, _cmbServer, _lblServerNext,
                _chkHd
            });
            // Enter anywhere on the window presses the main button, whether it reads Play or
            // Install.
            AcceptButton = _btnMain;

            // y is the running top edge of the next registration row. RegField moves it down by 44
            // for each field, and the race row by 34.
            int y = 12;
            var lblReg = new Label { Text = L.P("reg.sub"), Location = new Point(14, y - 4), Size = new Size(670, 42) };
            _rHave = new Label { Location = new Point(14, y + 38), Size = new Size(670, 18), ForeColor = Accent };
            _pgReg.Controls.Add(lblReg);
            _pgReg.Controls.Add(_rHave);
            y += 58;
            _rLogin = RegField("login", L.P("reg.login"), ref y, false);
            _rPw = RegField("password", L.P("reg.password"), ref y, true);
            _rMeter = new Label { Location = new Point(500, _rPw.Top + 3), Size = new Size(190, 18), ForeColor = Dim };
            _pgReg.Controls.Add(_rMeter);
            _rPw2 = RegField("password2", L.P("reg.password2"), ref y, true);
            // One keyboard hint, placed beside the second password box, serves both
            // password boxes.
            _kbReg = new KeyboardHint(_pgReg, new Point(500, _rPw2.Top + 1), new Point(538, _rPw2.Top + 3), 158, _rPw, _rPw2);
            _rEmail = RegField("email", L.P("reg.email"), ref y, false);
            _rDiscord = RegField("discord", L.P("reg.discord"), ref y, false);
            _pgReg.Controls.Add(new Label { Text = L.P("reg.race"), Location = new Point(14, y - 9), Size = new Size(200, 42), TextAlign = ContentAlignment.MiddleLeft });
            _rRace = new ComboBox { Location = new Point(220, y), Size = new Size(270, 23), DropDownStyle = ComboBoxStyle.DropDownList };
            _rRace.Items.AddRange(new object[] { L.P("reg.race_any"), L.P("race.bellato"), L.P("race.cora"), L.P("race.accretia") });
            _rRace.SelectedIndex = 0;
            _pgReg.Controls.Add(_rRace);
            y += 34;
            _rHeard = RegField("heard", L.P("reg.heard"), ref y, false);

            _rAgree = new CheckBox { Text = L.P("reg.agree_html"), Location = new Point(14, y), Size = new Size(670, 22) };
            var rules = new LinkLabel { Text = L.S("reg_rules"), AutoSize = true, Location = new Point(32, y + 22) };
            var privacy = new LinkLabel { Text = L.S("reg_privacy"), AutoSize = true, Location = new Point(200, y + 22) };
            rules.LinkClicked += delegate { OpenUrl(new Uri(_env.Portal, "#rules").ToString()); };
            privacy.LinkClicked += delegate { OpenUrl(new Uri(_env.Portal, "privacy").ToString()); };
            y += 18;
            _pgReg.Controls.AddRange(new Control[] { _rAgree, rules, privacy });
            var agreeErr = new Label { Location = new Point(14, y + 22), Size = new Size(670, 16), ForeColor = Warn };
            _rFieldErr["agree"] = agreeErr;
            _pgReg.Controls.Add(agreeErr);
            y += 42;

            _rPow = new Label { Location = new Point(14, y), Size = new Size(670, 18), ForeColor = Dim };
            _rErr = new Label { Location = new Point(14, y + 20), Size = new Size(470, 44), ForeColor = Warn };
            _rSubmit = new Button { Text = L.P("reg.submit"), Location = new Point(500, y + 22), Size = new Size(184, 36), Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
            _pgReg.Controls.AddRange(new Control[] { _rPow, _rErr, _rSubmit });
            _rSubmit.Click += delegate { Submit(); };

            // The login is checked when focus leaves the box, not on every keystroke, so the
            // portal is asked at most once per edit.
            _rLogin.Leave += delegate { CheckLogin(); };
            _rPw.TextChanged += delegate
            {
                // Rules.Score rates the password against the login, and the score selects the text
                // key "pw.s" plus the score. An empty password clears the meter instead of showing
                // a score.
                int s = Rules.Score(_rPw.Text, _rLogin.Text);
                _rMeter.Text = _rPw.Text.Length == 0 ? "" : L.P("pw.s" + s);
            };

            // The status page. The sign-in panel belongs to it: a signed-in launcher token answers the
            // status question through the portal, so there is no need to fish the link out of the e-mail.
            _sState = new Label { Location = new Point(14, 14), Size = new Size(670, 30), Font = new Font("Segoe UI", 13f, FontStyle.Bold) };
            _sInfo = new Label { Location = new Point(14, 50), Size = new Size(670, 150) };
            _sSteps = new Label { Location = new Point(14, 204), Size = new Size(670, 160) };
            _sRefresh = new Button { Text = L.S("st_refresh"), Location = new Point(14, 456), Size = new Size(140, 34) };
            _sOpen = new Button { Text = L.S("st_open"), Location = new Point(162, 456), Size = new Size(190, 34) };
            _sForget = new Button { Text = L.S("st_forget"), Location = new Point(460, 456), Size = new Size(224, 34) };

            _sLoginBox = new Panel { Location = new Point(14, 110), Size = new Size(670, 240), Visible = false };
            _sLoginBox.Controls.Add(new Label { Text = L.S("lg_login"), Location = new Point(0, 3), Size = new Size(200, 18) });
            // The sign-in boxes allow 12 characters, the same limit RegField gives the login and
            // password fields.
            _sLogin = new TextBox { Location = new Point(206, 0), Size = new Size(220, 23), MaxLength = 12 };
            _sLoginBox.Controls.Add(new Label { Text = L.S("lg_password"), Location = new Point(0, 37), Size = new Size(200, 18) });
            _sPw = new TextBox { Location = new Point(206, 34), Size = new Size(220, 23), MaxLength = 12, UseSystemPasswordChar = true };
            _sSignIn = new Button { Text = L.S("lg_signin"), Location = new Point(480, 12), Size = new Size(170, 36), Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
            _sLoginErr = new Label { Location = new Point(0, 78), Size = new Size(670, 78), ForeColor = Warn };
            _kbStatus = new KeyboardHint(_sLoginBox, new Point(432, 35), new Point(206, 59), 220, _sPw);
            _sToRegister = new LinkLabel { Text = L.S("lg_register"), AutoSize = true, Location = new Point(0, 158) };
            _sHaveLink = new LinkLabel { Text = L.S("lg_have_link"), AutoSize = true, Location = new Point(0, 182), Font = new Font("Segoe UI", 8f) };
            _sLink = new TextBox { Location = new Point(0, 206), Size = new Size(520, 23), Visible = false };
            _sUse = new Button { Text = L.S("st_use"), Location = new Point(528, 204), Size = new Size(142, 26), Visible = false };
            _sLoginBox.Controls.AddRange(new Control[] { _sLogin, _sPw, _sSignIn, _sLoginErr, _sToRegister, _sHaveLink, _sLink, _sUse });

            _pgStatus.Controls.AddRange(new Control[] { _sState, _sInfo, _sSteps, _sLoginBox, _sRefresh, _sOpen, _sForget });
            // The sign-in panel overlaps the info labels, so it goes on top of them.
            _sLoginBox.BringToFront();
            _sSignIn.Click += delegate { SignInClick(); };
            KeyEventHandler key = (s, e) =>
            {
                // Enter in either box signs in. SuppressKeyPress keeps the key from going on to
                // the text box.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; SignInClick(); }
            };
            _sLogin.KeyDown += key;
            _sPw.KeyDown += key;
            _sToRegister.LinkClicked += delegate { _tabs.SelectedTab = _pgReg; };
            // The box for pasting a status link and its button stay hidden until the player asks
            // for them.
            _sHaveLink.LinkClicked += delegate { _sLink.Visible = _sUse.Visible = true; _sLink.Focus(); };
            _sUse.Click += delegate
            {
                // TokenFrom yields null when the pasted text holds no token. The player is told
                // and nothing stored changes.
                var tok = PortalClient.TokenFrom(_sLink.Text);
                if (tok == null) { MessageBox.Show(this, L.S("st_badlink"), "RF Unity"); return; }
                // A status link replaces any sign-in. The launcher token and the stored access
                // data are deleted, so RefreshStatus and PlayFlow use the link's token from then
                // on. If saving fails, the token only lasts this session and the player is warned.
                bool saved = Secret.Save(_env, "status_token", tok);
                Secret.Delete(_env, "launcher_token");
                Secret.Delete(_env, "vpn_conf");
                _env.Log("status link: " + (saved ? "stored" : "NOT stored (this session only)"));
                _sLink.Text = "";
                RefreshStatus();
                if (!saved) SecretWarning(true);
            };
            _sRefresh.Click += delegate { RefreshStatus(); };
            _sForget.Click += delegate
            {
                bool signed = Secret.Load(_env, "launcher_token") != null;
                // The question depends on whether a sign-in exists. Answering Yes deletes the
                // launcher token, the status token and the access data alike.
                if (MessageBox.Show(this, L.S(signed ? "st_signout_ask" : "st_forget_ask"), "RF Unity", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                Secret.Delete(_env, "launcher_token");
                Secret.Delete(_env, "status_token");
                Secret.Delete(_env, "vpn_conf");
                RefreshStatus();
            };
            _sOpen.Click += delegate
            {
                var tok = Secret.Load(_env, "status_token");
                // Only a status token can open the status page. It goes after '#', so it stays in
                // the browser and is not part of the request. A language other than English adds a
                // lang query, e.g. "de" gives status?lang=de#token.
                if (tok != null) OpenUrl(new Uri(_env.Portal, "status" + (L.Lang != "en" ? "?lang=" + L.Lang : "")) + "#" + tok);
            };
            // Keeps the status fresh while it may still change.
            _poll = new System.Windows.Forms.Timer { Interval = 30000 };
            // The timer ticks every 30 seconds, but it only asks the portal while the state can
            // still change.
            _poll.Tick += delegate { if (_lastState == "pending" || _lastState == "approved_vpn_wait") RefreshStatus(); };
            _poll.Start();
            KeyboardHint.Attach(this, _kbStatus, _kbReg);

            // Any click in the window cancels the autoplay countdown at once. Registered after the
            // controls exist.
            HookCountdownCancel(this);
            // Clicks on the form's own background, which the child controls' handlers do not see,
            // also cancel the countdown.
            MouseDown += delegate { StopCountdown("cancelled by a click in the window"); };
            // Only the register page needs the challenge, and we don't want to mine one for everyone who
            // looks at the Game page.
            _tabs.SelectedIndexChanged += delegate
            {
                // EnsurePow does not restart a challenge that is running or already solved, so
                // switching tabs back and forth costs nothing.
                if (_tabs.SelectedTab == _pgReg) EnsurePow();
                if (_tabs.SelectedTab == _pgStatus) RefreshStatus();
            };
            // Options that only serve one test; the player never passes them.
            string pageArg = Program.Opt(args, "--rfu-tab");

            Shown += delegate
            {
                // --rfu-tab selects the starting page by index 0 to 2. Any other value, or text
                // that is not a number, is ignored.
                if (pageArg != null && int.TryParse(pageArg, out var p) && p >= 0 && p < 3) _tabs.SelectedIndex = p;
                UpdateFolder();
                // --rfu-verify begins with a full repair instead of a plain check.
                StartCheck(args.Contains("--rfu-verify") ? Mode.Repair : Mode.Check);
                StartVpnProbe();
                var fill = Program.Opt(args, "--rfu-fill-login");
                // After 800 ms on a pool thread, the sign-in fields are filled and submitted on
                // the UI thread. This only happens when the status page is the starting page, and
                // the password comes from an environment variable.
                if (fill != null && _tabs.SelectedTab == _pgStatus) ThreadPool.QueueUserWorkItem(_ =>
                {
                    Thread.Sleep(800);
                    BeginInvokeSafe(new Action(() => { _sLogin.Text = fill; _sPw.Text = Environment.GetEnvironmentVariable("RFU_TEST_PASSWORD") ?? ""; SignInClick(); }));
                });
                var k = Array.IndexOf(args, "--rfu-test-register");
                // The option must be followed by a login and an e-mail. k + 2 < Length makes sure
                // both arguments exist before they are read.
                if (k >= 0 && k + 2 < args.Length)
                {
                    _tabs.SelectedTab = _pgReg;
                    var login = args[k + 1];
                    var mail = args[k + 2];
                    var pw = Environment.GetEnvironmentVariable("RFU_TEST_PASSWORD") ?? "";
                    BeginInvokeSafe(new Action(() =>
                    {
                        _rLogin.Text = login; _rPw.Text = _rPw2.Text = pw;
                        _rEmail.Text = mail; _rAgree.Checked = true;
                        Submit();
                    }));
                }
                // Test only: shows the sign-in dialog for a screenshot, then closes.
                if (_shot != null && args.Contains("--rfu-shot-signin"))
                {
                    BeginInvokeSafe(new Action(() =>
                    {
                        using (var f = new SignInForm(_env, _pc, _shot)) f.ShowDialog(this);
                        Close();
                    }));
                }
                else if (_shot != null && _tabs.SelectedIndex != 0)
                    ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(fill != null ? 4000 : 2500); BeginInvokeSafe(new Action(Shot)); });
            };

            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                // A self-update may be copying over the very file that is
                // running: exiting then leaves a half-written client behind.
                if (_u != null && _u.Applying) { e.Cancel = true; return; }
                // A registration or sign-in request is in flight: closing now
                // would throw the player's own answer away before the portal
                // has heard it.
                if (_sending)
                {
                    e.Cancel = true;
                    // SentDone sees this flag once the answer is in and closes the window then.
                    _closeWhenSent = true;
                    _env.Log("close: waiting for the portal's answer");
                    return;
                }
                // In every other case the running check is asked to stop, and the close goes
                // ahead.
                if (_u != null) _u.Cancel = true;
            };
        }

        /// <summary>Called once a request's answer is in: carries out a restart or a close that was put off
        /// while the request was in flight. True if the window is being closed.</summary>
        private bool SentDone()
        {
            // A restart always closes the window too, because it sets _closeWhenSent. A true
            // result tells the caller to leave the controls alone.
            if (_restartWhenSent)
            {
                _env.Log("self-update: restarting after the portal's answer");
                Program.Restart(_env, _args);
                _closeWhenSent = true;
            }
            if (!_closeWhenSent) return false;
            Close();
            return true;
        }

        /// <summary>
        /// Adds a label, a text box and an error label at the current y, and registers the error
        /// label under name. It then moves y down by 44. MaxLength is 254 for email, 120 for heard,
        /// 37 for discord and 12 for everything else.
        /// </summary>
        private TextBox RegField(string name, string label, ref int y, bool password)
        {
            _pgReg.Controls.Add(new Label { Text = label, Location = new Point(14, y + 3), Size = new Size(200, 18) });
            var tb = new TextBox { Location = new Point(220, y), Size = new Size(270, 23), UseSystemPasswordChar = password,
                MaxLength = name == "email" ? 254 : (name == "heard" ? 120 : (name == "discord" ? 37 : 12)) };
            var err = new Label { Location = new Point(220, y + 24), Size = new Size(470, 16), ForeColor = Warn, Font = new Font("Segoe UI", 8f) };
            _rFieldErr[name] = err;
            _pgReg.Controls.Add(tb);
            _pgReg.Controls.Add(err);
            y += 44;
            return tb;
        }

        /// <summary>The player's text for an answer code.</summary>
        public static string ErrText(string code)
        {
            // An empty code is treated as "server_error". Any code containing "vpn" in any case,
            // e.g. "vpn_key_error", shows the not-ready text. Other codes use their own localized
            // text when one exists, and otherwise the generic failure text with the code.
            if (string.IsNullOrEmpty(code)) code = "server_error";
            if (code.IndexOf("vpn", StringComparison.OrdinalIgnoreCase) >= 0) return L.S("conn_not_ready");
            return L.HasP("err." + code) ? L.P("err." + code) : L.S("conn_failed", code);
        }

        // Progress and log callbacks are routinely delivered after the window
        // has been disposed (closed, or a check still running in a tab when
        // the form goes away); BeginInvoke then throws synchronously on the
        // background thread, which surfaces as a crash.
        private void BeginInvokeSafe(Action a)
        {
            // The handle and disposal checks cover the usual case. The catch covers a window that
            // closes between the check and the call.
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); }
            catch (Exception) { }
        }

        private static void OpenUrl(string url)
        {
            // Only http and https addresses reach Process.Start, and anything else is dropped
            // without a message. Failures to start the browser are swallowed.
            if (!url.StartsWith("https://") && !url.StartsWith("http://")) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception) { }
        }

        /// <summary>UI call issued from the background play thread. Unlike BeginInvokeSafe this blocks,
        /// so a dialog can answer before the caller decides what to do; a window that is gone ends the
        /// operation quietly, and an exception raised inside the window keeps its message as the reason.</summary>
        private sealed class WindowGone : Exception { }
        private void Ui(Action a)
        {
            // Queues the action and returns at once. The play thread does not wait, and nothing
            // happens if the window is gone.
            BeginInvokeSafe(a);
        }
        private void UiSync(Action a)
        {
            Exception inner = null;
            try
            {
                if (IsDisposed || !IsHandleCreated) throw new WindowGone();
                // The action's own exception is caught inside the UI call, so Invoke does not wrap
                // it. It is rethrown below with a "window:" prefix, and Play reports it as E1.
                Invoke(new Action(() => { try { a(); } catch (Exception x) { inner = x; } }));
            }
            catch (ObjectDisposedException) { throw new WindowGone(); }
            catch (InvalidOperationException)
            {
                // Handle destroyed between the check and the call, or the window asked to shut down.
                if (IsDisposed || !IsHandleCreated) throw new WindowGone();
                // Any other InvalidOperationException while the window still exists is passed on
                // unchanged.
                throw;
            }
            if (inner != null) throw new InvalidOperationException("window: " + inner.Message, inner);
        }

        /// <summary>Player text for a connection failure code: what it means, what to do about it, and where
        /// the log is.</summary>
        public static string ConnText(Env env, string code, int native)
        {
            var dll = Updater.ComponentDir(env);
            var svc = TunnelConfig.InstallDir;
            string text;
            if (code == "C1") text = L.S("conn_e_download", code);
            else if (code == "C2") text = L.S("conn_e_blocked", code, dll);
            else if (code == "C3") text = L.S("conn_e_elevate", code, native);
            else if (code.StartsWith("C4-") && int.TryParse(code.Substring(3), out int nat))
                text = (nat == 3 || nat == 6 || nat == 8)
                    ? L.S("conn_e_install_av", code, dll, svc)
                    : L.S("conn_install_failed", code);
            else if (code == "C5") text = L.S("conn_e_service", code, svc);
            else if (code == "C6") text = L.S("conn_e_noanswer", code);
            else if (code == "C7") text = L.S("conn_e_pipe", code);
            else if (code == "C8") text = L.S("conn_e_unreachable", code);
            else if (code == "C9") text = L.S("conn_e_refused", code);
            else if (code == "C10") text = L.S("conn_e_busy", code);
            else text = L.S("conn_failed", code);
            // Every text ends with a line that gives the log's path.
            return text + "\n" + L.S("conn_log", env.LogPath);
        }

        private static string Yes(bool b) { return b ? "yes" : "no"; }

        private bool _playing;

        /// <summary>Phase timings for the launcher log. The connection can take ten to twenty seconds and
        /// a failure is otherwise indistinguishable from a hang; each phase line carries the time since
        /// the previous one (begun at the click), so the report shows exactly how long every step took.</summary>
        private sealed class PlaySteps
        {
            private readonly Env _env;
            private readonly Stopwatch _sw = Stopwatch.StartNew();
            private long _at;
            public string Current = "click";
            public PlaySteps(Env env) { _env = env; }
            public void Step(string name, string detail)
            {
                // Logs the time since the click and the time spent in the previous step, then
                // makes name the current step. For example, a step at 1200 ms after one begun at
                // 400 ms logs "(probe: 800 ms)".
                long ms = _sw.ElapsedMilliseconds;
                _env.Log(string.Format(CultureInfo.InvariantCulture, "play: [{0,6} ms] {1}{2}   ({3}: {4} ms)",
                    ms, name, string.IsNullOrEmpty(detail) ? "" : " - " + detail, Current, ms - _at));
                Current = name;
                _at = ms;
            }
            public void Note(string s)
            {
                // Adds a line within the current step without ending it.
                _env.Log(string.Format(CultureInfo.InvariantCulture, "play: [{0,6} ms]   {1}: {2}",
                    _sw.ElapsedMilliseconds, Current, s));
            }
            public void Fail(string what)
            {
                // Reports the failure against the step that was running and how long that step had
                // taken so far.
                long ms = _sw.ElapsedMilliseconds;
                _env.Log(string.Format(CultureInfo.InvariantCulture, "play: [{0,6} ms] FAILED in step \"{1}\" after {2} ms: {3}",
                    ms, Current, ms - _at, what));
            }
        }

        private void Play()
        {
            // Checked and set on the UI thread before any work is queued, so a second click or the
            // countdown cannot start a second play.
            if (_busy) return;
            _busy = true;
            _btnMain.Enabled = _btnRetry.Enabled = _btnRepair.Enabled = _chkHd.Enabled = false;
            _playing = true;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string err = null;
                // Every phase below logs its own line with the elapsed time, so the
                // report shows exactly how long each step took.
                var steps = new PlaySteps(_env);
                try
                {
                    err = PlayFlow(steps);
                    // Only the first line of the player's text goes into the log.
                    steps.Step("end", err == null ? "the game was played" : "shown: " + err.Split('\n')[0]);
                }
                catch (WindowGone) { steps.Step("end", "the window was closed"); return; }
                catch (ConnException x)
                {
                    steps.Fail(x.Code + (x.Native != 0 ? " (" + x.Native + ")" : "") + " " + x.Message + (x.InnerException != null ? "\n" + x.InnerException : ""));
                    // The service's own log carries the reason the exit-code mapping cannot know.
                    if (x.Code == "C5" || x.Code == "C6" || x.Code == "C7") _env.Log("play: the service's log:\n" + VpnClient.ServiceLogTail(25));
                    // The exit-code mapping in ConnText picks the text from the code and the
                    // native value.
                    err = ConnText(_env, x.Code, x.Native);
                }
                catch (Exception x) { steps.Fail("E1 " + x); err = ConnText(_env, "E1", 0); }
                BeginInvokeSafe(new Action(() =>
                {
                    _busy = false;
                    _btnRetry.Enabled = _btnRepair.Enabled = !_gameRunning;
                    _btnMain.Enabled = _chkHd.Enabled = !_gameRunning;
                    _playing = false;
                    // If the server was changed during play, the hint that the choice applies
                    // later becomes visible now.
                    _lblServerNext.Visible = !_regionChosen;
                    if (err != null) { SetStatus(err, true); _lblVpn.Text = _vpnText; }
                }));
            });
        }

        /// <summary>Runs on the background thread: connects if the game server is not reachable directly,
        /// starts the game and waits for it. Returns the text to show, or null.</summary>
        private string PlayFlow(PlaySteps steps)
        {
            string host; int port;
            _env.GameServer(out host, out port);
            // The current Windows account's SID, and below the SID the installed component serves.
            // They are compared to decide whether the component must be installed again for this
            // user.
            var sid = VpnClient.CurrentSid();
            bool installed = VpnClient.Installed();
            var allowed = installed ? VpnClient.AllowedSid() : null;
            steps.Step("start", string.Format("launcher {0} at {1} (internet zone mark: {2}, elevated: {3}), Windows {4}, game server {5}:{6}, connection component installed: {7}{8}",
                _env.Own.ToString(3), _env.ExePath, Yes(Motw.Has(_env.ExePath)), Yes(TunnelInstaller.IsElevated()), Environment.OSVersion.Version,
                host, port, Yes(installed), installed ? " (for " + (allowed == sid ? "this user" : allowed ?? "?") + ")" : ""));
            bool tunnel = false;
            bool https = false;
            string token = null;
            // A forced "https" transport skips the direct try. Otherwise the game server is probed
            // with a 1500 ms timeout, and if it answers no connection is set up at all.
            bool direct = _env.Transport != "https" && Env.Reachable(host, port, 1500);
            steps.Step("probe", "game server directly reachable: " + Yes(direct));
            if (!direct)
            {
                var lt = Secret.Load(_env, "launcher_token");
                var conf = Secret.Load(_env, "vpn_conf");
                bool fresh = false;
                steps.Note("stored: sign-in " + Yes(lt != null) + ", access data " + Yes(conf != null));
                // With neither a sign-in nor a status link, the sign-in dialog is shown modally
                // through UiSync, and the play thread waits for it.
                if (lt == null && Secret.Load(_env, "status_token") == null)
                {
                    steps.Step("sign-in dialog", null);
                    ApiResult signIn = null;
                    var dr = DialogResult.Cancel;
                    UiSync(() =>
                    {
                        using (var f = new SignInForm(_env, _pc, null))
                        {
                            dr = f.ShowDialog(this);
                            signIn = f.Result;
                        }
                    });
                    steps.Note("dialog: " + dr + (signIn != null ? ", state " + signIn.Str("state") : ""));
                    // Abort from the dialog means the player chose to register, so the
                    // registration page is shown.
                    if (dr == DialogResult.Abort)
                    {
                        Ui(() => _tabs.SelectedTab = _pgReg);
                        return L.S("conn_need_register");
                    }
                    if (signIn == null) return L.S("conn_need_login");
                    lt = Secret.Load(_env, "launcher_token");
                    conf = Secret.Load(_env, "vpn_conf");
                    // Access data that came with this sign-in counts as fresh. The status check
                    // below is then skipped, and WaitReady runs before the connection.
                    fresh = conf != null;
                    if (signIn.Str("state") != "approved")
                    {
                        Ui(() => _tabs.SelectedTab = _pgStatus);
                        return StateMessage(signIn.Str("state"));
                    }
                }
                // A stored sign-in is checked with the portal. A bad token signs out, and an
                // unapproved state deletes the access data. A network failure lets play go on with
                // what is stored.
                if (lt != null && !fresh)
                {
                    steps.Step("status", null);
                    var st = _pc.LauncherStatus(lt);
                    steps.Note("answer " + st.Status + " " + (st.Ok ? "state " + st.Str("state") : st.Code));
                    if (st.Code == "bad_token")
                    {
                        SignedOut();
                        Ui(() => _tabs.SelectedTab = _pgStatus);
                        return L.S("conn_signin_again");
                    }
                    if (st.Ok && st.Str("state") != "approved")
                    {
                        Secret.Delete(_env, "vpn_conf");
                        Ui(() => _tabs.SelectedTab = _pgStatus);
                        return StateMessage(st.Str("state"));
                    }
                    var vpn = st.Obj("vpn");
                    var key = vpn != null && vpn.ContainsKey("key") ? Convert.ToString(vpn["key"]) : null;
                    // The public key derived from the stored data's private key is compared with
                    // the key the portal reports. If they differ, the access was re-issued, and
                    // the stored copy is dropped so it is fetched again below.
                    if (conf != null && key != null && ConfKey(conf) != key)
                    {
                        steps.Note("stored access data replaced on the server");
                        Secret.Delete(_env, "vpn_conf");
                        conf = null;
                    }
                }
                // The launcher token is preferred, and the status token is used only without a
                // sign-in.
                token = lt ?? Secret.Load(_env, "status_token");
                if (_env.Transport == "https" && token == null) return L.S("conn_need_login");
                // Unless the transport is forced to "wireguard", the web route is tried first. A
                // non-null text ends the play, and null means go on, with https telling which way.
                if (_env.Transport != "wireguard" && token != null)
                {
                    var shown = TryHttps(steps, lt != null, token, out https);
                    if (shown != null) return shown;
                }
                if (!https)
                {
                    // Signed in but without access data, the portal is asked for it. Each failure
                    // code maps to its own text, and anything unexpected becomes E2.
                    if (conf == null && lt != null)
                    {
                        steps.Step("access data", "signed in");
                        Ui(() => SetStatus(L.S("conn_preparing"), false));
                        var conn = _pc.LauncherConnect(lt);
                        steps.Note("answer " + conn.Status + " " + (conn.Ok ? "ok" : conn.Code));
                        if (!conn.Ok || conn.Str("conf") == null)
                        {
                            if (conn.Code == "bad_token")
                            {
                                SignedOut();
                                Ui(() => _tabs.SelectedTab = _pgStatus);
                                return L.S("conn_signin_again");
                            }
                            if (conn.Code == "no_vpn") return L.S("conn_pending");
                            if (conn.Code == "vpn_not_configured") return L.S("conn_not_ready");
                            if (conn.Code == "network") return L.S("conn_noserver");
                            return ConnText(_env, "E2", 0);
                        }
                        conf = conn.Str("conf");
                        Secret.Save(_env, "vpn_conf", conf);
                        fresh = true;
                    }
                    else if (conf == null)
                    {
                        steps.Step("access data", "status link");
                        var linkVpn = _pc.Vpn(Secret.Load(_env, "status_token"));
                        steps.Note("answer " + linkVpn.Status + " " + (linkVpn.Ok ? "ok" : linkVpn.Code));
                        if (!linkVpn.Ok)
                        {
                            // For a status link, a bad token also reads as still pending, not as a
                            // sign-out.
                            if (linkVpn.Code == "no_vpn" || linkVpn.Code == "bad_token") return L.S("conn_pending");
                            if (linkVpn.Code == "vpn_not_configured" || linkVpn.Code == "vpn_key_error") return L.S("conn_not_ready");
                            if (linkVpn.Code == "network") return L.S("conn_noserver");
                            return ConnText(_env, "E2", 0);
                        }
                        // The status link's answer body is itself the access data, read as UTF-8.
                        conf = Encoding.UTF8.GetString(linkVpn.Raw);
                        Secret.Save(_env, "vpn_conf", conf);
                    }
                    // Only new access data with a sign-in is waited for. A status link cannot ask
                    // whether the access is active.
                    if (fresh && lt != null)
                    {
                        steps.Step("wait ready", null);
                        WaitReady(lt);
                    }
                    // Read again, since a dialog may have taken time. The component is installed
                    // when it is missing or serves a different SID. An installed component with no
                    // recorded SID counts as usable.
                    installed = VpnClient.Installed();
                    allowed = installed ? VpnClient.AllowedSid() : null;
                    if (!installed || (allowed != null && allowed != sid))
                    {
                        steps.Step("install ask", installed ? "installed for another Windows user (" + allowed + "): again for this one" : "not installed");
                        bool yes = false;
                        UiSync(() =>
                        {
                            yes = MessageBox.Show(this, L.S("conn_install_ask"), "RF Unity", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
                        });
                        steps.Note("answer: " + Yes(yes));
                        if (!yes) return L.S("conn_declined");
                        steps.Step("component download", Updater.ComponentDir(_env));
                        Ui(() => SetStatus(L.S("conn_files"), false));
                        string license;
                        // Uses the current check's Updater, or a new one if no check ran. It
                        // returns the component's file, and a license file or null.
                        var dll = (_u ?? new Updater(_env)).FetchVpnFiles(out license);
                        var endpoint = TunnelConfig.DefaultEndpoint;
                        // If the access data cannot be parsed, the installer gets the fixed
                        // endpoint instead.
                        try { endpoint = WgConf.Parse(conf, null, true).EndpointText; } catch (FormatException) { }
                        // Paths go through Program.Join so that spaces in folders survive the
                        // command line.
                        var cmd = "--install-service --for-sid " + sid
                            + " --dll " + Program.Join(new[] { dll })
                            + (license != null ? " --license " + Program.Join(new[] { license }) : "")
                            + " --endpoint " + Program.Join(new[] { endpoint })
                            + " --rfu-log " + Program.Join(new[] { _env.LogPath });
                        steps.Step("install (elevated)", "UAC prompt");
                        int exit;
                        // RunElevated returns false when the elevation prompt is declined, which
                        // is reported the same as answering No.
                        if (!VpnClient.RunElevated(_env, cmd, out exit)) return L.S("conn_declined");
                        steps.Note("installer exit code " + exit);
                        // A nonzero exit becomes "C4-" plus the code, so ConnText can pick the
                        // text. Success without the service being present is "C4-0".
                        if (exit != 0)
                            throw new ConnException("C4-" + exit, "the elevated installer ended with " + exit + " (see the install: lines above)") { Native = exit };
                        if (!VpnClient.Installed())
                            throw new ConnException("C4-0", "the installer reported success, but the service is not there");
                    }
                    steps.Step("connect", "service start + pipe");
                    Ui(() => { SetStatus(L.S("conn_connecting"), false); _bar.Style = ProgressBarStyle.Marquee; });
                    // The service answers with text. "ok up" starts a success, and "err refused"
                    // starts a refusal of the access data.
                    var answer = VpnClient.Up(conf, TunnelConfig.PipeName, true);
                    steps.Note("answer: " + answer);
                    if (answer.StartsWith("err refused"))
                    {
                        // The server no longer knows the stored access: fetch it once more and try again.
                        steps.Step("access data again", null);
                        Secret.Delete(_env, "vpn_conf");
                        var statusToken = Secret.Load(_env, "status_token");
                        string renewed = null;
                        // A sign-in fetches the access data again and waits until it is active. A
                        // status link only fetches it again. There is one retry, and if both fail
                        // the old answer stands.
                        if (lt != null)
                        {
                            var again = _pc.LauncherConnect(lt);
                            if (again.Ok && again.Str("conf") != null)
                            {
                                renewed = again.Str("conf");
                                Secret.Save(_env, "vpn_conf", renewed);
                                WaitReady(lt);
                            }
                        }
                        else if (statusToken != null)
                        {
                            var againVpn = _pc.Vpn(statusToken);
                            if (againVpn.Ok)
                            {
                                renewed = Encoding.UTF8.GetString(againVpn.Raw);
                                Secret.Save(_env, "vpn_conf", renewed);
                            }
                        }
                        if (renewed != null)
                        {
                            conf = renewed;
                            steps.Step("connect again", null);
                            answer = VpnClient.Up(conf, TunnelConfig.PipeName, true);
                            steps.Note("answer: " + answer);
                        }
                    }
                    // Any answer other than "ok up", even after the retry, logs the service's log
                    // and shows E3.
                    if (!answer.StartsWith("ok up"))
                    {
                        Ui(() => _bar.Style = ProgressBarStyle.Continuous);
                        _env.Log("play: the service's log:\n" + VpnClient.ServiceLogTail(25));
                        return ConnText(_env, "E3", 0);
                    }
                    tunnel = true;
                    var iniHost = host;
                    // Through the tunnel, the game host is taken from the access data, not from
                    // rfclient.ini.
                    host = TunnelConfig.GameHostFor(conf);
                    steps.Note("game server address through the connection: " + host + ":" + port + (iniHost != host ? " (rfclient.ini host " + iniHost + " is not used)" : ""));
                    steps.Step("wait for the game server", host + ":" + port);
                    var sw = Stopwatch.StartNew();
                    while (!Env.Reachable(host, port, 1500) && sw.Elapsed.TotalSeconds < 25) Thread.Sleep(500);
                    Ui(() => _bar.Style = ProgressBarStyle.Continuous);
                    if (!Env.Reachable(host, port, 1500))
                    {
                        var state = "";
                        try
                        {
                            // The service's status is logged and the tunnel taken down. Errors
                            // here are swallowed, since the player already gets conn_noserver.
                            state = VpnClient.Call("status", TunnelConfig.PipeName, false, 2000);
                            VpnClient.Call("down", TunnelConfig.PipeName, false, 2000);
                        }
                        catch (Exception) { }
                        steps.Note("server not reachable through the connection, " + state);
                        return L.S("conn_noserver");
                    }
                }
            }
            if (https) return PlayHttps(steps, token);

            steps.Step("game", tunnel ? "through the connection component" : "direct");
            // Through the tunnel the game gets -rfHost and -rfPort. The port is written with the
            // invariant culture.
            var gameArgs = tunnel
                ? _gameArgs.Concat(new[] { "-rfHost", host, "-rfPort", port.ToString(CultureInfo.InvariantCulture) }).ToArray()
                : _gameArgs;
            Process game;
            var failed = Program.LaunchGame(_env, gameArgs, out game);
            if (failed != null)
            {
                // If the game fails to start, the tunnel it was brought up for is taken down.
                if (tunnel) { try { VpnClient.Call("down", TunnelConfig.PipeName, false, 2000); } catch (Exception) { } }
                return L.S("launchfailed", failed);
            }
            string watch = null;
            if (tunnel)
            {
                // Asks the service to watch the game's process ID. A failed call is only logged,
                // and the launcher then waits for the game itself.
                try { watch = VpnClient.Call("watch " + game.Id, TunnelConfig.PipeName, false, 2000); }
                catch (Exception x) { _env.Log("watch: " + x.Message); }
            }
            // The service takes the connection down when the game ends: the launcher has nothing left to do.
            if (!tunnel || (watch != null && watch.StartsWith("ok", StringComparison.Ordinal)))
            {
                // A game that exits at once is reported with its exit code, and the tunnel is
                // taken down.
                if (!Program.GameKeepsRunning(_env, game))
                {
                    if (tunnel) { try { VpnClient.Call("down", TunnelConfig.PipeName, false, 2000); } catch (Exception) { } }
                    return L.S("launchfailed", "exit code " + game.ExitCode);
                }
                // ExitAfterStart never returns normally: it throws WindowGone.
                return ExitAfterStart(steps);
            }
            // The launcher only waits here when the service did not take over the watch. It
            // minimizes, waits for exit, takes the tunnel down itself and restores the window.
            _gameRunning = true;
            Ui(() =>
            {
                SetStatus(L.S("game_running"), false);
                _lblVpn.Text = tunnel ? L.S("conn_on") : _vpnText;
                WindowState = FormWindowState.Minimized;
            });
            game.WaitForExit();
            _gameRunning = false;
            if (tunnel) { try { VpnClient.Call("down", TunnelConfig.PipeName, false, 2000); } catch (Exception) { } }
            Ui(() =>
            {
                SetStatus(L.S("game_closed"), false);
                WindowState = FormWindowState.Normal;
                Activate();
            });
            return null;
        }

        /// <summary>Checks whether the game can go through the web connection. Returns the text to show,
        /// or null to go on (with <c>https</c> telling which way).</summary>
        private string TryHttps(PlaySteps steps, bool signedIn, string token, out bool https)
        {
            https = false;
            // BaseFor yields null when no relay address can be used. That is fatal only when the
            // transport is forced to "https", where it shows C9. Otherwise the tunnel path
            // continues.
            var relay = HttpsTransport.BaseFor(_env, _env.RelayUrl);
            if (relay == null)
            {
                steps.Note("web connection: no usable address (" + (_env.RelayUrl ?? _env.Portal.ToString()) + ")");
                return _env.Transport == "https" ? ConnText(_env, "C9", 0) : null;
            }
            steps.Step("web check", relay.Scheme + "://" + relay.Authority + relay.AbsolutePath);
            Ui(() => SetStatus(L.S("conn_connecting"), false));
            var check = HttpsTransport.Check(_env, relay, token);
            steps.Note("answer " + check);
            if (check.Ok)
            {
                // Marks the web route and keeps the relay address for PlayHttps.
                https = true;
                _relayBase = relay;
                return null;
            }
            if (check.Status == 401)
            {
                // A 401 for a status link means the account is still pending. For a sign-in it
                // means the token expired, so the player is signed out.
                if (!signedIn) return L.S("conn_pending");
                SignedOut();
                Ui(() => _tabs.SelectedTab = _pgStatus);
                return L.S("conn_signin_again");
            }
            if (check.Status == 403)
            {
                Ui(() => _tabs.SelectedTab = _pgStatus);
                return signedIn ? L.S("conn_not_ready") : L.S("conn_pending");
            }
            // Only the "auto" transport may fall back. Returning null with https false lets
            // PlayFlow go on to the tunnel.
            if (_env.Transport == "auto" && check.Fallback)
            {
                steps.Note("web connection not available: the connection component is used instead");
                return null;
            }
            // The HTTP status is passed as the native value shown in the text.
            return ConnText(_env, check.ConnCode, check.Status);
        }

        /// <summary>The game runs on its own: the launcher closes.</summary>
        private string ExitAfterStart(PlaySteps steps)
        {
            steps.Step("exit", "the game runs on its own; the launcher closes");
            Ui(() => SetStatus(L.S("game_running"), false));
            // The 1.2 s pause lets the player read the status before the window closes. The thrown
            // WindowGone makes Play log a closed window and skip restoring the controls.
            Thread.Sleep(1200);
            Ui(() => Close());
            throw new WindowGone();
        }

        private string PlayHttps(PlaySteps steps, string token)
        {
            // When the game client can use the relay itself, a ticket is requested. A 404 means
            // the server issues no tickets yet, and the launcher then carries the connection
            // itself through RunGameHttps.
            if (HttpsTransport.ClientSupportsRelay(_env))
            {
                steps.Step("game", "the game's own web connection");
                var ticket = HttpsTransport.GetTicket(_env, _relayBase, token);
                steps.Note("ticket: " + (ticket.Ok ? "issued" : ticket.ToString()));
                if (ticket.Ok)
                {
                    Process game;
                    var failed = Program.StartGameRelay(_env, _relayBase, ticket.Ticket, _gameArgs, out game);
                    if (failed != null) return failed;
                    return ExitAfterStart(steps);
                }
                if (ticket.Status == 401)
                {
                    SignedOut();
                    Ui(() => _tabs.SelectedTab = _pgStatus);
                    return L.S("conn_signin_again");
                }
                if (ticket.Status != 404) return ConnText(_env, ticket.ConnCode, ticket.Status);
                steps.Note("the server issues no tickets yet: the launcher's own connection is used");
            }
            steps.Step("game", "through the web connection");
            // The callback runs once the game has started. It sets _gameRunning, which afterwards
            // tells whether the game ever ran, so the closed message only appears then.
            var err = Program.RunGameHttps(_env, _relayBase, token, _gameArgs, p =>
            {
                _gameRunning = true;
                Ui(() =>
                {
                    SetStatus(L.S("game_running"), false);
                    _lblVpn.Text = L.S("conn_on");
                    WindowState = FormWindowState.Minimized;
                });
            });
            bool ran = _gameRunning;
            _gameRunning = false;
            if (err != null) return err;
            if (ran)
            {
                Ui(() =>
                {
                    SetStatus(L.S("game_closed"), false);
                    WindowState = FormWindowState.Normal;
                    Activate();
                });
            }
            return null;
        }

        private static string StateMessage(string state)
        {
            if (state == "pending") return L.S("conn_pending");
            if (state == "rejected" || state == "revoked") return L.S("conn_denied");
            // Any other state, including an unknown one, gives the generic failure with E4.
            return L.S("conn_failed", "E4");
        }

        private void SignedOut()
        {
            // The access data goes together with the sign-in, so no access is used without a valid
            // token.
            Secret.Delete(_env, "launcher_token");
            Secret.Delete(_env, "vpn_conf");
            _env.Log("sign-in: launcher token no longer valid");
        }

        /// <summary>The public key of the given access data, used to tell a re-issued access from
        /// one that is still good; null if it has no usable key.</summary>
        public static string ConfKey(string conf)
        {
            try
            {
                // Finds the first line starting with PrivateKey after line endings are normalized.
                // Data without such a line yields null.
                var l = conf.Replace("\r", "").Split('\n').FirstOrDefault(x => x.Trim().StartsWith("PrivateKey", StringComparison.Ordinal));
                if (l == null || l.IndexOf('=') < 0) return null;
                // The split is at the first '=' only, so base64 padding at the end of the key
                // stays intact. For example, "PrivateKey = abc=" gives "abc=" after trimming.
                var key = Convert.FromBase64String(l.Substring(l.IndexOf('=') + 1).Trim());
                // Only a 32-byte key gets a public key, as base64. Other lengths and bad base64
                // give null.
                return key.Length == 32 ? Convert.ToBase64String(Curve25519.PublicKey(key)) : null;
            }
            catch (FormatException) { return null; }
        }

        /// <summary>Waits up to ninety seconds for the portal to report the access as active.</summary>
        private void WaitReady(string lt)
        {
            Ui(() => { SetStatus(L.S("conn_preparing"), false); _bar.Style = ProgressBarStyle.Marquee; });
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < 90)
            {
                var r = _pc.LauncherStatus(lt);
                var vpn = r.Ok ? r.Obj("vpn") : null;
                // Convert.ToString of a boolean true gives "True", so that string is the test for
                // an active access.
                if (vpn != null && Convert.ToString(vpn.ContainsKey("active") ? vpn["active"] : null) == "True")
                {
                    _env.Log("play: access ready after " + (int)sw.Elapsed.TotalSeconds + " s");
                    return;
                }
                // A network failure keeps polling every 3 s. Any other refusal stops early, and
                // the caller connects anyway either way.
                if (!r.Ok && r.Code != "network") break;          // refused: nothing to wait for
                Thread.Sleep(3000);
            }
            _env.Log("play: access not confirmed after " + (int)sw.Elapsed.TotalSeconds + " s, trying anyway");
        }

        public static ApiResult SignIn(Env env, PortalClient pc, string login, string password)
        {
            // The login is trimmed, but the password is sent as typed.
            var r = pc.LauncherLogin(login.Trim(), password);
            if (r.Ok && r.Str("token") != null)
            {
                // Stored ends up true only when the token and, if present, the access data were
                // both saved, since &= keeps any failure. A sign-in also drops a status link.
                r.Stored = Secret.Save(env, "launcher_token", r.Str("token"));
                Secret.Delete(env, "status_token");
                if (r.Str("conf") != null) { r.Stored &= Secret.Save(env, "vpn_conf", r.Str("conf")); }
                else Secret.Delete(env, "vpn_conf");   // a state without an access: never trust an older one
                env.Log("sign-in: ok, state " + r.Str("state") + (r.Stored ? "" : ", NOT stored on this computer (this session only)"));
            }
            else env.Log("sign-in: " + r.Status + " " + r.Code);
            return r;
        }

        /// <summary>The player's text for a failed sign-in: a wrong login, a rate limit or no network keep
        /// their own messages, everything else is a server error.</summary>
        public static string SignInError(ApiResult r)
        {
            // The login, rate-limit and network codes are passed through as they are. Every other
            // code, including ones ErrText knows, is shown as a server error.
            return r.Code == "bad_login" || r.Code == "rate_limited" || r.Code == "network" ? ErrText(r.Code) : ErrText("server_error");
        }

        // ---------------- sign-in ----------------

        private void SignInClick()
        {
            var l = _sLogin.Text.Trim();
            var p = _sPw.Text;
            // Both fields must be filled, and the login counts only after trimming.
            if (l.Length == 0 || p.Length == 0) { _sLoginErr.Text = L.S("lg_empty"); return; }
            _sSignIn.Enabled = false;
            _sLoginErr.Text = L.S("lg_signing");
            ThreadPool.QueueUserWorkItem(_ =>
            {
                ApiResult r;
                // Set on the worker thread so a close waits for the answer, and cleared in
                // finally. SentDone then runs first on the UI thread and may close or restart.
                _sending = true;
                try { r = SignIn(_env, _pc, l, p); }
                finally { _sending = false; }
                BeginInvokeSafe(new Action(() =>
                {
                    _sSignIn.Enabled = true;
                    if (SentDone()) return;
                    if (r.Ok)
                    {
                        _sPw.Text = "";
                        _sLoginErr.Text = "";
                        RefreshStatus();
                        if (!r.Stored) SecretWarning(true);
                        return;
                    }
                    _sLoginErr.Text = SignInError(r);
                    _sPw.SelectAll();
                    _sPw.Focus();
                }));
            });
        }

        // ---------------- registration ----------------

        private void EnsurePow()
        {
            // When a token of either kind is stored, a line notes that an application or sign-in
            // already exists.
            _rHave.Text = (Secret.Load(_env, "status_token") != null || Secret.Load(_env, "launcher_token") != null) ? L.S("reg_have") : "";
            // Nothing is started while a fetch runs or a solution is held. A finished task without
            // a nonce, after a failed fetch, gets a new challenge.
            if (_powTask != null && (_powNonce != null || !_powTask.IsCompleted)) return;
            NewChallenge();
        }

        private void NewChallenge()
        {
            // Cleared before the new job starts, so Submit never pairs an old nonce with a new
            // challenge.
            _powChallenge = _powNonce = null;
            _rPow.Text = L.P("reg.pow_working");
            _powTask = Task.Run(() =>
            {
                var r = _pc.Challenge();
                if (!r.Ok) { BeginInvokeSafe(new Action(() => _rPow.Text = ErrText(r.Code))); return; }
                var ch = r.Str("challenge");
                // Defaults of 18 bits and 8 seconds apply when the portal leaves these out.
                var bits = int.Parse(r.Str("bits") ?? "18", CultureInfo.InvariantCulture);
                var minFill = int.Parse(r.Str("minFillSeconds") ?? "8", CultureInfo.InvariantCulture);
                var issued = DateTime.UtcNow;
                // The solving runs on the task's thread, so the window stays responsive while it
                // works.
                var nonce = PortalClient.Solve(ch, bits);
                // All four values are set together on the UI thread, which is where Submit reads
                // them.
                BeginInvokeSafe(new Action(() => { _powChallenge = ch; _powNonce = nonce; _powIssued = issued; _powMinFill = minFill; _rPow.Text = L.P("reg.pow_done"); }));
            });
        }

        private void CheckLogin()
        {
            var v = _rLogin.Text;
            // Local rules come first. Only a non-empty login that passes them is sent to the
            // portal.
            var err = v.Length > 0 ? Rules.LoginError(v) : null;
            FieldErr("login", err);
            if (err != null || v.Length == 0) return;
            Task.Run(() =>
            {
                var r = _pc.LoginCheck(v);
                if (!r.Ok) return;
                // A failed request shows nothing. The result is applied only if the box still
                // holds the same login, so a late answer cannot mark a newer one.
                if (r.Str("ok") == "False") BeginInvokeSafe(new Action(() => { if (_rLogin.Text == v) FieldErr("login", r.Str("code") ?? "login_taken"); }));
            });
        }

        private void FieldErr(string field, string code)
        {
            Label l;
            // An unknown field name is ignored, and a null code clears the label.
            if (_rFieldErr.TryGetValue(field, out l)) l.Text = code == null ? "" : ErrText(code);
        }

        private bool ValidateForm()
        {
            var login = _rLogin.Text;
            var pw = _rPw.Text;
            // The e-mail is compared lowercased and the Discord name without a leading @. At least
            // one contact is required, and each given contact must be valid.
            var email = _rEmail.Text.Trim().ToLowerInvariant();
            var dc = _rDiscord.Text.Trim().TrimStart('@').ToLowerInvariant();
            var errs = new Dictionary<string, string>
            {
                { "login", Rules.LoginError(login) },
                { "password", Rules.PasswordError(pw, login) },
                { "password2", pw != _rPw2.Text ? "pw_mismatch" : null },
                { "email", email.Length == 0 && dc.Length == 0 ? "contact_required" : (email.Length > 0 && !Rules.EmailOk(email) ? "email_invalid" : null) },
                { "discord", dc.Length > 0 && !Rules.DiscordOk(dc) ? "discord_invalid" : null },
                { "agree", _rAgree.Checked ? null : "must_agree" }
            };
            // Every field is updated, so errors fixed since the last try disappear.
            foreach (var kv in errs) FieldErr(kv.Key, kv.Value);
            return errs.Values.All(v => v == null);
        }

        private void Submit()
        {
            _rErr.Text = "";
            if (!ValidateForm()) return;
            _rSubmit.Enabled = false;
            // Race index 0, "any", is sent as an empty string. "website" always goes empty.
            var fields = new Dictionary<string, object>
            {
                { "login", _rLogin.Text }, { "password", _rPw.Text }, { "password2", _rPw2.Text },
                { "email", _rEmail.Text.Trim() }, { "discord", _rDiscord.Text.Trim() },
                { "race", new[] { "", "bellato", "cora", "accretia" }[Math.Max(0, _rRace.SelectedIndex)] },
                { "heard", _rHeard.Text.Trim() }, { "lang", L.Lang }, { "agree", _rAgree.Checked }, { "website", "" }
            };
            var powTask = _powTask;
            Task.Run(() =>
            {
                // Waits up to a minute for the challenge job. Its failures are swallowed, since a
                // missing challenge is handled just below.
                if (powTask != null) { try { powTask.Wait(60000); } catch (Exception) { } }
                string ch = null, nonce = null;
                var issued = DateTime.UtcNow;
                var minFill = 8;
                // The proof-of-work fields are only written on the UI thread, so they are read
                // there too.
                Invoke(new Action(() => { ch = _powChallenge; nonce = _powNonce; issued = _powIssued; minFill = _powMinFill; }));
                // Without a solved challenge the form is not sent. An error shows, and a fresh
                // challenge starts.
                if (ch == null) { BeginInvokeSafe(new Action(() => { _rErr.Text = L.P("err.challenge_invalid"); _rSubmit.Enabled = true; NewChallenge(); })); return; }
                // The portal refuses a solution found the instant the form appears.
                var wait = issued.AddSeconds(minFill + 1) - DateTime.UtcNow;
                // For example, a challenge issued with an 8-second minimum and submitted 5 seconds
                // later waits 4 seconds, counting 4, 3, 2, 1 once a second.
                while (wait.TotalSeconds > 0)
                {
                    var w = wait;
                    BeginInvokeSafe(new Action(() => { _rPow.Text = L.S("reg_waitfill", (int)Math.Ceiling(w.TotalSeconds)); }));
                    Thread.Sleep(1000);
                    wait = issued.AddSeconds(minFill + 1) - DateTime.UtcNow;
                }
                fields["challenge"] = ch;
                fields["nonce"] = nonce;
                // The window stays open until the answer lands, however long the request takes.
                _sending = true;
                // Test only: in the field the same thing happens when the player closes the
                // window by hand while the request is still in flight.
                if (_args.Contains("--rfu-test-close-on-send")) BeginInvokeSafe(new Action(Close));
                bool saved = false;
                ApiResult r;
                try
                {
                    r = _pc.Apply(fields);
                    // A registration hands back the initial status token: stored the same way as one
                    // typed in by hand.
                    if (r.Ok && r.Str("token") != null)
                    {
                        // A new application replaces any sign-in and access data. A failed save is
                        // only logged, and the player is warned below.
                        try { saved = Secret.Save(_env, "status_token", r.Str("token")); Secret.Delete(_env, "launcher_token"); Secret.Delete(_env, "vpn_conf"); }
                        catch (Exception e) { _env.Log("registration: saving the status token failed: " + e); }
                        _env.Log("registration: application sent, token " + (saved ? "stored" : "NOT stored"));
                    }
                    else if (r.Ok) _env.Log("registration: answer without a token");
                }
                finally { _sending = false; }
                BeginInvokeSafe(new Action(() =>
                {
                    _rSubmit.Enabled = true;
                    if (SentDone()) return;   // the window was closed while the request was in flight
                    if (r.Ok && r.Str("token") != null)
                    {
                        if (!saved) SecretWarning(true);
                        _rPw.Text = _rPw2.Text = "";
                        _rPow.Text = L.S("reg_done");
                        // The solution has been used. EnsurePow starts a new one on the next
                        // visit, because the nonce is null and the task has completed.
                        _powChallenge = _powNonce = null;
                        _tabs.SelectedTab = _pgStatus;
                        return;
                    }
                    var code = r.Code ?? "server_error";
                    // A message the field already has a home for goes in its own box; the generic
                    // answers and the check's bookkeeping error stay in the red box under the form.
                    if (r.Field != null && _rFieldErr.ContainsKey(r.Field) && r.Field != "challenge") FieldErr(r.Field, code);
                    else _rErr.Text = ErrText(code);
                    // Anything that spoiled the check gets a fresh one; too_fast and rate keep the old solution.
                    if (code != "too_fast" && code != "rate_limited") NewChallenge();
                    else _rPow.Text = L.P("reg.pow_done");
                }));
            });
        }

        // ---------------- status ----------------

        private void RefreshStatus()
        {
            // A sign-in wins. The status token is read only when there is none.
            var lt = Secret.Load(_env, "launcher_token");
            var token = lt == null ? Secret.Load(_env, "status_token") : null;
            bool signedIn = lt != null || token != null;
            _sRefresh.Enabled = _sForget.Enabled = signedIn;
            _sOpen.Visible = token != null;           // The link belongs to the e-mail; a sign-in has none.
            _sForget.Text = L.S(lt != null ? "st_signout" : "st_forget");
            if (!signedIn)
            {
                // A secret that exists but could not be read shows why, together with the log
                // path, in the sign-in panel.
                ShowSignIn(Secret.LastReadError != null ? L.S("secret_unreadable", SecretReason(Secret.LastReadError), _env.LogPath) : null);
                return;
            }
            _sLoginBox.Visible = false;
            _sState.Text = L.P("st.loading");
            _sState.ForeColor = Accent;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // The request runs on a pool thread, and ShowStatus runs back on the UI thread.
                var r = lt != null ? _pc.LauncherStatus(lt) : _pc.Status(token);
                BeginInvokeSafe(new Action(() => ShowStatus(r, lt != null)));
            });
        }

        private void ShowSignIn(string message)
        {
            _sState.Text = L.S("lg_title");
            _sState.ForeColor = Accent;
            _sInfo.Text = L.S("lg_hint");
            _sSteps.Text = "";
            // Clearing the state stops the poll timer from asking again.
            _lastState = null;
            _sRefresh.Enabled = _sForget.Enabled = false;
            _sOpen.Visible = false;
            _sLoginBox.Top = 110;
            _sLoginBox.Visible = true;
            _sLoginErr.Text = message ?? "";
            // Focus goes to the password when a login is already typed.
            if (_tabs.SelectedTab == _pgStatus) (_sLogin.Text.Length > 0 ? _sPw : _sLogin).Focus();
        }

        private void ShowStatus(ApiResult r, bool signedIn)
        {
            if (!r.Ok)
            {
                // A status link with a bad token only shows the error text. A sign-in with one is
                // signed out, and the panel asks for a new sign-in.
                if (signedIn && r.Code == "bad_token")   // The sign-in is no longer valid.
                {
                    SignedOut();
                    _sForget.Text = L.S("st_forget");
                    ShowSignIn(L.S("lg_again"));
                    return;
                }
                _sState.Text = "";
                _sInfo.Text = ErrText(r.Code);
                _sSteps.Text = "";
                return;
            }
            var st = r.Str("state") ?? "?";
            _sState.Text = L.HasP("st.state_" + st) ? L.P("st.state_" + st) : st;
            // Approved shows green, pending the accent colour, and every other state the warning
            // colour.
            _sState.ForeColor = st == "approved" ? Color.FromArgb(30, 120, 50) : (st == "pending" ? Accent : Warn);
            var lines = new List<string>();
            lines.Add(L.P("st.login") + ": " + r.Str("login"));
            if (r.Str("createdAt") != null) lines.Add(L.P("st.created") + ": " + Day(r.Str("createdAt")));
            if (r.Str("decidedAt") != null) lines.Add(L.P("st.decided") + ": " + Day(r.Str("decidedAt")));
            if (!string.IsNullOrEmpty(r.Str("note"))) lines.Add(L.P("st.note") + ": " + r.Str("note"));
            lines.Add("");
            // Approved, revoked and pending have fixed texts. Other states use a localized text if
            // one exists, and otherwise an empty line.
            lines.Add(st == "approved" ? L.S("st_approved_text") : (st == "revoked" ? L.S("st_revoked_text") : (st == "pending" ? L.S("st_pending_text") : (L.HasP("st." + st + "_text") ? L.P("st." + st + "_text") : ""))));
            var vpn = r.Obj("vpn");
            _lastState = st;
            if (st == "approved" && vpn != null)
            {
                var act = Convert.ToString(vpn.ContainsKey("active") ? vpn["active"] : null) == "True";
                var verr = vpn.ContainsKey("error") && vpn["error"] != null ? Convert.ToString(vpn["error"]) : null;
                lines.Add(act ? L.S("st_conn_ready") : (verr != null ? L.S("st_conn_error", verr) : L.S("st_conn_wait")));
                // An approved access that is not yet active and has no error keeps the poll timer
                // running under a state of its own.
                if (!act && verr == null) _lastState = "approved_vpn_wait";
            }
            _sInfo.Text = string.Join("\n", lines);
            if (st == "approved")
            {
                _sSteps.Text = L.S("st_steps") + "\n" + L.P("st.step2_html", "login", r.Str("login") ?? "") + "\n" + L.P("st.step3");
            }
            else _sSteps.Text = "";
            // Rejected and revoked are final: the stored access data goes, and the sign-in panel is offered.
            bool denied = st == "rejected" || st == "revoked";
            if (denied) Secret.Delete(_env, "vpn_conf");
            // For a rejected or revoked state the panel sits lower, below the state text, and
            // offers a new sign-in.
            _sLoginBox.Top = 204;
            _sLoginBox.Visible = denied;
            if (denied) _sLoginErr.Text = "";
        }

        private static string Day(string iso)
        {
            DateTime d;
            // Text that does not parse is shown as it came. A parsed value is read as UTC and
            // shown in local time.
            if (!DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out d)) return iso;
            return d.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        }

        // ---------------- HD textures (server setting / player choice) ----------------

        private void UpdateHd()
        {
            // With no check yet, the lookup gets a null manifest.
            var g = Updater.FindGroup(_env, _u != null ? _u.LastManifest : null, Env.HdGroup);
            _hdSync = true; _chkHd.Checked = _env.WantGroup(Env.HdGroup); _hdSync = false;
            _chkHd.Visible = g != null;
            // The size shown is the group's stored size, or the sum of its files' stored sizes
            // when that is zero. Zero leaves the size out of the caption.
            long stored = g == null ? 0 : (g.StoredSize > 0 ? g.StoredSize : g.Files.Sum(e => e.Stored));
            _chkHd.Text = stored > 0 ? L.S("hd_textures_size", L.Size(stored)) : L.S("hd_textures");
            _chkHd.Enabled = !_busy && !_gameRunning && !_playing;
        }

        private void HdToggled()
        {
            bool want = _chkHd.Checked;
            // While a check, play or game runs, the tick is put back without saving anything.
            if (_busy || _gameRunning || _playing) { _hdSync = true; _chkHd.Checked = !want; _hdSync = false; return; }
            // Ticking only records the wish, and the check that follows downloads the files.
            if (want)
            {
                _env.SetState("hd_textures", "1");
                _env.Log("high quality textures: ticked");
                StartCheck(Mode.Check);
                return;
            }
            var g = Updater.FindGroup(_env, _u != null ? _u.LastManifest : null, Env.HdGroup);
            int n;
            long have = Updater.GroupOnDisk(_env, g, out n);
            // With no files on disk, unticking just records the choice.
            if (n == 0) { _env.SetState("hd_textures", "0"); _env.Log("high quality textures: unticked (nothing on disk)"); return; }
            var r = MessageBox.Show(this, L.S("hd_remove_ask", L.Size(have)), "RF Unity", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            // Yes removes the files, No keeps them and records the choice, and Cancel ticks the
            // box again.
            if (r == DialogResult.Cancel) { _hdSync = true; _chkHd.Checked = true; _hdSync = false; return; }
            if (r == DialogResult.No)
            {
                _env.SetState("hd_textures", "0");
                _env.Log("high quality textures: unticked, the player keeps the files (" + n + ")");
                SetStatus(L.S("hd_kept"), false);
                return;
            }
            // Files are not removed while the game runs from this folder.
            if (Updater.GameRunningIn(_env))
            {
                MessageBox.Show(this, L.S("hd_close_game"), "RF Unity", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _hdSync = true; _chkHd.Checked = true; _hdSync = false;
                return;
            }
            _env.SetState("hd_textures", "0");
            _busy = true;
            _btnMain.Enabled = _btnRetry.Enabled = _btnRepair.Enabled = _chkHd.Enabled = false;
            SetStatus(L.S("hd_removing"), false);
            Task.Run(() =>
            {
                int rn = 0, failed = 0; long freed = 0;
                // RemoveGroup returns how many files it could not remove. An exception counts as
                // one failure.
                try { failed = Updater.RemoveGroup(_env, g, out rn, out freed); }
                catch (Exception x) { _env.Log("high quality textures: remove: " + x.Message); failed = 1; }
                BeginInvokeSafe(new Action(() =>
                {
                    _busy = false;
                    SetStatus(failed == 0 ? L.S("hd_removed", L.Size(freed)) : L.S("hd_remove_partly", L.Size(freed), failed), failed > 0);
                    bool installed = _env.Installed;
                    // Install stays possible after a NotInstalled check. Play needs an
                    // installation with the game's program present.
                    _btnMain.Enabled = (_last != null && _last.State == State.NotInstalled) || (installed && File.Exists(_env.GameExe));
                    _btnRetry.Enabled = true; _btnRepair.Enabled = installed;
                    UpdateHd();
                }));
            });
        }

        // ---------------- check / install ----------------

        private void SetStatus(string text, bool warn)
        {
            _lblStatus.Text = text; _lblStatus.ForeColor = warn ? Warn : SystemColors.ControlText;
        }

        private string ServerItem(string m)
        {
            if (m != "auto") return L.S("server_" + m);
            // The auto item names the region only when auto is selected and a check has already
            // chosen a region.
            return _env.Server == "auto" && _env.Region != null && _regionChosen
                ? L.S("server_auto_now", L.S("server_" + _env.Region)) : L.S("server_auto");
        }

        private void ShowServer()
        {
            // Only the text of item 0 is replaced, and the selection is kept.
            if (_cmbServer.Items.Count > 0) _cmbServer.Items[0] = ServerItem("auto");
            _lblServerNext.Visible = !_regionChosen;
        }

        private void StartCheck(Mode mode)
        {
            // One check at a time, and none while the game runs.
            if (_busy || _gameRunning) return;
            StopCountdown(_cd != null ? "a new check started" : null);
            _busy = true;
            _btnMain.Enabled = _btnRetry.Enabled = _btnRepair.Enabled = _btnFolder.Enabled = _lnkPickGame.Enabled = _chkHd.Enabled = false;
            _bar.Style = ProgressBarStyle.Marquee;
            _lblDetail.Text = "";
            _u = new Updater(_env);
            long abortMb;
            // The megabyte value is shifted left by 20, e.g. 5 becomes 5 242 880 bytes.
            if (long.TryParse(Program.Opt(_args, "--rfu-test-abort-mb") ?? "", out abortMb)) _u.TestAbortBytes = abortMb << 20;
            _u.Progress = (s, done, total, detail) =>
            {
                BeginInvokeSafe(new Action(() =>
                {
                    SetStatus(s, false);
                    _lblDetail.Text = detail;
                    _bar.Style = total > 0 ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee;
                    // Scaled to 0 to 1000 and clamped. For example, 250 MB done of 1000 MB gives
                    // 250. An unknown total switches to marquee instead.
                    if (total > 0) _bar.Value = (int)Math.Max(0, Math.Min(1000, done * 1000 / total));
                }));
            };
            var u = _u;                    // queued work already holds it, so a later click cannot redirect it to another folder
            // The offer happens only on a plain check, once per window, and only when nothing is
            // installed.
            bool offer = mode == Mode.Check && !_offered && !_env.Installed;
            Task.Run(() =>
            {
                // The region is settled once per server choice. "auto" probes for it, and a chosen
                // server is used unless it is fixed.
                if (!_regionChosen)
                {
                    _regionChosen = true;
                    if (_env.Server == "auto") { Ui(() => SetStatus(L.S("server_probe"), false)); _env.ChooseRegion(); }
                    else if (!_env.ServerFixed) _env.UseRegion(_env.Server);
                    BeginInvokeSafe(new Action(ShowServer));
                }
                if (offer)
                {
                    _offered = true;
                    Installation best = null;
                    try { best = Installs.Best(_env); } catch (Exception x) { _env.Log("find: " + x.Message); }
                    if (best != null)
                    {
                        // The found installation is offered instead of running the check. Offer
                        // clears _busy and starts the next check.
                        BeginInvokeSafe(new Action(() => Offer(best)));
                        return;
                    }
                }
                Result r;
                try
                {
                    r = u.Run(mode, !_args.Contains("--rfu-selfupdated"));
                }
                catch (OperationCanceledException) { return; }
                catch (Exception x)
                {
                    _env.Log("error: " + x);
                    // Any other failure becomes ApplyFailed, with the message shown to the player.
                    r = new Result(State.ApplyFailed, L.S("applyfailed", x.Message), _env.Installed);
                }
                BeginInvokeSafe(new Action(() => Done(r)));
            });
        }

        private void Done(Result r)
        {
            _busy = false;
            _last = r;
            _env.Log("result: " + r.State);
            // A self-update restarts the launcher, unless a request is in flight. In that case
            // SentDone restarts it once the answer arrives.
            if (r.State == State.SelfUpdated)
            {
                if (_sending)
                {
                    // A registration or sign-in request is in flight: restarting now would drop the
                    // player's own answer. The restart follows once the answer is in.
                    _restartWhenSent = true;
                    _env.Log("self-update: restart after the portal's answer");
                    return;
                }
                Program.Restart(_env, _args);
                Close();
                return;
            }
            bool ok = r.State == State.UpToDate || r.State == State.Updated;
            // The status shows as a warning unless it is UpToDate or Updated. NotInstalled is also
            // shown plainly, since it is not a fault.
            SetStatus(r.Message + (ok && _u != null && _u.ShortcutNote != null ? "\n" + _u.ShortcutNote : ""), !ok && r.State != State.NotInstalled);
            _bar.Style = ProgressBarStyle.Continuous;
            _bar.Value = ok ? 1000 : 0;
            _lblDetail.Text = "";
            // The main button reads Install when nothing is installed or the folder is bad, and
            // when the game is missing but the launcher is online.
            bool install = r.State == State.NotInstalled || r.State == State.BadFolder || (!_env.Installed && r.State != State.Offline);
            _btnMain.Text = install ? L.S("install") : L.S("play");
            // Install is enabled only for NotInstalled, DownloadFailed and BadFolder. Play needs a
            // result that allows it and the game's program on disk.
            _btnMain.Enabled = install
                ? r.State == State.NotInstalled || r.State == State.DownloadFailed || r.State == State.BadFolder
                : r.CanPlay && File.Exists(_env.GameExe);
            _btnRetry.Enabled = true;
            _btnRepair.Enabled = _env.Installed && r.State != State.Offline;
            UpdateHd();
            UpdateFolder();
            if (_btnMain.Enabled) _btnMain.Focus();
            // Started by rfclient.exe: start the game on its own instead of asking the player to
            // click Play a second time.
            if (_autoplay && _shot == null && _btnMain.Enabled && _btnMain.Text == L.S("play"))
            {
                _autoplay = false;
                // An UpToDate check gets the countdown. Updated files start Play at once, since the
                // player has already waited.
                if (r.State == State.UpToDate) StartCountdown();
                else { _env.Log("autoplay: the game is ready (" + r.State + "), Play"); BeginInvokeSafe(Play); }
            }
            // Test hook: pretends the connection failed with the given code, so the captions can be
            // checked without needing a server.
            var forced = Program.Opt(_args, "--rfu-test-status-error");
            if (forced != null)
            {
                SetStatus(ConnText(_env, forced, 5), true);
                _lblVpn.Text = L.S("conn_off");
            }
            // On the Game page the screenshot is taken as soon as the check ends.
            if (_shot != null && _tabs.SelectedIndex == 0) Shot();
        }

        private void Shot()
        {
            // Failures to draw or save are only logged, and the window closes in any case.
            try
            {
                using (var bmp = new Bitmap(Width, Height))
                {
                    DrawTo(this, bmp);
                    bmp.Save(_shot, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            catch (Exception x) { _env.Log("shot: " + x.Message); }
            Close();
        }

        /// <summary>Paints a window into a bitmap of its size for the test screenshots. Mono's
        /// DrawToBitmap paints the form without its controls, so there the pending paints are done
        /// and the window's client area is copied from the screen.</summary>
        public static void DrawTo(Form f, Bitmap b)
        {
            if (Type.GetType("Mono.Runtime") == null) { f.DrawToBitmap(b, new Rectangle(0, 0, f.Width, f.Height)); return; }
            Application.DoEvents();
            using (var g = Graphics.FromImage(b)) g.CopyFromScreen(f.PointToScreen(Point.Empty), Point.Empty, f.ClientSize);
        }

        // Autoplay: when started by rfclient.exe and the game is ready, a three second countdown,
        // one tick a second, then Play; any click cancels it.
        private bool _autoplay;
        private System.Windows.Forms.Timer _cd;
        private int _cdLeft;
        private const int CountdownSeconds = 3;

        private void StartCountdown()
        {
            _env.Log("autoplay: the game is ready, Play in " + CountdownSeconds + " s");
            _cdLeft = CountdownSeconds;
            _cd = new System.Windows.Forms.Timer { Interval = 1000 };
            _cd.Tick += delegate
            {
                if (IsDisposed || _cd == null) return;
                // With three seconds the button shows 3, then 2, then 1, and Play starts on the
                // third tick.
                if (--_cdLeft > 0) { ShowCountdown(); return; }
                StopCountdown(null);
                _env.Log("autoplay: countdown over, Play");
                Play();
            };
            ShowCountdown();
            // A minimized window is restored so the player sees the countdown and can click to
            // cancel it.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            _cd.Start();
        }

        private void ShowCountdown()
        {
            _btnMain.Text = L.S("play_in", _cdLeft);
        }

        /// <summary>Stops the countdown (any click anywhere in the window). The only trace is the log.</summary>
        private void StopCountdown(string why)
        {
            // Calling this when no countdown runs does nothing. It always puts the Play caption
            // back.
            if (_cd == null) return;
            _cd.Stop();
            _cd.Dispose();
            _cd = null;
            _btnMain.Text = L.S("play");
            if (why != null) _env.Log("autoplay: " + why);
        }

        /// <summary>Any click that is not on the Play button or the server list, anywhere in the
        /// window, cancels the countdown (the button's own click handles Play itself). Runs once, after
        /// the controls exist.</summary>
        private void HookCountdownCancel(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                // The Play button and the server list, together with their children, are skipped.
                // Every other control, nested ones included, cancels the countdown.
                if (c != _btnMain && c != _cmbServer)
                {
                    c.MouseDown += delegate { StopCountdown("cancelled by a click in the window"); };
                    HookCountdownCancel(c);
                }
            }
        }

        private void MainClick()
        {
            StopCountdown(_cd != null ? "Play pressed during the countdown" : null);
            if (_btnMain.Text == L.S("install"))
            {
                // Checked on disk before anything is written.
                long freeSpace = 0;
                // If the drive cannot be read, free space stays 0.
                try { freeSpace = new DriveInfo(Path.GetPathRoot(_env.GameDir)).AvailableFreeSpace; } catch (Exception) { }
                long download = _last != null ? _last.Download : 0;
                long disk = _last != null ? _last.Disk : 0;
                // This only applies when the check reported a size. With 0 free space from a
                // failed read, the install is refused.
                if (disk > 0 && freeSpace < disk)
                {
                    MessageBox.Show(this, L.S("diskfull", L.Size(disk), L.Size(freeSpace)), "RF Unity",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                var msg = L.S("install_ask", _env.GameDir, L.Size(download), L.Size(disk), L.Size(freeSpace));
                // Files already on this computer are named, with their size and where they come
                // from.
                if (_last != null && _last.Local > 0)
                    msg += "\n\n" + L.S("install_ask_local", L.Size(_last.Local), _last.LocalFrom);
                if (MessageBox.Show(this, msg, "RF Unity", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                // Validated once more at the click.
                string refused = Updater.CheckFolder(_env.GameDir);
                if (refused != null)
                {
                    MessageBox.Show(this, refused, "RF Unity", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The folder is saved before the install starts.
                _env.SaveGameDir(_env.GameDir);
                StartCheck(Mode.Install);
                return;
            }
            Play();
        }

        /// <summary>The connection line above the Play button: whether the game server is reached through
        /// the connection component, directly, or not at all. Refreshed every ten seconds.</summary>
        private void StartVpnProbe()
        {
            var t = new System.Windows.Forms.Timer { Interval = 10000 };
            Action probe = () =>
            {
                // The probe is skipped while the game runs, so the label keeps its game text.
                if (_gameRunning) return;
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    string txt;
                    string host; int port; _env.GameServer(out host, out port);
                    string status = null;
                    // A 300 ms status call. An answer starting with "ok up " means the tunnel is
                    // up, and otherwise the server is probed directly with an 800 ms timeout.
                    try { if (VpnClient.Installed()) status = VpnClient.Call("status", TunnelConfig.PipeName, false, 300); } catch (Exception) { }
                    if (status != null && status.StartsWith("ok up ")) txt = L.S("conn_on");
                    else if (Env.Reachable(host, port, 800)) txt = L.S("conn_direct");
                    else txt = L.S("conn_off");
                    // The stored text is always updated, but the label only changes when no game
                    // is running.
                    BeginInvokeSafe(new Action(() => { _vpnText = txt; if (!_gameRunning) _lblVpn.Text = txt; }));
                });
            };
            t.Tick += delegate { probe(); };
            t.Start();
            probe();
        }

        private void UpdateFolder()
        {
            _txtFolder.Text = _env.GameDir;
            // The install folder can only be changed while nothing is installed and no check runs.
            _btnFolder.Enabled = !_busy && !_env.Installed;
            _lnkPickGame.Enabled = !_busy && !_gameRunning;
            _lblVersions.Text = L.S("versions", _u != null && _u.InstalledVersion != null ? _u.InstalledVersion : "-", _u != null && _u.ServerVersion != null ? _u.ServerVersion : "-", _env.Own.ToString(3));
            _lnkRemoveVpn.Visible = VpnClient.Installed();
        }

        private void PickFolder()
        {
            using (var dlg = new FolderBrowserDialog { Description = L.S("pick_folder"), ShowNewFolderButton = true })
            {
                try { dlg.SelectedPath = Directory.Exists(_env.GameDir) ? _env.GameDir : Path.GetDirectoryName(_env.GameDir); } catch (Exception) { }
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                var dir = dlg.SelectedPath;
                var why = Updater.CheckFolder(dir);
                // The result is compared with the localized not-empty message. Such a folder gets
                // an "RF Unity" subfolder, which is checked again.
                if (why == L.S("folder_notempty"))
                {
                    // A folder that is not empty gets a folder of its own for the game.
                    dir = Path.Combine(dir, "RF Unity");
                    why = Updater.CheckFolder(dir);
                }
                if (why != null)
                {
                    MessageBox.Show(this, why, "RF Unity", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                _env.SaveGameDir(dir);
                UpdateFolder();
                StartCheck(Mode.Check);
            }
        }

        // Points the launcher at an existing game folder. Only ever asked from an idle window.
        private void PickGameFolder()
        {
            if (_busy || _gameRunning) return;
            using (var dlg = new FolderBrowserDialog { Description = L.S("pickgame_desc"), ShowNewFolderButton = false })
            {
                try { dlg.SelectedPath = Directory.Exists(_env.GameDir) ? _env.GameDir : Path.GetDirectoryName(_env.GameDir); } catch (Exception) { }
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                var pick = Installs.Choose(dlg.SelectedPath);
                if (!pick.Usable)
                {
                    _env.Log("choose game folder: " + pick.Dir + " refused: " + pick.Problem);
                    MessageBox.Show(this, L.S("gamedir_bad", pick.Dir, L.S("gamedir_" + pick.Problem)),
                        "RF Unity", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                _env.Log("choose game folder: " + pick.Dir + " (version " + (pick.Version ?? "-") + (pick.Problem != null ? ", " + pick.Problem : "") + ")");
                // A folder picked by hand is final, so the automatic search does not offer another
                // one.
                _offered = true;
                _env.SaveGameDir(pick.Dir);
                UpdateFolder();
                StartCheck(Mode.Check);
            }
        }

        // A usable installation was found: whether to use it or to install into the chosen folder.
        // Nothing is ever moved.
        private void Offer(Installation best)
        {
            // StartCheck's task left _busy set when it chose the offer instead of the check, so it
            // is cleared here.
            _busy = false;
            _env.Log("found: asking whether to use " + best.Dir + " (version " + best.Version + ")");
            DialogResult r;
            using (var f = new FoundForm(_env, best, _shot)) r = f.ShowDialog(this);
            _env.Log("found: answer " + r);
            // In screenshot mode the window closes right after the dialog.
            if (_shot != null) { Close(); return; }
            if (r == DialogResult.Yes)
            {
                _env.Log("found: using the installation in " + best.Dir + " (version " + best.Version + ") instead of " + _env.GameDir);
                _env.SaveGameDir(best.Dir);
            }
            else _env.Log("found: " + best.Dir + " offered, the player installs into " + _env.GameDir);
            UpdateFolder();
            StartCheck(Mode.Check);
        }

        private void RemoveVpn()
        {
            try
            {
                int code;
                // A declined elevation prompt returns false, and nothing is shown.
                if (VpnClient.RunElevated(_env, "--uninstall-service --rfu-log " + Program.Join(new[] { _env.LogPath }), out code))
                {
                    _env.Log("remove component: exit code " + code);
                    // A nonzero exit is reported as "C4-" plus the code, the same as a failed
                    // install.
                    MessageBox.Show(this, code == 0 ? L.S("conn_removed") : ConnText(_env, "C4-" + code, code), "RF Unity");
                }
            }
            catch (ConnException x)
            {
                _env.Log("remove component: " + x.Code + " " + x.Message);
                MessageBox.Show(this, ConnText(_env, x.Code, x.Native), "RF Unity");
            }
            catch (Exception x) { _env.Log("remove component: " + x); MessageBox.Show(this, ConnText(_env, "E1", 0), "RF Unity"); }
            UpdateFolder();
        }

        /// <summary>Tells the player that what has just been written could not be stored on this computer
        /// and only lasts for this session.</summary>
        private void SecretWarning(bool saving)
        {
            SecretWarning(this, _env, saving);
        }

        /// <summary>Shared with other windows, so every sign-in gives the same warning:
        /// <c>owner</c> is the window the MessageBox belongs to.</summary>
        public static void SecretWarning(IWin32Window owner, Env env, bool saving)
        {
            // Saving reads the last write error, and reading the last read error. Without one, no
            // message appears.
            var why = saving ? Secret.LastError : Secret.LastReadError;
            if (why == null) return;
            MessageBox.Show(owner, L.S(saving ? "secret_not_saved" : "secret_unreadable", SecretReason(why), env.LogPath), "RF Unity", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public static string SecretReason(string err)
        {
            // The first word is the code and gets its localized text when one exists. The rest is
            // appended as it is, e.g. "E5 details" gives the text for "secret_r_E5" followed by "
            // details".
            var code = err.Split(' ')[0];
            return (L.HasP("secret_r_" + code) ? L.S("secret_r_" + code) : code) + (err.Length > code.Length ? err.Substring(code.Length) : "");
        }
    }
}
