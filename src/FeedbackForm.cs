/*
 * Collects a player report in a fixed-size dialog and posts it to the portal with chosen
 * screenshots and, on request, the tail of the game's Player.log. The constructor lays the
 * controls out top to bottom and wires the buttons. AddShot checks each picked image before
 * listing its path. Send validates the stored token and the text fields, reads every listed file,
 * then hands fields and files to PortalClient.Feedback on a worker thread. Results return to the
 * UI through BeginInvoke: success shows the report id and closes the form, failure writes a
 * message into the error label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace AldaRio
{
    /// <summary>Bug / idea / balance report. Submission requires an approved account (a stored
    /// status token). Player.log is attached only when the player asks for it.</summary>
    public class FeedbackForm : Form
    {
        private readonly Env _env;
        private readonly PortalClient _pc;
        /// <summary>
        /// Sent as client_version with every report; set once by the constructor.
        /// </summary>
        private readonly string _clientVersion;
        private readonly ComboBox _cat;
        private readonly TextBox _title;
        private readonly TextBox _text;
        private readonly TextBox _where;
        private readonly ListBox _shots;
        private readonly CheckBox _log;
        private readonly Label _err;
        /// <summary>
        /// Disabled while a submission is in flight and restored when the portal answers.
        /// </summary>
        private readonly Button _send;

        public FeedbackForm(Env env, PortalClient pc, string clientVersion)
        {
            _env = env;
            _pc = pc;
            _clientVersion = clientVersion;
            Text = L.P("fb.title");
            if (L.IsRtl) { RightToLeft = RightToLeft.Yes; RightToLeftLayout = true; }
            Font = new Font("Segoe UI", 9f);
            AutoScaleMode = AutoScaleMode.Font;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(620, 560);
            // Running vertical position. Each single-line row advances 34 px, and the text area
            // takes 200 (20 for its label, 170 for the box, 10 of gap).
            int y = 12;
            Controls.Add(new Label { Text = L.P("fb.category"), Location = new Point(12, y + 3), Size = new Size(150, 18) });
            _cat = new ComboBox { Location = new Point(170, y), Size = new Size(200, 23), DropDownStyle = ComboBoxStyle.DropDownList };
            _cat.Items.AddRange(new object[] { L.P("fb.cat_bug"), L.P("fb.cat_balance"), L.P("fb.cat_idea"), L.P("fb.cat_other") });
            // Index 0 is preselected so Send always has a category. The order of these four items
            // must match the code list in Send, where index 0 maps to "bug".
            _cat.SelectedIndex = 0;
            Controls.Add(_cat);
            y += 34;
            Controls.Add(new Label { Text = L.P("fb.title_label"), Location = new Point(12, y + 3), Size = new Size(150, 18) });
            _title = new TextBox { Location = new Point(170, y), Size = new Size(436, 23), MaxLength = 120 };
            Controls.Add(_title);
            y += 34;
            Controls.Add(new Label { Text = L.P("fb.text"), Location = new Point(12, y), Size = new Size(594, 18) });
            _text = new TextBox { Location = new Point(12, y + 20), Size = new Size(594, 170), Multiline = true,
                ScrollBars = ScrollBars.Vertical, MaxLength = 4000, AcceptsReturn = true };
            Controls.Add(_text);
            y += 200;
            Controls.Add(new Label { Text = L.P("fb.where"), Location = new Point(12, y + 3), Size = new Size(150, 18) });
            _where = new TextBox { Location = new Point(170, y), Size = new Size(436, 23), MaxLength = 200 };
            Controls.Add(_where);
            y += 34;
            Controls.Add(new Label { Text = L.P("fb.screenshots") + " - " + L.P("fb.screenshots_hint"),
                Location = new Point(12, y), Size = new Size(594, 18) });
            _shots = new ListBox { Location = new Point(12, y + 20), Size = new Size(430, 50) };
            var add = new Button { Text = L.S("fb_add_shot"), Location = new Point(450, y + 18), Size = new Size(156, 26) };
            var clr = new Button { Text = L.S("fb_clear"), Location = new Point(450, y + 46), Size = new Size(156, 26) };
            Controls.AddRange(new Control[] { _shots, add, clr });
            add.Click += (s, e) => AddShot();
            // Clearing drops only the listed paths; no file content is held yet, because Send
            // reads the files at submission time.
            clr.Click += (s, e) => _shots.Items.Clear();
            y += 80;
            // Unchecked by default, so the log goes out only when the player ticks it.
            _log = new CheckBox { Text = L.S("fb_log"), Location = new Point(12, y), Size = new Size(594, 22), Checked = false };
            Controls.Add(_log);
            Controls.Add(new Label { Text = L.S("fb_log_note"), Location = new Point(30, y + 22), Size = new Size(576, 32),
                ForeColor = Color.FromArgb(110, 110, 120), Font = new Font("Segoe UI", 8f) });
            y += 58;
            _err = new Label { Location = new Point(12, y), Size = new Size(430, 40), ForeColor = Color.FromArgb(170, 70, 20) };
            _send = new Button { Text = L.P("fb.submit"), Location = new Point(450, y), Size = new Size(156, 34),
                Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
            Controls.AddRange(new Control[] { _err, _send });
            _send.Click += (s, e) => Send();
        }

        /// <summary>Accepts PNG and JPEG, recognised by their file signatures.</summary>
        private static bool ImageOk(byte[] b)
        {
            // Only the first four bytes of the PNG signature are compared, though eight are
            // required. AddShot always passes an 8-byte array, so both length checks pass there.
            bool png = b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47;
            bool jpg = b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF;
            return png || jpg;
        }

        private void AddShot()
        {
            // Allows at most three screenshots; a fourth attempt shows the invalid-screenshot
            // message without opening the picker.
            if (_shots.Items.Count >= 3)
            {
                _err.Text = L.P("fb.screenshot_invalid");
                return;
            }
            using (var dlg = new OpenFileDialog { Filter = "PNG / JPEG|*.png;*.jpg;*.jpeg", Multiselect = false })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                var fi = new FileInfo(dlg.FileName);
                var sig = new byte[8];
                // One Read may return fewer than 8 bytes. The rest of sig stays zero, which fails
                // the signature check unless the bytes read already match it.
                using (var fs = fi.OpenRead()) fs.Read(sig, 0, 8);
                // Rejects files over 5 MiB (5,242,880 bytes) or without a PNG/JPEG signature,
                // naming the file. The dialog filter only narrows what the picker shows.
                if (fi.Length > 5L * 1024 * 1024 || !ImageOk(sig))
                {
                    _err.Text = L.S("fb_badfile", fi.Name);
                    return;
                }
                // Only the full path is stored; Send reads the bytes again, so the file may change
                // or vanish in between.
                _shots.Items.Add(fi.FullName);
            }
        }

        /// <summary>The tail of RFClient's Player.log (just under 2 MiB at most), with NUL bytes
        /// replaced by spaces, or null if the file is not there.</summary>
        public static byte[] PlayerLog()
        {
            // Resolved under the current user's profile, inside AppData\LocalLow.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "AppData", "LocalLow", "RF port", "RFClient", "Player.log");
            if (!File.Exists(path)) return null;
            // Sharing read, write and delete lets the log be opened while the game still has it
            // open.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // 2 MiB minus 64 is 2,097,088 bytes. A 3,145,728-byte log gives start 1,048,640
                // and a 2,097,088-byte buffer; a 1,000-byte log gives start 0 and is read whole.
                const long cap = 2L * 1024 * 1024 - 64;
                long start = Math.Max(0, fs.Length - cap);
                fs.Seek(start, SeekOrigin.Begin);
                var buf = new byte[fs.Length - start];
                int n = 0;
                int r;
                while (n < buf.Length && (r = fs.Read(buf, n, buf.Length - n)) > 0) n += r;
                for (int i = 0; i < n; i++) if (buf[i] == 0) buf[i] = (byte)' ';
                // If the file shrank during reading, the buffer is trimmed to the bytes actually
                // read.
                if (n < buf.Length) Array.Resize(ref buf, n);
                return buf;
            }
        }

        private void Send()
        {
            // Clears any earlier message so only this attempt's outcome shows.
            _err.Text = "";
            // Checked first: without a stored status token, no other validation runs and nothing
            // is read from disk.
            var tok = Secret.Load(_env, "status_token");
            if (tok == null)
            {
                _err.Text = L.P("fb.not_approved");
                return;
            }
            // Refuses a title that is blank after trimming or contains a newline; MaxLength
            // already caps it at 120 characters.
            if (_title.Text.Trim().Length == 0 || _title.Text.Contains("\n"))
            {
                _err.Text = L.P("fb.title_invalid");
                return;
            }
            if (_text.Text.Trim().Length == 0)
            {
                _err.Text = L.P("fb.text_invalid");
                return;
            }
            // Category maps the combo index to a fixed code, e.g. index 2 gives "idea"; Math.Max
            // turns index -1 into 0. A blank "where" is sent as null, not as an empty string.
            var fields = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("token", tok),
                new KeyValuePair<string, string>("category", new[] { "bug", "balance", "idea", "other" }[Math.Max(0, _cat.SelectedIndex)]),
                new KeyValuePair<string, string>("title", _title.Text.Trim()),
                new KeyValuePair<string, string>("text", _text.Text.Trim()),
                new KeyValuePair<string, string>("where", _where.Text.Trim().Length > 0 ? _where.Text.Trim() : null),
                new KeyValuePair<string, string>("client_version", _clientVersion),
                new KeyValuePair<string, string>("launcher_version", _env.Own.ToString(3))
            };
            // Each tuple is (field name, file name, bytes). Screenshots carry their full path as
            // the name; the log is named Player.log.
            var files = new List<Tuple<string, string, byte[]>>();
            // Screenshots are read on the UI thread; a file that was deleted or locked after it was
            // picked is named in the error text and nothing is sent.
            foreach (string shot in _shots.Items)
                try { files.Add(Tuple.Create("screenshot", shot, File.ReadAllBytes(shot))); }
                catch (Exception) { _err.Text = L.S("fb_badfile", Path.GetFileName(shot)); return; }
            // A missing log is skipped and the report still goes out.
            if (_log.Checked)
            {
                var pl = PlayerLog();
                if (pl != null) files.Add(Tuple.Create("log", "Player.log", pl));
            }
            // Disabled before the worker starts, so a second click cannot start a second
            // submission.
            _send.Enabled = false;
            _send.Text = L.P("fb.sending");
            System.Threading.Tasks.Task.Run(() =>
            {
                // Runs on the worker thread; r is captured by the callback below.
                var r = _pc.Feedback(fields, files);
                // The portal call runs off the UI thread, so controls are touched only through
                // BeginInvoke, which throws once the player has closed the window: the answer then
                // has nothing left to be shown in.
                try { BeginInvoke(new Action(() =>
                {
                    _send.Enabled = true;
                    _send.Text = L.P("fb.submit");
                    if (r.Ok)
                    {
                        // The portal's id replaces {id}, or "?" when the answer carries none; the
                        // form closes only on success.
                        MessageBox.Show(this, L.P("fb.done_text").Replace("{id}", r.Str("id") ?? "?"), L.P("fb.done_title"));
                        Close();
                    }
                    else
                    {
                        // An unauthorized answer shows as not-approved, like the missing-token
                        // case; every other code goes through MainForm.ErrText.
                        _err.Text = r.Code == "unauthorized" ? L.P("fb.not_approved") : MainForm.ErrText(r.Code);
                    }
                })); }
                catch (InvalidOperationException) { }
            });
        }
    }
}
