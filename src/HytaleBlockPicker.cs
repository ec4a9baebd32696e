using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Compares a source block with Hytale candidates. OK with Chosen: use it; Yes with Chosen: preview
/// only; Retry: back to the automatic match; anything else: no change.
/// </summary>
class HytaleBlockPicker : StudioDialog {
    /// <summary>
    /// Null unless a selection was accepted with OK or Yes.
    /// </summary>
    public HytaleBlock Chosen;
    readonly StudioListBox list = new StudioListBox { Dock = DockStyle.Fill, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 52, IntegralHeight = false, BorderStyle = BorderStyle.None, BackColor = StudioTheme.Card, ForeColor = StudioTheme.Text };
    readonly PictureBox preview = new PictureBox { Dock = DockStyle.Top, Height = 170, SizeMode = PictureBoxSizeMode.Zoom, BackColor = StudioTheme.Canvas };
    readonly Label detail = new Label { Dock = DockStyle.Fill, Padding = new Padding(4, 8, 4, 0) };

    /// <summary>The search filter over block names and ids, ignoring case; an empty query keeps everything.</summary>
    public static bool Fits(string query, HytaleBlock block) {
        string q = (query ?? "").Trim();
        // Name and id are joined with a space, so a query can match across the two.
        return q.Length == 0 || (block.Name + " " + block.Id).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
    }
    /// <summary>A block's icon, else its top face; shared bitmaps the caller must not dispose.</summary>
    public static Bitmap Preview(HytaleBlock block) { return block == null ? null : HytaleAssets.IconFor(block) ?? HytaleAssets.ImageFor(block, 2, false); }

