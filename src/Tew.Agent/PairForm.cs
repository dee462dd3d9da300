namespace Tew.Agent;

/// <summary>
/// The one screen this program has, and the only prompt it puts in front of someone it did not expect.
///
/// The code lives inside a link rather than being a short code read aloud. The spec names both, and the
/// link is what makes the iPhone camera a complete implementation: it reads the QR with its own scanner and
/// opening the result is handled by the app as an ordinary link. In the common case - one computer, one phone,
/// the app already on the phone - the person scans this and never sees a link at all.
///
/// A link that opens nothing is still a working fallback: a person who has the app but no camera can still
/// be carried across by text or email.
/// </summary>
public sealed class PairForm : Form
{
    private readonly TewAgent _agent;
    private readonly PictureBox _qr = new();
    private readonly Label _headline = new();
    private readonly Label _detail = new();
    private readonly TextBox _link = new();
    private readonly Button _copy = new();
    private readonly Button _again = new();
    private readonly Button _unpair = new();
    private readonly Label _count = new();
    /// <summary>
    /// Ticks each second to update the countdown and to replace the code once it expires.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    private DateTime _expires;

    /// <summary>The link currently shown, for the test harness and nothing else.</summary>
    public string? LastLink { get; private set; }

    public PairForm(TewAgent agent)
    {
        _agent = agent;

        Text = "Pair your iPhone";
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Paper;
        ForeColor = Theme.Ink;
        Font = new Font(Theme.FontFamily, 10f);
        // Given in design units; Dpi auto-scaling enlarges it on high-DPI screens.
        ClientSize = new Size(440, 800);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 7,
            Padding = new Padding(24)
        };

        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));                   // headline
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));                   // detail
        // Fixed height that holds the bitmap of up to about 320 pixels plus its border.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 340));              // code
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));                   // countdown
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));                   // link
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));                   // actions
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));              // rest

        _headline.Font = new Font(Theme.FontFamily, 15f, FontStyle.Bold);
        _headline.AutoSize = true;
        // Zero height with a width cap makes the label wrap at 390 and grow downward. 440 minus 24
        // padding on each side leaves 392.
        _headline.MaximumSize = new Size(390, 0);

        _detail.AutoSize = true;
        _detail.MaximumSize = new Size(390, 0);
        _detail.ForeColor = Theme.Muted;
        _detail.Margin = new Padding(0, 4, 0, 10);

        // Rendered at its exact size so the modules stay crisp.
        _qr.SizeMode = PictureBoxSizeMode.CenterImage;
        _qr.Dock = DockStyle.Fill;
        _qr.BackColor = Color.White;
        _qr.BorderStyle = BorderStyle.FixedSingle;

        _count.AutoSize = true;
        _count.ForeColor = Theme.Muted;
        _count.Margin = new Padding(0, 8, 0, 4);

        // The link stays readable and selectable, as the fallback for a phone with no camera.
        _link.ReadOnly = true;
        _link.Multiline = true;
        _link.Height = 72;
        _link.Dock = DockStyle.Top;
        _link.ScrollBars = ScrollBars.Vertical;
        _link.TabStop = false;
        _link.BackColor = Theme.Surface;
        _link.ForeColor = Theme.Muted;
        _link.Font = new Font("Consolas", 8.5f);

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Margin = new Padding(0, 8, 0, 0)
        };

        StyleButton(_copy, "Copy link", primary: false);
        StyleButton(_again, "New code", primary: true);
        StyleButton(_unpair, "Pair a different phone", primary: false);

        _copy.Click += (_, _) =>
        {
            // The clipboard can throw while another process holds it. Selecting the text leaves a
            // manual copy possible.
            try { Clipboard.SetText(_link.Text); }
            catch (Exception) { _link.SelectAll(); }
        };
        _again.Click += (_, _) => RefreshView();
        _unpair.Click += (_, _) =>
        {
            if (MessageBox.Show(this,
                    "Disconnect the current phone? Files already delivered stay where they are.",
                    "TheEasyWay", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
            {
                _agent.Identity.Unpair();
                RefreshView();
            }
        };

        actions.Controls.AddRange(new Control[] { _copy, _again, _unpair });

        layout.Controls.Add(_headline, 0, 0);
        layout.Controls.Add(_detail, 0, 1);
        layout.Controls.Add(_qr, 0, 2);
        layout.Controls.Add(_count, 0, 3);
        layout.Controls.Add(_link, 0, 4);
        layout.Controls.Add(actions, 0, 5);

        Controls.Add(layout);

        // The handler marshals with BeginInvoke, so the event may arrive on any thread. It is
        // removed on close so the identity holds no reference to a closed form.
        _agent.Identity.PairedChanged += OnPairedChanged;
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        FormClosed += (_, _) =>
        {
            _timer.Stop();
            _agent.Identity.PairedChanged -= OnPairedChanged;
        };

        RefreshView();
    }

    private static void StyleButton(Button b, string text, bool primary)
    {
        b.Text = text;
        b.AutoSize = true;
        b.Padding = new Padding(10, 4, 10, 4);
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderColor = primary ? Theme.Accent : Theme.Rule;
        b.BackColor = primary ? Theme.Accent : Theme.Surface;
        b.ForeColor = primary ? Theme.AccentInk : Theme.Ink;
    }

    private void OnPairedChanged()
    {
        // BeginInvoke needs a window handle. Before one exists the change is dropped, and the
        // constructor's own RefreshView shows the first state.
        if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(RefreshView));
    }

    public void RefreshView()
    {
        var paired = _agent.Identity.Paired;
        if (paired != null)
        {
            _headline.Text = $"Paired with {paired.DeviceName}";
            _headline.ForeColor = Theme.Good;
            _detail.Text = "Drop files in the TEW folder and they go to this phone. Files from the phone land in From iPhone.";
            _qr.Image = null;
            _qr.Visible = false;
            _link.Visible = false;
            _copy.Visible = false;
            _again.Visible = false;
            _count.Visible = false;
            _unpair.Visible = true;
            LastLink = null;
            return;
        }

        _unpair.Visible = false;
        _qr.Visible = true;
        _link.Visible = true;
        _copy.Visible = true;
        _again.Visible = true;
        _count.Visible = true;

        // Without an address no link can be built, so no code is shown and nothing counts down.
        var address = NetInfo.PrimaryIPv4();
        if (address == null)
        {
            _headline.Text = "No network found";
            _headline.ForeColor = Theme.Warn;
            _detail.Text = "Connect this computer to your home network, then press New code.";
            _qr.Image = null;
            _link.Text = "";
            _count.Text = "";
            LastLink = null;
            return;
        }

        var link = _agent.NewPairingLink(address);
        LastLink = link;
        // The countdown starts now from the identity's CodeLifetime, and each refresh makes a new
        // link.
        _expires = DateTime.UtcNow + _agent.Identity.CodeLifetime;

        _headline.Text = "Scan with TheEasyWay on your iPhone";
        _headline.ForeColor = Theme.Ink;
        _detail.Text =
            "Open the app, tap Pair, and point the camera at this code. " +
            "Your phone and this computer must be on the same Wi-Fi.";

        // Replace the code and release the previous bitmap.
        var old = _qr.Image;
        // High error correction helps a camera read the code through glare or at an angle. 320 is
        // a target; Render may come out smaller.
        _qr.Image = QrBitmap.Render(Qr.Encode(link, Qr.Ecl.High), 320);
        // The old bitmap is disposed only after the box has moved to the new one, so it is never
        // painted once disposed.
        old?.Dispose();

        _link.Text = link;
        _link.SelectionStart = 0;
        _link.SelectionLength = 0;
        // Runs once now so the countdown appears at once, without waiting up to a second for the
        // timer.
        Tick();
    }

    private void Tick()
    {
        // No countdown while paired or while no link is shown.
        if (_agent.Identity.Paired != null || LastLink == null) return;
        var left = _expires - DateTime.UtcNow;
        if (left <= TimeSpan.Zero)
        {
            // An expired code is replaced with a fresh one without a click.
            RefreshView();
            return;
        }
        // Seconds are truncated: 4 min 5.7 s left shows "4:05". Only the minutes component is
        // shown, so hours are not counted.
        _count.Text = $"This code works for {left.Minutes}:{left.Seconds:00} more.";
    }

    /// <summary>Render this form to a bitmap without showing it, for the test harness.</summary>
    public Bitmap Snapshot()
    {
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        // Off screen, so Show creates the handles and runs layout without anything appearing.
        Location = new Point(-4000, -4000);
        Show();
        // Lets the pending layout and paint messages run before the capture.
        Application.DoEvents();
        var bmp = new Bitmap(Width, Height);
        DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
        return bmp;
    }
}
