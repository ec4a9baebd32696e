/*
 * Locates and recognizes the game's asset archive, models box-shaped sections of a build, and
 * rates how far a suggested replacement block can be relied on. A release check validates a
 * manifest address as HTTPS, downloads the manifest with Fetch, validates it with Parse and
 * compares versions with Newer. Check chains these steps, and Friendly turns their failures into
 * user-facing text. The rest are owner-drawn Windows Forms controls: a chevron button, an integer
 * spin box built from two of those buttons, a custom vertical scroll bar, and a list box that
 * hides its native bar. StudioListHost pairs that list box with the custom bar and keeps the two
 * in step.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Finds and recognizes the packaged asset archive of the game.
/// </summary>
internal static class HytaleAssetSetup {
    /// <summary>
    /// Only builds a path under the user's roaming application-data folder; it does not check that
    /// the file exists.
    /// </summary>
    public static string DefaultArchive {
        get {
            return Path.Combine(new string[] { Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Hytale", "install", "release", "package", "game", "latest", "Assets.zip" });
        }
    }
    public static bool IsGameArchive(string path) {
        try {
            using (ZipArchive archive = ZipFile.OpenRead(path)) {
                // Both tests must pass: at least one JSON entry under the item-definition folder
                // and at least one PNG under Common/. An unrelated zip that has only one of them
                // is rejected.
                return archive.Entries.Any(e => e.FullName.StartsWith("Server/Item/Items/") && e.FullName.EndsWith(".json"))
                    && archive.Entries.Any(e => e.FullName.StartsWith("Common/") && e.FullName.EndsWith(".png"));
            }
        } catch {
            // Any failure to open or read the archive returns false instead of throwing, whether
            // the file is missing, locked or not a zip.
            return false;
        }
    }
}

/// <summary>
/// An axis-aligned box of blocks inside a build, with inclusive corner coordinates, a random id and
/// a display name.
/// </summary>
internal class BuildSection {
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each new section starts with a fresh
    /// id.
    /// </summary>
    public string Id = Guid.NewGuid().ToString("N");
    public string Name = "Section";
    public int X0, Y0, Z0, X1, Y1, Z1;
    /// <summary>Extents on each axis; bounds are inclusive, so X0 = X1 is one block wide. Not saved.</summary>
    [ScriptIgnore] public int Width { get { return X1 - X0 + 1; } }
    [ScriptIgnore] public int Height { get { return Y1 - Y0 + 1; } }
    [ScriptIgnore] public int Depth { get { return Z1 - Z0 + 1; } }
    /// <summary>
    /// Both ends count: a section with X0 = 2 and X1 = 4 contains x = 2, 3 and 4.
    /// </summary>
    public bool Contains(int x, int y, int z) {
        return x >= X0 && x <= X1 && y >= Y0 && y <= Y1 && z >= Z0 && z <= Z1;
    }
    public override string ToString() { return Name; }
    /// <summary>
    /// Requires a non-blank id and name, non-negative corners ordered low to high, and upper
    /// corners inside the build's W, H and L as exclusive limits. For W = 16 the largest allowed X1
    /// is 15. Reversed corners make the section invalid; they are not swapped.
    /// </summary>
    public bool Valid(Build b) {
        return !string.IsNullOrWhiteSpace(Id) && !string.IsNullOrWhiteSpace(Name)
            && X0 >= 0 && Y0 >= 0 && Z0 >= 0 && X1 >= X0 && Y1 >= Y0 && Z1 >= Z0
            && X1 < b.W && Y1 < b.H && Z1 < b.L;
    }
}

/// <summary>
/// Rating for one source/replacement pair: a label, an explanation, a display color and a priority.
/// </summary>
internal class MatchConfidence {
    public string Label;
    public string Detail;
    public Color Color;
    public int Priority;
    private static readonly Color Warning = StudioTheme.Warning;
    private static readonly Color Caution = Color.FromArgb(241, 194, 116);
    /// <summary>
    /// Checks run in a fixed order and the first one that applies wins, so earlier cases hide later
    /// ones. A block with a StandInSource gets that label even when it is user-chosen or of another
    /// type. A user choice is checked for lighting before type. Fully transparent sources are
    /// excused before the match is examined, so they need no match at all.
    /// </summary>
    public static MatchConfidence Assess(string source, HytaleMatch match) {
        if (FlyView.Opacity(source) == 0f)
            return new MatchConfidence { Label = "Skip marker", Detail = "Invisible source marker; no placement required.", Color = StudioTheme.Muted };
        if (match == null || match.Block == null) {
            // A null match produces the connect-textures prompt. A match with no block shows its
            // own reason, or a generic line when that reason is null.
            string detail = match != null ? (match.Reason ?? "No suitable equivalent found.") : "Connect Hytale textures to check this block.";
            return new MatchConfidence { Label = "Needs your choice", Detail = detail, Color = Warning, Priority = 3 };
        }
        if (match.Block.StandInSource != null)
            return new MatchConfidence { Label = "Display stand-in", Detail = match.Reason, Color = Color.FromArgb(143, 188, 214), Priority = 1 };
        if (match.TreeContext)
            return new MatchConfidence { Label = match.UserChosen ? "Your tree choice" : "Tree suggestion", Detail = match.Reason, Color = match.UserChosen ? StudioTheme.Muted : Caution, Priority = match.UserChosen ? 1 : 2 };
        // For user choices, a lit source whose replacement gives no light is flagged first. After
        // that, a category mismatch is flagged, and only then is the choice accepted as is.
        if (match.UserChosen && HytaleAssets.SourceLit(source) && !match.Block.EmitsLight)
            return new MatchConfidence { Label = "Your choice · no light", Detail = "This source emits light, but the selected Hytale replacement has no light emission in its game definition.", Color = Warning, Priority = 3 };
        if (match.UserChosen && !HytaleAssets.Compatible(source, match.Block))
            return new MatchConfidence {
                Label = "Your choice · type differs",
                Detail = "Saved replacement is a " + HytaleAssets.TargetCategory(match.Block) + "; the source is a " + HytaleAssets.SourceCategory(source) + ". Compare a replacement of the same type.",
                Color = Warning, Priority = 3
            };
        if (match.UserChosen)
            return new MatchConfidence { Label = "Your choice", Detail = "Saved for this build. A personal choice is not a verified equivalent.", Color = StudioTheme.Muted };
        // Only automatic suggestions reach this point.
        string sourceCategory = HytaleAssets.SourceCategory(source);
        string targetCategory = HytaleAssets.TargetCategory(match.Block);
        // Sources with the "hytale:" prefix skip the category comparison. Other sources need a
        // decision when the categories are incompatible, and an empty target category is shown as
        // the generic text.
        if (!source.StartsWith("hytale:") && !HytaleAssets.Compatible(source, match.Block))
            return new MatchConfidence {
                Label = "Needs your choice",
                Detail = "Different object type: " + sourceCategory + " → " + (targetCategory == "" ? "solid material / other object" : targetCategory) + ". " + match.Reason,
                Color = Warning, Priority = 3
            };
        // Automatic matches flagged NeedsReview rate as approximations. All others rate as close
        // matches, with a caveat appended to the reason.
        if (match.NeedsReview)
            return new MatchConfidence { Label = "Approximation", Detail = match.Reason ?? "Suggested substitute; compare appearance and function before building.", Color = Caution, Priority = 2 };
        return new MatchConfidence { Label = "Close match", Detail = (match.Reason ?? "Reviewed material and object match.") + " Appearance and game behavior can still differ.", Color = StudioTheme.Accent, Priority = 1 };
    }
    public static MatchConfidence Candidate(string source, HytaleBlock block, HytaleMatch automatic) {
        if (block == null) return Assess(source, null);
        if (automatic != null && ReferenceEquals(automatic.Block, block)) return Assess(source, automatic);
        return Assess(source, new HytaleMatch {
            Block = block,
            NeedsReview = true,
            TreeContext = automatic != null && automatic.TreeContext && HytaleAssets.TreeMaterialCompatible(source, block),
            Reason = "Alternative candidate. Compare texture, shape, color, and function in the previews."
        });
    }
}

internal class UpdateSource {
    public string manifestUrl = "";
}

internal class UpdatePreferences {
    public bool CheckOnStartup = true;
    /// <summary>Nothing records a dismissed release, so only "no release" (up to date) stays hidden.</summary>
    public bool Dismissed(ReleaseInfo release) { return release == null; }
}

/// <summary>
/// Shape of the release manifest as deserialized by Parse. schema defaults to 0, so a manifest
/// without a schema field fails the schema == 1 check.
/// </summary>
internal class ReleaseInfo {
    public int schema = 0;
    public string version = "";
    public string releaseNotes = "";
    public string downloadUrl = "";
}

/// <summary>
/// Every rejection that can be shown to users is raised as InvalidDataException, which is the type
/// Friendly passes through unchanged.
/// </summary>
internal static class ReleaseCheck {
    /// <summary>
    /// The 64 KiB limit applies to the raw text, to the serializer's JSON length and to the
    /// downloaded byte count.
    /// </summary>
    private const int MaxLength = 65536;
    /// <summary>
    /// Accepts only absolute https URIs without a user-name or password part; relative and http
    /// addresses throw. Parse uses it for the download URL, and Fetch uses it for the starting
    /// address and every redirect target.
    /// </summary>
    public static Uri Https(string url) {
        Uri uri;
        if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo))
            throw new InvalidDataException("The update address must use HTTPS.");
        return uri;
    }
    public static Version Number(string value) {
        Version parsed;
        if (string.IsNullOrWhiteSpace(value) || !Version.TryParse(value, out parsed)) throw new InvalidDataException("The release version is not valid.");
        return new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build), Math.Max(0, parsed.Revision));
    }
    public static ReleaseInfo Parse(string text) {
        if (text == null || text.Length > MaxLength) throw new InvalidDataException("The release information is too large.");
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        serializer.MaxJsonLength = MaxLength;
        // A leading byte-order mark survives UTF-8 decoding with GetString as a character, so it
        // is stripped before deserializing.
        ReleaseInfo info = serializer.Deserialize<ReleaseInfo>(text.TrimStart('\uFEFF'));
        if (info == null || info.schema != 1) throw new InvalidDataException("The update format is not supported.");
        // These two calls run only for their exceptions and their results are discarded, so an
        // invalid version or download URL is never returned.
        Number(info.version);
        Https(info.downloadUrl);
        // Missing notes get default text before the 12,000-character limit is applied.
        if (info.releaseNotes == null) info.releaseNotes = "No release notes provided.";
        if (info.releaseNotes.Length > 12000) throw new InvalidDataException("The release notes are too long.");
        return info;
    }
    public static bool Newer(ReleaseInfo info) {
        // Compared with the running release.
        return Number(info.version) > Number(AppRelease.Version);
    }
    /// <summary>The release at the address when it is newer than this one, else null.</summary>
    public static ReleaseInfo Check(string address) { ReleaseInfo found = Fetch(address); return Newer(found) ? found : null; }
    /// <summary>Parse and address messages are written for users; anything else is a connection failure.</summary>
    public static string Friendly(Exception error) {
        // Task-based callers receive failures wrapped in AggregateException, so the innermost
        // exception decides the message.
        Exception e = error is AggregateException ? ((AggregateException)error).GetBaseException() : error;
        return e is InvalidDataException ? e.Message : "Couldn’t check for updates. Check your internet connection and try again.";
    }
    /// <summary>
    /// Makes up to four requests that share one 20-second budget. Redirects are followed by hand so
    /// that every hop is re-checked as HTTPS.
    /// </summary>
    public static ReleaseInfo Fetch(string address) {
        Stopwatch clock = Stopwatch.StartNew();
        Uri uri = Https(address);
        // OR-ing adds TLS 1.2 to the process-wide protocol set without removing the protocols
        // already enabled.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        // Each redirect uses up one attempt; a fourth redirect in a row ends the loop with the
        // too-many-redirects error.
        for (int attempt = 0; attempt < 4; attempt++) {
            if (clock.ElapsedMilliseconds > 20000L) throw new TimeoutException();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            // Automatic redirects would skip the HTTPS check, so they are turned off and handled
            // below.
            request.AllowAutoRedirect = false;
            request.Timeout = 8000;
            request.ReadWriteTimeout = 8000;
            request.UserAgent = "CitadelDesk/" + AppRelease.Version;
            request.Accept = "application/json";
            request.Credentials = null;
            request.UseDefaultCredentials = false;
            // Statuses that GetResponse treats as errors surface as WebException, which Friendly
            // reports with the generic connection message.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                int status = (int)response.StatusCode;
                if (status >= 300 && status < 400) {
                    string location = response.Headers["Location"];
                    if (string.IsNullOrWhiteSpace(location)) throw new InvalidDataException("The update address redirected without a destination.");
                    // Location may be relative, so it is resolved against the current URI before
                    // validation.
                    uri = Https(new Uri(uri, location).AbsoluteUri);
                    continue;
                }
                if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException("The update service returned an unexpected response.");
                // ContentLength is -1 when the server does not declare a length, so this rejects
                // only a declared oversize body. The read loop enforces the limit in every case.
                if (response.ContentLength > MaxLength) throw new InvalidDataException("The release information is too large.");
                using (Stream stream = response.GetResponseStream())
                using (MemoryStream buffer = new MemoryStream()) {
                    byte[] chunk = new byte[4096];
                    int read;
                    while ((read = stream.Read(chunk, 0, chunk.Length)) > 0) {
                        if (clock.ElapsedMilliseconds > 20000L) throw new TimeoutException();
                        // The size check runs before writing, so the buffer never exceeds
                        // MaxLength. The clock check makes a slow trickle count against the
                        // 20-second budget.
                        if (buffer.Length + read > MaxLength) throw new InvalidDataException("The release information is too large.");
                        buffer.Write(chunk, 0, read);
                    }
                    return Parse(Encoding.UTF8.GetString(buffer.ToArray()));
                }
            }
        }
        throw new InvalidDataException("The update address redirected too many times.");
    }
}

/// <summary>
/// Flat, owner-painted button that draws a rounded tile with a chevron; Up picks the direction.
/// </summary>
internal class StudioArrow : Button {
    public bool Up;
    private bool hover;
    public StudioArrow() {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Cursor = Cursors.Hand;
        TabStop = false;
    }
    protected override void OnMouseEnter(EventArgs e) {
        ControlHelp.Ensure(this);
        hover = true; Invalidate();
        base.OnMouseEnter(e);
    }
    protected override void OnMouseLeave(EventArgs e) {
        hover = false; Invalidate();
        base.OnMouseLeave(e);
    }
    protected override void OnPaint(PaintEventArgs e) {
        // Clearing with the parent's color makes the corners outside the rounded tile blend into
        // the background.
        e.Graphics.Clear(Parent == null ? StudioTheme.Card : Parent.BackColor);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath path = StudioTheme.Round(new RectangleF(0f, 0f, Width - 1, Height - 1), 4f))
        using (SolidBrush brush = new SolidBrush(hover ? Color.FromArgb(44, 66, 72) : Color.FromArgb(29, 41, 51))) {
            e.Graphics.FillPath(brush, path);
        }
        float cx = Width / 2f, cy = Height / 2f;
        // For Up, tip = -2 puts the middle point 2 px above center and both ends 2 px below it, so
        // the chevron points up. Down mirrors this.
        float tip = Up ? -2 : 2;
        // Disabled arrows are drawn muted; StudioNumber disables an arrow at its limit.
        using (Pen pen = new Pen(Enabled ? StudioTheme.Accent : StudioTheme.Muted, 1.8f)) {
            e.Graphics.DrawLines(pen, new PointF[] { new PointF(cx - 4f, cy - tip), new PointF(cx, cy + tip), new PointF(cx + 4f, cy - tip) });
        }
    }
}

/// <summary>
/// Integer spin box made of a borderless TextBox and two StudioArrow buttons. Every change passes
/// through the Value setter, which clamps the value, rewrites the text, sets the arrow states and
/// raises ValueChanged.
/// </summary>
internal class StudioNumber : UserControl {
    private decimal minimum;
    private decimal maximum = 100;
    private decimal value;
    private readonly TextBox edit = new TextBox();
    private readonly StudioArrow up = new StudioArrow { Up = true };
    private readonly StudioArrow down = new StudioArrow();
    public event EventHandler ValueChanged;
    public decimal Minimum {
        get { return minimum; }
        set {
            minimum = value;
            // Raising Minimum above Maximum pushes Maximum up so the range never inverts.
            // Re-assigning Value then clamps the current number into the new range.
            if (maximum < minimum) maximum = minimum;
            Value = this.value;
        }
    }
    public decimal Maximum {
        get { return maximum; }
        set {
            // Maximum cannot be set below Minimum.
            maximum = Math.Max(minimum, value);
            Value = this.value;
        }
    }
    public decimal Value {
        get { return value; }
        set {
            // Fractions are truncated before clamping. With a range of 0–10, 7.9 becomes 7, 12
            // becomes 10 and -3 becomes 0.
            decimal clamped = Math.Max(minimum, Math.Min(maximum, decimal.Truncate(value)));
            bool changed = clamped != this.value;
            this.value = clamped;
            // The text and arrows are refreshed even when the number is unchanged, so re-assigning
            // the same value restores the box after bad input. ValueChanged fires only on a real
            // change.
            edit.Text = clamped.ToString();
            // An arrow is enabled only while the control is enabled and the value has room to move
            // in that direction.
            up.Enabled = Enabled && clamped < maximum;
            down.Enabled = Enabled && clamped > minimum;
            EventHandler handler = ValueChanged;
            if (changed && handler != null) handler(this, EventArgs.Empty);
        }
    }
    public StudioNumber() {
        BackColor = StudioTheme.Card;
        edit.BorderStyle = BorderStyle.None;
        edit.BackColor = BackColor;
        edit.ForeColor = StudioTheme.Text;
        edit.AccessibleName = "Layer number";
        Controls.Add(edit);
        Controls.Add(up);
        Controls.Add(down);
        up.AccessibleName = "Layer up";
        down.AccessibleName = "Layer down";
        up.Click += StepUp;
        down.Click += StepDown;
        // Typed text is applied only when focus leaves the box or Return is pressed.
        edit.LostFocus += (s, e) => Commit();
        edit.KeyDown += EditKeyDown;
        // Each wheel event moves exactly one step, whatever its size, and turning the wheel
        // forward increases the value.
        edit.MouseWheel += (s, e) => { Value += Math.Sign(e.Delta); };
        Height = 40;
    }
    private void Commit() {
        decimal parsed;
        // Text that does not parse is replaced with the current value; parsed text is still
        // clamped by Value.
        if (decimal.TryParse(edit.Text, out parsed)) Value = parsed; else edit.Text = value.ToString();
    }
    protected override void OnLayout(LayoutEventArgs e) {
        base.OnLayout(e);
        // The text box is centered vertically and leaves 36 px on the right for the 28 px arrow
        // column.
        edit.SetBounds(2, Math.Max(0, (Height - edit.PreferredHeight) / 2), Math.Max(20, Width - 36), edit.PreferredHeight);
        // The arrows split the height with a 2 px gap, and each is at least 12 px tall.
        up.SetBounds(Width - 28, 0, 28, Math.Max(12, Height / 2 - 1));
        down.SetBounds(Width - 28, Height / 2 + 1, 28, Math.Max(12, Height / 2 - 1));
    }
    protected override void OnFontChanged(EventArgs e) {
        base.OnFontChanged(e);
        if (edit != null) { edit.Font = Font; PerformLayout(); }
    }
    protected override void OnEnabledChanged(EventArgs e) {
        base.OnEnabledChanged(e);
        // Re-assigning the value re-evaluates the arrow states against the new Enabled setting.
        if (edit != null) Value = value;
    }
    private void StepUp(object sender, EventArgs e) { Value++; }
    private void StepDown(object sender, EventArgs e) { Value--; }
    private void EditKeyDown(object sender, KeyEventArgs e) {
        // SuppressKeyPress keeps these keys from also being handled by the text box itself.
        if (e.KeyCode == Keys.Return) { Commit(); e.SuppressKeyPress = true; }
        else if (e.KeyCode == Keys.Up) { Value++; e.SuppressKeyPress = true; }
        else if (e.KeyCode == Keys.Down) { Value--; e.SuppressKeyPress = true; }
    }
}

/// <summary>
/// Owner-drawn vertical scroll bar. Value runs from 0 to Maximum, where Maximum counts the
/// positions beyond one page, and the top and bottom 30 px are reserved for arrow glyphs.
/// </summary>
internal class StudioScrollBar : Control {
    private int maximum;
    private int value;
    private int page = 1;
    private bool dragging;
    private float dragOffset;
    private int repeatStep;
    /// <summary>
    /// While an end arrow is held, the first repeat fires after 350 ms and later ones every 60 ms.
    /// </summary>
    private readonly Timer repeat = new Timer();
    public event EventHandler ValueChanged;
    public int Maximum {
        get { return maximum; }
        // Lowering Maximum re-clamps Value, which can raise ValueChanged.
        set { maximum = Math.Max(0, value); Value = this.value; Invalidate(); }
    }
    public int PageSize {
        get { return page; }
        // PageSize changes only the thumb size and the page jump; it does not re-clamp Value.
        set { page = Math.Max(1, value); Invalidate(); }
    }
    public int Value {
        get { return value; }
        set {
            int clamped = Math.Max(0, Math.Min(maximum, value));
            // Assigning the current value does nothing: no repaint and no event.
            if (clamped == this.value) return;
            this.value = clamped;
            Invalidate();
            EventHandler handler = ValueChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }
    public StudioScrollBar() {
        Width = 24;
        TabStop = true;
        AccessibleRole = AccessibleRole.ScrollBar;
        AccessibleName = "Scroll list";
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        repeat.Interval = 350;
        repeat.Tick += (s, e) => { repeat.Interval = 60; Value += repeatStep; };
    }
    /// <summary>
    /// Example: Height 260 gives a 200 px track. With page 10 and maximum 30 the thumb is 200·10/40
    /// = 50 px. At value 15 it sits at 30 + 150·0.5 = 105. The thumb is never shorter than 24 px
    /// nor longer than the track.
    /// </summary>
    private RectangleF Thumb {
        get {
            float track = Math.Max(1, Height - 60);
            float size = Math.Min(track, Math.Max(24f, track * page / (page + maximum)));
            // With nothing to scroll, the thumb stays at the top.
            float position = maximum == 0 ? 0f : (float)value / maximum;
            return new RectangleF(7f, 30f + (track - size) * position, 10f, size);
        }
    }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.Clear(StudioTheme.Card);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (Pen rail = new Pen(StudioTheme.Border, 3f)) g.DrawLine(rail, Width / 2, 30, Width / 2, Height - 30);
        using (GraphicsPath path = StudioTheme.Round(Thumb, 5f))
        using (SolidBrush brush = new SolidBrush(maximum == 0 ? StudioTheme.Border : dragging ? StudioTheme.Accent : Color.FromArgb(75, 139, 135))) {
            g.FillPath(brush, path);
        }
        for (int i = 0; i < 2; i++) {
            float y = i == 0 ? 13 : Height - 13;
            float tip = i == 0 ? -2 : 2;
            using (Pen pen = new Pen(maximum == 0 ? StudioTheme.Border : StudioTheme.Muted, 1.8f)) {
                g.DrawLines(pen, new PointF[] { new PointF(8f, y - tip), new PointF(12f, y + tip), new PointF(16f, y - tip) });
            }
        }
    }
    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        Focus();
        Capture = true;
        // A press hits one of three zones: the thumb starts a drag, an end arrow steps and
        // repeats, and the track jumps by a page.
        if (Thumb.Contains(e.Location)) {
            dragging = true;
            // The grab offset keeps the thumb from jumping so that its top lands under the
            // pointer.
            dragOffset = e.Y - Thumb.Y;
        } else if (e.Y < 27 || e.Y > Height - 27) {
            repeatStep = e.Y < 27 ? -1 : 1;
            Value += repeatStep;
            repeat.Interval = 350;
            repeat.Start();
        } else Value = Value + (e.Y < Thumb.Y ? -page : page);
        Invalidate();
    }
    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        if (!dragging) return;
        float track = Math.Max(1f, Height - 60 - Thumb.Height);
        // This is the inverse of Thumb. With the example above the thumb can travel 150 px, so a
        // thumb top 75 px below the track start gives 30·75/150 = 15.
        Value = (int)Math.Round((double)(maximum * (e.Y - dragOffset - 30f) / track));
    }
    protected override void OnMouseUp(MouseEventArgs e) {
        dragging = false;
        repeat.Stop();
        Capture = false;
        Invalidate();
        base.OnMouseUp(e);
    }
    protected override void OnMouseCaptureChanged(EventArgs e) {
        // If capture is lost without a mouse-up, the drag and the repeat end here so neither is
        // left running.
        if (!Capture) { dragging = false; repeat.Stop(); Invalidate(); }
        base.OnMouseCaptureChanged(e);
    }
    protected override void OnMouseWheel(MouseEventArgs e) {
        // Each notch moves three positions, and turning the wheel forward (positive delta) scrolls
        // toward 0.
        Value -= Math.Sign(e.Delta) * 3;
        base.OnMouseWheel(e);
    }
    /// <summary>
    /// Claiming these keys routes them to OnKeyDown instead of letting them move focus.
    /// </summary>
    protected override bool IsInputKey(Keys key) {
        switch (key) {
            case Keys.Up: case Keys.Down: case Keys.Prior: case Keys.Next: case Keys.Home: case Keys.End:
                return true;
        }
        return base.IsInputKey(key);
    }
    protected override void OnKeyDown(KeyEventArgs e) {
        if (e.KeyCode == Keys.Up) Value -= 1;
        if (e.KeyCode == Keys.Down) Value += 1;
        if (e.KeyCode == Keys.Prior) Value -= page;
        if (e.KeyCode == Keys.Next) Value += page;
        if (e.KeyCode == Keys.Home) Value = 0;
        if (e.KeyCode == Keys.End) Value = maximum;
        base.OnKeyDown(e);
    }
    protected override void Dispose(bool disposing) {
        if (disposing) repeat.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>
/// List box that keeps its native vertical bar hidden and raises ScrollPositionChanged whenever its
/// contents, size or scroll position may have changed, so an outside bar can follow it.
/// </summary>
internal class StudioListBox : ListBox {
    private const int SB_VERT = 1;
    private const int WM_SIZE = 0x0005, WM_KEYDOWN = 0x0100, WM_VSCROLL = 0x0115, WM_MOUSEWHEEL = 0x020A;
    private const int LB_ADDSTRING = 0x0180, LB_INSERTSTRING = 0x0181, LB_DELETESTRING = 0x0182, LB_RESETCONTENT = 0x0184, LB_SETTOPINDEX = 0x0197;
    /// <summary>
    /// notifying blocks re-entry from messages raised while a notification runs; notifyQueued
    /// merges several item changes into one notification.
    /// </summary>
    private bool notifying;
    private bool notifyQueued;
    [DllImport("user32.dll", EntryPoint = "ShowScrollBar")]
    private static extern bool ShowScrollBar(IntPtr hwnd, int bar, bool show);
    public event EventHandler ScrollPositionChanged;
    private void NotifyScroll() {
        if (notifying || !IsHandleCreated) return;
        notifying = true;
        try {
            // The bar is hidden again on each notification because the native list box can show it
            // again as its contents change.
            ShowScrollBar(Handle, SB_VERT, false);
            EventHandler handler = ScrollPositionChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        } finally {
            notifying = false;
        }
    }
    protected override void WndProc(ref Message m) {
        // The base handler runs first, so TopIndex and the item count that handlers read already
        // reflect this message.
        base.WndProc(ref m);
        // Item changes are deferred with BeginInvoke, so a burst of adds yields one notification
        // after the burst has finished. BeginInvoke needs a live handle, hence the checks.
        if (m.Msg == LB_ADDSTRING || m.Msg == LB_INSERTSTRING || m.Msg == LB_DELETESTRING || m.Msg == LB_RESETCONTENT) {
            if (!notifyQueued && IsHandleCreated && !IsDisposed) {
                notifyQueued = true;
                BeginInvoke(new Action(() => {
                    notifyQueued = false;
                    if (!IsDisposed) NotifyScroll();
                }));
            }
        } else if (m.Msg == WM_VSCROLL || m.Msg == WM_MOUSEWHEEL || m.Msg == WM_KEYDOWN || m.Msg == LB_SETTOPINDEX || m.Msg == WM_SIZE) NotifyScroll();
    }
    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        NotifyScroll();
    }
    /// <summary>
    /// Changing the selection can scroll the list to bring the item into view.
    /// </summary>
    protected override void OnSelectedIndexChanged(EventArgs e) {
        base.OnSelectedIndexChanged(e);
        NotifyScroll();
    }
}

/// <summary>
/// Panel that fills its parent with the list and docks a StudioScrollBar on the right, keeping the
/// two in step in both directions.
/// </summary>
internal class StudioListHost : Panel {
    private readonly StudioListBox list;
    private readonly StudioScrollBar bar;
    /// <summary>
    /// Set while Sync writes to the bar, so the bar's ValueChanged does not write TopIndex back to
    /// the list.
    /// </summary>
    private bool syncing;
    public StudioListHost(StudioListBox list) {
        this.list = list;
        bar = new StudioScrollBar();
        Dock = DockStyle.Fill;
        list.Dock = DockStyle.Fill;
        bar.Dock = DockStyle.Right;
        Controls.Add(list);
        Controls.Add(bar);
        list.ScrollPositionChanged += (s, e) => Sync();
        list.Resize += (s, e) => Sync();
        bar.ValueChanged += (s, e) => {
            if (!syncing && list.Items.Count > 0) list.TopIndex = bar.Value;
        };
        Sync();
    }
    /// <summary>
    /// Example: a 200 px client area with 20 px items shows 10 rows, so 25 items give PageSize 10,
    /// Maximum 15 and Value equal to TopIndex. With 10 or fewer items Maximum is 0 and the thumb
    /// turns grey.
    /// </summary>
    private void Sync() {
        if (syncing) return;
        syncing = true;
        try {
            // The Math.Max guards keep a zero item or client height from dividing by zero or
            // giving a zero page.
            int visible = Math.Max(1, list.ClientSize.Height / Math.Max(1, list.ItemHeight));
            bar.PageSize = visible;
            bar.Maximum = Math.Max(0, list.Items.Count - visible);
            bar.Value = list.Items.Count == 0 ? 0 : list.TopIndex;
        } finally {
            syncing = false;
        }
    }
}

/// <summary>
/// One face of a model, stored as flat float arrays of points and texture coordinates plus a
/// DoubleSided flag.
/// </summary>
internal class ModelQuad {
    public float[] Points;
    public float[] UV;
    public bool DoubleSided;
}