    public HytaleBlockPicker(string source, HytaleBlock current, HytaleBlock suggested, string saveDir, HytaleMatch treeMatch, Func<HytaleBlock, bool> compatible) {
        Text = "Choose a Hytale replacement • " + source.Split('[')[0].Replace("minecraft:", "").Replace('_', ' ');
        Size = new Size(980, 640); MinimumSize = new Size(820, 520); StartPosition = FormStartPosition.CenterParent;
        // A tree match replaces the automatic match for ratings and detail.
        HytaleMatch automatic = treeMatch ?? HytaleAssets.Match(source);
        // The source picture uses the Minecraft texture when a game jar is named in the data folder.
        Image texture = null;
        using (var minecraft = new MinecraftPreviewAssets()) {
            string jar = Path.Combine(saveDir ?? "", "minecraft-jar-path.txt");
            // Any failure reading the path or opening the jar leaves the texture null, and the
            // source picture goes without it.
            try { if (File.Exists(jar) && minecraft.Open(File.ReadAllText(jar).Trim())) texture = minecraft.Texture(source); } catch { }
            var left = new StudioCard { Dock = DockStyle.Left, Width = 270, Padding = new Padding(14) };
            left.Controls.Add(new Label { Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 0), Text = source + "\n\nNow: " + (current == null ? "automatic" : current.Name) + "\nSuggested: " + (suggested == null ? "none" : suggested.Name) });
            left.Controls.Add(new PictureBox { Dock = DockStyle.Top, Height = 190, SizeMode = PictureBoxSizeMode.Zoom, Image = BlockPickerArt.Source(source, texture) });
            // The texture is used only to make the source picture and is released right after.
            if (texture != null) texture.Dispose();
            var search = new ReplacementSearchBox { Dock = DockStyle.Top, BackColor = StudioTheme.Card, ForeColor = StudioTheme.Text };
            // Only blocks the material rule keeps are offered. Candidates are ranked once; each keystroke only filters them.
            var ranked = HytaleAssets.Blocks.Values.Where(v => v.StandInSource == null && v.TreeTextureSource == null && compatible(v)).OrderByDescending(v => HytaleAssets.Relevance(source, v, suggested)).ThenBy(v => v.Name).ToArray();
            Action populate = delegate {
                // At most 400 rows are shown.
                list.BeginUpdate(); list.Items.Clear(); list.Items.AddRange(ranked.Where(v => Fits(search.Text, v)).Take(400).Cast<object>().ToArray()); list.EndUpdate();
                // Selects current, else suggested; when that block is filtered out, IndexOf gives
                // -1 and the first row is selected.
                if (list.Items.Count > 0) list.SelectedIndex = Math.Max(0, Array.IndexOf(list.Items.Cast<HytaleBlock>().ToArray(), current ?? suggested));
            };
            search.TextChanged += delegate { populate(); };
            list.DrawItem += (s, e) => {
                if (e.Index < 0) return; var block = (HytaleBlock)list.Items[e.Index]; var rating = MatchConfidence.Candidate(source, block, automatic);
                StudioTheme.GlassRect(e.Graphics, e.Bounds, (e.State & DrawItemState.Selected) != 0, 8);
                Bitmap icon = Preview(block); if (icon != null) e.Graphics.DrawImage(icon, new Rectangle(e.Bounds.X + 8, e.Bounds.Y + 6, 40, 40));
                TextRenderer.DrawText(e.Graphics, block.ToString(), StudioTheme.Font(9.5f, FontStyle.Bold), new Rectangle(e.Bounds.X + 58, e.Bounds.Y + 6, e.Bounds.Width - 64, 20), StudioTheme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(e.Graphics, rating.Label, StudioTheme.Font(8.5f), new Rectangle(e.Bounds.X + 58, e.Bounds.Y + 27, e.Bounds.Width - 64, 20), rating.Color, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            };
            list.SelectedIndexChanged += delegate {
                var block = list.SelectedItem as HytaleBlock; preview.Image = block == null ? null : Preview(block);
                detail.Text = block == null ? "" : block.Name + "\n" + block.Id + "\n\n" + MatchConfidence.Candidate(source, block, automatic).Detail;
            };
            var right = new StudioCard { Dock = DockStyle.Right, Width = 300, Padding = new Padding(12) };
            right.Controls.Add(detail); right.Controls.Add(preview);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(10) };
            Func<DialogResult, StudioButton> button = result => {
                var b = new StudioButton { Text = result == DialogResult.OK ? "Use replacement" : result == DialogResult.Yes ? "Preview in build" : result == DialogResult.Retry ? "Reset to automatic" : "Cancel", Primary = result == DialogResult.OK };
                b.Click += delegate {
                    if (result == DialogResult.OK || result == DialogResult.Yes) {
                        Chosen = list.SelectedItem as HytaleBlock; if (Chosen == null) return;
                        // A tree source also needs a matching shape; on refusal Chosen is cleared
                        // and the dialog stays open.
                        if (treeMatch != null && !HytaleAssets.TreeMaterialCompatible(source, Chosen)) { MessageBox.Show(this, "That block does not fit this tree material's shape. Choose bark, logs or planks of a matching shape.", "Tree material"); Chosen = null; return; }
                    }
                    DialogResult = result; Close();
                };
                buttons.Controls.Add(b); return b;
            };
            AcceptButton = button(DialogResult.OK); button(DialogResult.Yes); button(DialogResult.Retry); CancelButton = button(DialogResult.Cancel);
            // The list goes in first so it fills what the docked edges leave.
            Controls.Add(new StudioListHost(list)); Controls.Add(search); Controls.Add(right); Controls.Add(left); Controls.Add(buttons);
            // Runs after the handlers are attached, so the first selection fills the preview.
            populate();
        }
    }
}

/// <summary>One row of the replacement review: the source, its match and how sure the match is.</summary>
class MaterialReviewItem {
    public class TextureRef { public string RelativePath; }
    public int Id; public Image Image; public MatchConfidence Confidence; public string Name; public HytaleMatch Match; public TextureRef Texture; public int Variants; public bool Warning;
    public MaterialReviewItem(int id, Build b, HytaleMatch match, HytaleVisual visual) {
        // Confidence is judged on the match as given, null included; only Match gets the
        // placeholder.
        Id = id; Match = match ?? new HytaleMatch { NeedsReview = true, Reason = "No replacement yet" }; Confidence = MatchConfidence.Assess(b.Palette[id], match);
        Name = b.Palette[id].Split('[')[0].Replace("minecraft:", "").Replace('_', ' ');
        Image = HytaleBlockPicker.Preview(Match.Block);
        // The matched block's own texture files: the top face names the row, each distinct file is a variant.
        var faces = Match.Block == null || Match.Block.StandInSource != null ? new string[0] : Match.Block.Faces.Where(f => !string.IsNullOrEmpty(f)).Distinct().ToArray();
        // Face 2 is the top face; when it is empty the first distinct file names the row.
        Texture = faces.Length == 0 ? null : new TextureRef { RelativePath = string.IsNullOrEmpty(Match.Block.Faces[2]) ? faces[0] : Match.Block.Faces[2] };
        Variants = faces.Length;
    }
}
