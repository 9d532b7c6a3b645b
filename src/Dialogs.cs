/*
 * Builds the launcher's modal dialogs in code, with fixed pixel layouts. KeyboardHint puts a
 * keyboard-language badge and a Caps Lock warning next to password boxes; focus and key events
 * refresh it, and Attach adds form events and a 250 ms timer. SignInForm and FeedbackForm check
 * their input on the UI thread and run the portal call with Task.Run. They then return to the UI
 * thread with BeginInvoke to re-enable the button and show the outcome. When given a file path,
 * SignInForm and FoundForm save a PNG of themselves after a short delay and close on their own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace AldaRio
{
/// <summary>
/// Owns two labels it adds to the parent: the language badge and the Caps warning. It watches the
/// password boxes given to it, and all display logic goes through Refresh.
/// </summary>
public sealed class KeyboardHint
{
    /// <summary>
    /// Read once per process. The text before the first '+' forces the badge code, and a trailing
    /// "+caps" forces the warning; for example "de+caps" shows "DE" and the warning whatever has
    /// focus.
    /// </summary>
    private static readonly string TestKb = Environment.GetEnvironmentVariable("RFU_TEST_KB");
    private readonly Label _lang, _caps;
    private readonly TextBox[] _pw;
    private readonly ToolTip _tip = new ToolTip();
    /// <summary>
    /// The badge and caps positions are in parent client coordinates. capsWidth caps the width of
    /// the auto-sized warning so that long text wraps instead of spilling past the box. Refresh
    /// runs once at the end, so the badge has text before the first event.
    /// </summary>
    public KeyboardHint(Control parent, System.Drawing.Point badge, System.Drawing.Point caps, int capsWidth, params TextBox[] passwords)
    {
        _pw = passwords;
        _lang = new Label { Location = badge, Size = new System.Drawing.Size(34, 21), TextAlign = System.Drawing.ContentAlignment.MiddleCenter, BorderStyle = BorderStyle.FixedSingle,
            BackColor = System.Drawing.Color.FromArgb(236, 238, 244), ForeColor = System.Drawing.Color.FromArgb(40, 50, 90),
            Font = new System.Drawing.Font("Segoe UI", 8.5f, System.Drawing.FontStyle.Bold) };
        _caps = new Label { Location = caps, AutoSize = true, MaximumSize = new System.Drawing.Size(capsWidth, 0),
            ForeColor = System.Drawing.Color.FromArgb(170, 70, 20), Font = new System.Drawing.Font("Segoe UI", 8f, System.Drawing.FontStyle.Bold),
            Text = L.S("caps_on"), Visible = false };
        parent.Controls.Add(_lang);
        parent.Controls.Add(_caps);
        foreach (TextBox pw in passwords)
        {
            pw.GotFocus     += delegate { Refresh(); };
            pw.LostFocus    += delegate { Refresh(); };
            pw.KeyUp        += delegate (object s, System.Windows.Forms.KeyEventArgs e)
                               { if (e.KeyCode == Keys.CapsLock) Refresh(); };
        }
        Refresh();
    }

    /// <summary>
    /// Turns a culture into a badge code, for example "en" becomes "EN". The invariant culture
    /// reports "iv" and an empty name gives nothing, so both show "--", as does any exception.
    /// </summary>
    public static string Code(System.Globalization.CultureInfo c)
    {
        try { string n = c.TwoLetterISOLanguageName; return string.IsNullOrEmpty(n) || n == "iv" ? "--" : n.ToUpperInvariant(); }
        catch { return "--"; }
    }

    /// <summary>
    /// Works out the language code, layout name and Caps state, then changes the labels only where
    /// the new value differs. The timer can therefore call it four times a second without
    /// reassigning text each tick.
    /// </summary>
    public void Refresh()
    {
        // The test hook wins over the real input language. Any failure reading the current layout
        // falls back to "--" and "-".
        string code, layout;
        // Тест-крюк (когда TestKb задан): эмуляция раскладки и Caps.
        string forced = string.IsNullOrEmpty(TestKb) ? "" : TestKb.Split('+')[0].Trim().ToUpperInvariant();
        if (forced.Length > 0) { code = forced; layout = forced; }
        else try
        {
            InputLanguage cur = InputLanguage.CurrentInputLanguage;
            code     = Code(cur.Culture);
            layout   = cur.LayoutName;
        }
        catch { code = "--"; layout = "-"; }
        // Outside the test hook, the warning shows only while one of the watched password boxes
        // has focus and Caps Lock is on; with an empty box list it never shows.
        bool caps;
        if (!string.IsNullOrEmpty(TestKb) && TestKb.EndsWith("+caps", StringComparison.OrdinalIgnoreCase)) caps = true;
        else
        {
            bool pwFocused = false;
            foreach (TextBox p in _pw) if (p.Focused) { pwFocused = true; break; }
            caps = pwFocused && Control.IsKeyLocked(Keys.CapsLock);
        }
        // The tooltip is set only when the code text changes, so it keeps the layout name from the
        // last change of code.
        if (_lang.Text != code) { _lang.Text = code; _tip.SetToolTip(_lang, L.S("kb_tip", layout)); }
        if (_caps.Visible != caps) _caps.Visible = caps;
    }

    // Таймер (опрашивает глобальный Control.IsKeyLocked(CapsLock)) + события формы.
    public static void Attach(Form f, params KeyboardHint[] hints)
    {
        // One action refreshes every hint, so all hints on the form stay in step.
        Action all = delegate { foreach (KeyboardHint h in hints) h.Refresh(); };
        // Polling is needed because Caps Lock toggled while another window had focus raises no
        // KeyUp in these boxes.
        Timer t = new Timer { Interval = 250 };
        t.Tick += delegate { all(); };
        f.InputLanguageChanged += delegate { all(); };
        f.Activated            += delegate { all(); };
        f.Deactivate           += delegate { all(); };
        f.Shown                += delegate { all(); };
        // Stops and disposes the timer when the form closes, so Tick never touches disposed
        // labels.
        f.FormClosed           += delegate { t.Stop(); t.Dispose(); };
        t.Start();
    }
}
/// <summary>Окно входа: пароль маскируется, Enter жмёт "Войти".</summary>
public class SignInForm : Form
{
    /// <summary>
    /// The environment is used here only for logging screenshot failures; it is also passed through
    /// to the MainForm sign-in helpers.
    /// </summary>
    private readonly Env _env;
    private readonly PortalClient _pc;
    private readonly TextBox _login, _pw;
    private readonly Button _ok;
    private readonly Label _err;
    /// <summary>
    /// Set only on success, just before the dialog closes with OK; it stays null for Cancel and
    /// Abort.
    /// </summary>
    public ApiResult Result;        // успех без stored = только на сессию

    /// <summary>
    /// If shot is non-null, the form runs unattended: it saves itself to that path and closes
    /// without signing in.
    /// </summary>
    public SignInForm(Env env, PortalClient pc, string shot)
    {
        _env = env; _pc = pc;
        Text = "RF Unity - " + L.S("lg_title");
        if (L.IsRtl) { RightToLeft = RightToLeft.Yes; RightToLeftLayout = true; }
        Font = new System.Drawing.Font("Segoe UI", 9f); AutoScaleMode = AutoScaleMode.Font;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
        ClientSize = new System.Drawing.Size(460, 250);

        Controls.Add(new Label { Text = L.S("lg_hint"), Location = new System.Drawing.Point(14, 12), Size = new System.Drawing.Size(432, 54) });

        Controls.Add(new Label { Text = L.S("lg_login"), Location = new System.Drawing.Point(14, 75), Size = new System.Drawing.Size(140, 18) });
        // Login and password are both limited to 12 characters at input.
        _login = new TextBox { Location = new System.Drawing.Point(160, 72), Size = new System.Drawing.Size(200, 23),
                               MaxLength = 12 };
        Controls.Add(new Label { Text = L.S("lg_password"), Location = new System.Drawing.Point(14, 109), Size = new System.Drawing.Size(140, 18) });
        _pw = new TextBox { Location = new System.Drawing.Point(160, 106), Size = new System.Drawing.Size(200, 23),
                            MaxLength = 12, UseSystemPasswordChar = true };
        _err = new Label { Location = new System.Drawing.Point(14, 148), Size = new System.Drawing.Size(432, 30),
                           ForeColor = System.Drawing.Color.FromArgb(170, 70, 20) };
        LinkLabel reg = new LinkLabel { Text = L.S("lg_register"), AutoSize = true,
                                        Location = new System.Drawing.Point(14, 180) };
        // The badge sits just right of the password box and the warning just below it, and only
        // _pw is watched, so the login box never shows the warning.
        KeyboardHint hint = new KeyboardHint(this, new System.Drawing.Point(366, 107), new System.Drawing.Point(160, 131), 200, _pw);
        _ok = new Button { Text = L.S("lg_signin"), Location = new System.Drawing.Point(196, 206), Size = new System.Drawing.Size(140, 32),
                           Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold) };
        Button cancel = new Button { Text = L.S("lg_cancel"), Location = new System.Drawing.Point(344, 206), Size = new System.Drawing.Size(102, 32),
                                     DialogResult = DialogResult.Cancel };
        Controls.AddRange(new Control[] { _login, _pw, _err, reg, _ok, cancel });
        // Enter triggers Go through _ok and Esc closes with Cancel.
        AcceptButton = _ok; CancelButton = cancel;
        _ok.Click   += delegate { Go(); };
        reg.LinkClicked += delegate { DialogResult = DialogResult.Abort; Close(); };   // свой вход -> форма регистрации
        // Attach must come after the hint is built, and it wires this form's timer and events.
        KeyboardHint.Attach(this, hint);
        // A pool thread waits 1200 ms so the form can paint, then BeginInvoke runs the capture on
        // the UI thread, because DrawToBitmap needs the form's thread. A failed save is only
        // logged, and the form closes either way.
        if (shot != null) Shown += delegate { System.Threading.ThreadPool.QueueUserWorkItem(delegate
        { System.Threading.Thread.Sleep(1200); BeginInvoke((Action)delegate
        { try { using (System.Drawing.Bitmap b = new System.Drawing.Bitmap(Width, Height)) { MainForm.DrawTo(this, b); b.Save(shot, System.Drawing.Imaging.ImageFormat.Png); } }
          catch (Exception ex) { _env.Log("shot: " + ex.Message); } Close(); }); }); };
    }

    /// <summary>
    /// Checks the fields, then signs in off the UI thread, so the dialog stays responsive while the
    /// call runs.
    /// </summary>
    private void Go()
    {
        // Only the login is trimmed; the password is sent exactly as typed.
        string login = _login.Text.Trim(), pw = _pw.Text;
        if (login.Length == 0 || pw.Length == 0) { _err.Text = L.S("lg_empty"); return; }
        // Disabling _ok blocks a second sign-in from Enter or a click while one is running; both
        // result branches re-enable it.
        _ok.Enabled = false; _err.Text = L.S("lg_signing");
        Task.Run(delegate
        {
            ApiResult r = MainForm.SignIn(_env, _pc, login, pw);
            // Back on the UI thread. A failure keeps the dialog open with the error text and
            // selects the password so it can be retyped. A dialog the player closed meanwhile is
            // gone, and BeginInvoke then throws: there is nothing left to show the answer in.
            try { BeginInvoke((Action)delegate
            {
                _ok.Enabled = true;
                if (r.Ok)
                {
                    // The warning runs before DialogResult is set, so it appears while this dialog
                    // is still open.
                    if (!r.Stored) MainForm.SecretWarning(this, _env, true);
                    Result = r; DialogResult = DialogResult.OK; Close();
                }
                else { _err.Text = MainForm.SignInError(r); _pw.SelectAll(); _pw.Focus(); }
            }); }
            catch (InvalidOperationException) { }
        });
    }
}

/// <summary>
/// Offers an existing installation: Use returns Yes, and the other button or Esc returns No.
/// </summary>
public class FoundForm : Form
{
    public FoundForm(Env env, Installation inst, string shot)
    {
        Text = "RF Unity";
        if (L.IsRtl) { RightToLeft = RightToLeft.Yes; RightToLeftLayout = true; }
        Font = new System.Drawing.Font("Segoe UI", 9f); AutoScaleMode = AutoScaleMode.Font;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
        ClientSize = new System.Drawing.Size(520, 196);
        // A missing version shows as "-".
        Controls.Add(new Label
        {
            Text = L.S("found_ask", inst.Dir, inst.Version ?? "-"),
            Location = new System.Drawing.Point(14, 14), Size = new System.Drawing.Size(492, 96),
             Font = new System.Drawing.Font("Segoe UI", 9.5f) });
        Controls.Add(new Label
        {
            Text = L.S("found_note"),
            Location = new System.Drawing.Point(14, 112), Size = new System.Drawing.Size(492, 34),
            ForeColor = System.Drawing.Color.FromArgb(110, 110, 120),
            Font = new System.Drawing.Font("Segoe UI", 8f) });
        Button use = new Button { Text = L.S("found_use"),  Location = new System.Drawing.Point(156, 150), Size = new System.Drawing.Size(160, 34),
                                  Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold), DialogResult = DialogResult.Yes };
        Button here = new Button { Text = L.S("found_here"),  Location = new System.Drawing.Point(324, 150), Size = new System.Drawing.Size(182, 34),
                                   DialogResult = DialogResult.No };
        Controls.AddRange(new Control[] { use, here });
        AcceptButton = use; CancelButton = here;
        // The screenshot path works as in SignInForm but with an 800 ms delay. It also logs that
        // the offer was shown and always ends with No.
        if (shot != null) Shown += delegate { System.Threading.ThreadPool.QueueUserWorkItem(delegate
        { System.Threading.Thread.Sleep(800); BeginInvoke((Action)delegate
        { try { using (System.Drawing.Bitmap b = new System.Drawing.Bitmap(Width, Height)) { MainForm.DrawTo(this, b); b.Save(shot, System.Drawing.Imaging.ImageFormat.Png); } }
          catch (Exception ex) { env.Log("shot: " + ex.Message); } env.Log("found: offer shown (" + inst.Dir + ")"); DialogResult = DialogResult.No; Close(); }); }); };
    }
}

// Форма отзыва. Вес клиента не раздувается: скриншоты
// по кнопке (до 3 шт, только PNG/JPEG), Player.log - отдельной галкой, обычно выключена.
public class FeedbackForm : Form
{
    /// <summary>
    /// The client version is passed in by the caller and sent unchanged as client_version.
    /// </summary>
    private readonly Env _env; private readonly PortalClient _pc; private readonly string _clientVersion;
    private readonly ComboBox _cat;
    private readonly TextBox _title, _text, _where;
    private readonly ListBox _shots;
    private readonly CheckBox _log;
    private readonly Label _err;
    private readonly Button _send;

    public FeedbackForm(Env env, PortalClient pc, string clientVersion)
    {
        _env = env; _pc = pc; _clientVersion = clientVersion;
        Text = L.P("fb.title");
        if (L.IsRtl) { RightToLeft = RightToLeft.Yes; RightToLeftLayout = true; }
        Font = new System.Drawing.Font("Segoe UI", 9f); AutoScaleMode = AutoScaleMode.Font;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new System.Drawing.Size(620, 560);

        // y is a running top offset; each block advances it by its own height, so inserting a row
        // means shifting y for everything below.
        int y = 12;
        Controls.Add(new Label { Text = L.P("fb.category"), Location = new System.Drawing.Point(12, y + 3), Size = new System.Drawing.Size(150, 18) });
        _cat = new ComboBox { Location = new System.Drawing.Point(170, y), Size = new System.Drawing.Size(200, 23),
                              DropDownStyle = ComboBoxStyle.DropDownList };
        // The order of these items must match the category codes array in Send, because the
        // selected index picks the code.
        _cat.Items.AddRange(new object[] { L.P("fb.cat_bug"), L.P("fb.cat_balance"), L.P("fb.cat_idea"), L.P("fb.cat_other") });
        _cat.SelectedIndex = 0; Controls.Add(_cat);
        y += 34;

        Controls.Add(new Label { Text = L.P("fb.title_label"), Location = new System.Drawing.Point(12, y + 3), Size = new System.Drawing.Size(150, 18) });
        _title = new TextBox { Location = new System.Drawing.Point(170, y), Size = new System.Drawing.Size(436, 23), MaxLength = 120 };
        Controls.Add(_title);
        y += 34;

        Controls.Add(new Label { Text = L.P("fb.text"), Location = new System.Drawing.Point(12, y), Size = new System.Drawing.Size(594, 18) });
        _text = new TextBox { Location = new System.Drawing.Point(12, y + 20), Size = new System.Drawing.Size(594, 170),
                              Multiline = true, ScrollBars = ScrollBars.Vertical, MaxLength = 4000, AcceptsReturn = true };
        Controls.Add(_text);
        y += 200;

        Controls.Add(new Label { Text = L.P("fb.where"), Location = new System.Drawing.Point(12, y + 3), Size = new System.Drawing.Size(150, 18) });
        _where = new TextBox { Location = new System.Drawing.Point(170, y), Size = new System.Drawing.Size(436, 23), MaxLength = 200 };
        Controls.Add(_where);
        y += 34;

        Controls.Add(new Label { Text = L.P("fb.screenshots") + " - " + L.P("fb.screenshots_hint"),
                                 Location = new System.Drawing.Point(12, y), Size = new System.Drawing.Size(594, 18) });
        // Holds full file paths only; the files are read when Send runs.
        _shots = new ListBox { Location = new System.Drawing.Point(12, y + 20), Size = new System.Drawing.Size(430, 50) };
        Button addShot = new Button { Text = L.S("fb_add_shot"), Location = new System.Drawing.Point(450, y + 18), Size = new System.Drawing.Size(156, 26) };
        Button clearShots = new Button { Text = L.S("fb_clear"), Location = new System.Drawing.Point(450, y + 46), Size = new System.Drawing.Size(156, 26) };
        Controls.AddRange(new Control[] { _shots, addShot, clearShots });
        addShot.Click += delegate { AddShot(); };
        clearShots.Click += delegate { _shots.Items.Clear(); };
        y += 80;

        // Unchecked by default; the log is attached only when the user ticks this.
        _log = new CheckBox { Text = L.S("fb_log"), Location = new System.Drawing.Point(12, y), Size = new System.Drawing.Size(594, 22), Checked = false };
        Controls.Add(_log);
        Controls.Add(new Label { Text = L.S("fb_log_note"), Location = new System.Drawing.Point(30, y + 22), Size = new System.Drawing.Size(576, 32),
                                 ForeColor = System.Drawing.Color.FromArgb(110, 110, 120), Font = new System.Drawing.Font("Segoe UI", 8f) });
        y += 58;

        _err = new Label { Location = new System.Drawing.Point(12, y), Size = new System.Drawing.Size(430, 40),
                           ForeColor = System.Drawing.Color.FromArgb(170, 70, 20) };
        _send = new Button { Text = L.P("fb.submit"), Location = new System.Drawing.Point(450, y),
                             Size = new System.Drawing.Size(156, 34), Font = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold) };
        Controls.AddRange(new Control[] { _err, _send });
        _send.Click += delegate { Send(); };
    }

    /// <summary>
    /// Accepts a buffer whose leading bytes match the PNG or JPEG file signature. Buffers too short
    /// for either check fail.
    /// </summary>
    private static bool ImageOk(byte[] b)
    {
        bool png = b.Length >= 8 && b[0] == 137 && b[1] == 80 && b[2] == 78 && b[3] == 71;
        bool jpg = b.Length > 3 && b[0] == 255 && b[1] == 216 && b[2] == 255;
        return png || jpg;
    }

    /// <summary>
    /// Adds one screenshot after checking count, size and header. Reaching the limit shows
    /// fb.screenshot_invalid without opening the dialog.
    /// </summary>
    private void AddShot()
    {
        if (_shots.Items.Count >= 3) { _err.Text = L.P("fb.screenshot_invalid"); return; }
        using (OpenFileDialog dlg = new OpenFileDialog { Filter = "PNG / JPEG|*.png;*.jpg;*.jpeg", Multiselect = false })
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            FileInfo fi = new FileInfo(dlg.FileName);
            // Reads up to 8 header bytes; a shorter file leaves zeros in the rest, which the
            // length checks in ImageOk then reject.
            byte[] head = new byte[8]; using (FileStream fs = fi.OpenRead()) fs.Read(head, 0, 8);
            // The size limit is 5 * 1024 * 1024 bytes. The extension filter alone is not trusted;
            // the header must match too.
            if (fi.Length > 5242880 || !ImageOk(head)) { _err.Text = L.S("fb_badfile", fi.Name); return; }
            // The same path can be added twice, and each copy counts toward the limit of three.
            _shots.Items.Add(fi.FullName);
        }
    }

    // LocalLow-путь клиента фиксирован.
    public static byte[] PlayerLog()
    {
        // Returns null when the log is absent, so Send simply skips the attachment.
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                   "AppData", "LocalLow", "RF port", "RFClient", "Player.log");
        if (!File.Exists(path)) return null;
        // The share flags let the file open while the game still writes to it or deletes it.
        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            const long CapBytes = 2 * 1024 * 1024 - 64;   // хвост лога чуть меньше 2 МБ
            // Keeps only the tail. For a 5,000,000-byte log, start = 5,000,000 - 2,097,088 =
            // 2,902,912; a 1,000-byte log gives start 0 and is read whole.
            long start = Math.Max(0, fs.Length - CapBytes);
            fs.Seek(start, SeekOrigin.Begin);
            byte[] data = new byte[fs.Length - start];
            // Loops because Read can return fewer bytes than asked. It stops early at end of file
            // if the file shrank after Length was taken.
            int off = 0, r; while (off < data.Length && (r = fs.Read(data, off, data.Length - off)) > 0) off += r;
            // NUL-байты заменяются пробелами.
            for (int i = 0; i < off; i++) if (data[i] == 0) data[i] = 0x20;
            // Trims the buffer to the bytes actually read, so unread zeros are not sent.
            if (off < data.Length) Array.Resize(ref data, off);
            return data;
        }
    }

    /// <summary>
    /// Validates the form, builds the form fields and file parts, then posts them off the UI
    /// thread.
    /// </summary>
    private void Send()
    {
        _err.Text = "";
        // The launcher token is preferred; the status token is the fallback, and with neither the
        // send stops with fb.not_approved.
        string token = Secret.Load(_env, "launcher_token") ?? Secret.Load(_env, "status_token");
        if (token == null) { _err.Text = L.P("fb.not_approved"); return; }
        // A title must have non-space text and no line break.
        if (_title.Text.Trim().Length == 0 || _title.Text.Contains("\n")) { _err.Text = L.P("fb.title_invalid"); return; }
        if (_text.Text.Trim().Length == 0) { _err.Text = L.P("fb.text_invalid"); return; }

        // "where" is sent as null when blank. Math.Max guards against SelectedIndex -1 picking
        // outside the array.
        var fields = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("token", token),
            new KeyValuePair<string, string>("category", new[] { "bug", "balance", "idea", "other" }[Math.Max(0, _cat.SelectedIndex)]),
            new KeyValuePair<string, string>("title", _title.Text.Trim()),
            new KeyValuePair<string, string>("text", _text.Text.Trim()),
            new KeyValuePair<string, string>("where", _where.Text.Trim().Length > 0 ? _where.Text.Trim() : null),
            new KeyValuePair<string, string>("client_version", _clientVersion),
            new KeyValuePair<string, string>("launcher_version", _env.Own.ToString(3)),
        };
        // Each part is a field name, a file name and its bytes. Screenshots carry their full local
        // path as the file name.
        var files = new List<Tuple<string, string, byte[]>>();
        // Read here, so a screenshot moved or deleted after it was added stops the send with
        // fb_badfile before anything is sent.
        foreach (string p in _shots.Items)
            try { files.Add(Tuple.Create("screenshot", p, File.ReadAllBytes(p))); }
            catch (Exception) { _err.Text = L.S("fb_badfile", Path.GetFileName(p)); return; }
        if (_log.Checked) { byte[] lg = PlayerLog(); if (lg != null) files.Add(Tuple.Create("log", "Player.log", lg)); }

        // Disabling _send blocks a double submit until the result comes back.
        _send.Enabled = false; _send.Text = L.P("fb.sending");
        Task.Run(delegate
        {
            ApiResult r = _pc.Feedback(fields, files);
            // A window the player closed meanwhile is gone, and BeginInvoke then throws: there is
            // nothing left to show the answer in.
            try { BeginInvoke((Action)delegate
            {
                _send.Enabled = true; _send.Text = L.P("fb.submit");
                // On success, {id} in the message becomes the returned id, or "?" if none, and the
                // form closes. "unauthorized" maps to fb.not_approved, and the busy text is used
                // only when L.HasP("fb.busy") is true; all other codes go through
                // MainForm.ErrText.
                if (r.Ok) { MessageBox.Show(this, L.P("fb.done_text").Replace("{id}", r.Str("id") ?? "?"), L.P("fb.done_title")); Close(); }
                else { _err.Text = r.Code == "unauthorized" ? L.P("fb.not_approved")
                                      : (r.Code == "busy" && L.HasP("fb.busy")) ? L.P("fb.busy")
                                      : MainForm.ErrText(r.Code); }
            }); }
            catch (InvalidOperationException) { }
        });
    }
}
}
