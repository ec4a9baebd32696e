/*
 * Runs the dialog that exports the current build as a native Hytale prefab or an asset-pack ZIP,
 * and holds the form's event handlers for the layer, view, materials, mouse, keyboard, drag-drop
 * and closing. The export dialog prepares a plan from b and hytaleMatches and shows its review
 * text. A shared refresh delegate enables the export button from the checkboxes and the chosen
 * replacements, and choosing a replacement rebuilds the plan. Most handlers update state, then
 * call Save or SaveSession and redraw the view or refresh the materials.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

internal partial class Desk : Form {
	void ExportNativePrefab()
	{
		// Nothing happens without a build, and export is refused while a material preview is still
		// pending.
		if (b == null) return;
		if (previewMappings != null) { MessageBox.Show(this,"Apply or cancel the material preview before exporting.","Finish material review"); return; }
		// Maps a palette index to the block chosen for export only. Both the replacement button
		// and refresh read this dictionary, and it starts empty.
		var renderedTextureChoices = new Dictionary<int, HytaleBlock>();
		// The first plan is prepared with substitutions off and no choices. Ticking the
		// substitutions box only re-runs refresh; the plan is rebuilt only after a replacement is
		// chosen.
		var plan = NativePrefabExport.Prepare(b, hytaleMatches, false, null);
		using (var f = ToolDialog("Export Hytale prefab · experimental", 900, 650)) {
			var intro = new Label { Dock = DockStyle.Top, Height = 86, Padding = new Padding(16, 12, 16, 0), Text = "Create a native prefab or an installable Hytale asset-pack ZIP.\nLoad and place it with Hytale's Creative prefab tools in a backed-up test world.\nThis exports the full build; view filters, checks and collected amounts do not remove blocks." };
			var review = new TextBox { AccessibleName = "Export blockers and warnings", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true, Dock = DockStyle.Fill, BackColor = StudioTheme.Card, ForeColor = StudioTheme.Text, Text = NativeExportReview.Text(plan) };
			// Once the dialog is shown, the selection is cleared so the review text opens
			// unselected, with the caret at its start.
			f.Shown += delegate
			{
				review.SelectionStart = 0;
				review.SelectionLength = 0;
			};
			var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 145, FlowDirection = FlowDirection.TopDown, Padding = new Padding(12, 5, 12, 0) };
			CheckBox substitutes = new CheckBox { AutoSize = true, Text = "Allow reviewed native substitutions and approximate corner-stair shapes" };
			bottom.Controls.Add(substitutes);
			var acknowledge = new CheckBox { AutoSize = true, Text = "I reviewed the warnings and will test this prefab in a separate world." };
			var includeAir = new CheckBox { AutoSize = true, Text = "Include air cells — pasting can erase blocks throughout the target area" };
			bottom.Controls.Add(acknowledge); bottom.Controls.Add(includeAir); bottom.Controls.Add(new Label { AutoSize = true, Text = "Air is off: existing blocks in empty spaces and beneath fluid cells remain." });
			var packageZip = new CheckBox { AutoSize = true, Checked = true, Text = "Package as a Hytale asset pack (.zip) for the game's Mods folder" };
			bottom.Controls.Add(packageZip);
			var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(12) };
			// The button starts disabled, and only refresh can enable it. It stays off until a
			// checkbox changes or a replacement is picked.
			Button export = new StudioButton { Text = "Choose export file…", AutoSize = true, Primary = true, Enabled = false };
			Action refresh = delegate
			{
				// Export needs all of these: the acknowledgement is ticked; the plan is ReadyExact
				// or ReadyWithWarnings; substitutions are allowed when it has warnings; and the
				// chosen replacements cover exactly the texture-substitution palette indices, with
				// none missing and none extra. With no blocked sources and no choices, the last
				// check passes.
				export.Enabled = acknowledge.Checked && (substitutes.Checked || plan.Status != NativeExportStatus.ReadyWithWarnings) && (plan.Status == NativeExportStatus.ReadyExact || plan.Status == NativeExportStatus.ReadyWithWarnings) && new HashSet<int>(renderedTextureChoices.Keys).SetEquals(plan.BlockedSources.Where(vc => vc.Code == NativeExportCode.TextureRequiresSubstitution).Select(vc => vc.PaletteIndex));
			};
			substitutes.CheckedChanged += delegate { refresh(); };
			var replaceSubstitutions = new StudioButton { Text = "Choose export replacement…", AutoSize = true };
			replaceSubstitutions.Click += delegate
			{
				// If no choice is made, the plan, the review text and the button state are left as
				// they were.
				if (!ChooseNativeExportMaterial(renderedTextureChoices, plan)) return;
				// The plan is rebuilt with the export-only choices so the review and the export
				// rules use them; the build's own palette stays as it is.
				plan = NativePrefabExport.Prepare(b, hytaleMatches, substitutes.Checked, renderedTextureChoices);
				if (review != null) review.Text = NativeExportReview.Text(plan);
				refresh();
			};
			actions.Controls.Add(replaceSubstitutions);
			acknowledge.CheckedChanged += delegate { refresh(); };
			export.Click += delegate
			{
				// Every block ID is checked against the base game blocks. The first missing ID
				// stops the export.
				string missing = plan.Palette.Where(x => x != null && !x.Fluid).Select(x => x.Name).Where(id => !HytaleAssets.Blocks.ContainsKey(id)).Distinct().FirstOrDefault();
				// Null entries and fluids are skipped by the check above. The message depends on
				// whether ZIP packaging is ticked.
				if (missing != null) { MessageBox.Show(f, packageZip.Checked ? "Cannot create a reliably node-matching modded pack: " + missing + " is unavailable in the required pack. Switch to the original game." : "Cannot verify native IDs and textures for " + missing + ". Use its ID-only native prefab or pair the raw file with that mod pack."); return; }
				// For a build named "castle.txt", the default name is
				// SafeName("castle_native_prefab") plus ".zip" or ".prefab.json". The dialog opens
				// in saveDir when that folder exists, and otherwise in Documents.
				using (var dialog = new SaveFileDialog { Title = "Save native Hytale prefab", Filter = packageZip.Checked ? "Hytale asset pack|*.zip|JSON prefab|*.prefab.json|All files|*.*" : "JSON prefab|*.prefab.json|All files|*.*", FileName = NativePrefabExport.SafeName(Path.GetFileNameWithoutExtension(b.Name) + "_native_prefab") + (packageZip.Checked ? ".zip" : ".prefab.json"), InitialDirectory = Directory.Exists(saveDir) ? saveDir : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) }) {
					if (dialog.ShowDialog(f) != DialogResult.OK) return;
					try {
						string target = dialog.FileName;
						// Only the last extension is replaced. Choosing "castle.prefab.json" with
						// ZIP ticked writes "castle.prefab.zip".
						if (packageZip.Checked && !target.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) target = Path.ChangeExtension(target, ".zip");
						if (packageZip.Checked) {
							NativePrefabExport.WriteAssetPack(target, plan, acknowledge.Checked, includeAir.Checked);
							MessageBox.Show(f, "Created an original-game asset pack. Install that ZIP in the game's Mods folder and select Load Prefab in Build Tools.", "Experimental prefab pack saved");
						} else {
							NativePrefabExport.Write(target, plan, acknowledge.Checked, includeAir.Checked);
							MessageBox.Show(f, "Saved an experimental native prefab. Pair it with the required mod pack and test this separately.", "Experimental prefab saved");
						}
					} catch (Exception ex) { MessageBox.Show(f, "Unable to save prefab: " + ex.Message); }
				}
			};
			var cancel = new StudioButton { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
			actions.Controls.Add(export); actions.Controls.Add(cancel); f.CancelButton = cancel;
			// Docked controls are laid out from the back of the z-order to the front. Bringing the
			// Fill text box to the front makes it take only the space left by the top and bottom
			// panels.
			f.Controls.Add(review); f.Controls.Add(intro); f.Controls.Add(bottom); f.Controls.Add(actions); review.BringToFront(); f.ShowDialog(this);
		}
	}

	void saveWarningShown(object sender, EventArgs e) { KeepSaveWarningVisible(); }
	void layerChanged(object sender, EventArgs e) {
		// Changes made while refreshing are ignored, so the programmatic updates in RefreshAll do
		// not trigger a save.
		if (refreshing || b == null) return;
		// The measurement is reset because it belongs to the layer that was showing before.
		ResetMeasurement();
		state.Layer = Y; slider.Value = Y;
		Save(); RefreshAll();
	}
	/// <summary>
	/// The slider is one lower than the layer control, so slider value 0 sets layer 1.
	/// </summary>
	void sliderChanged(object sender, EventArgs e) { if (!refreshing && b != null) layer.Value = slider.Value + 1; }
	void modeChanged(object sender, EventArgs e) { SwitchRememberedView(); }
	void ViewChanged(object sender, EventArgs e) { view.Invalidate(); SaveSession(); }
	void reviewFilterChanged(object sender, EventArgs e) { view.Invalidate(); SaveSession(); }
	void searchChanged(object sender, EventArgs e) { RefreshMaterials(); }
	void materialFilterChanged(object sender, EventArgs e) { RefreshMaterials(); }
	void notesChanged(object sender, EventArgs e) { if (!refreshing) { state.Notes = notes.Text; Save(); } }
	void materialEdited(object sender, DataGridViewCellEventArgs e){
		// The row Tag holds the palette index, and MaterialInventoryKey turns it into the key for
		// the collected count.
		int idx = Convert.ToInt32(materials.Rows[e.RowIndex].Tag);
		// Only non-negative whole numbers are stored. Anything else is dropped, and
		// RefreshMaterials then shows the saved value again.
		int c; if (int.TryParse(Convert.ToString(materials.Rows[e.RowIndex].Cells[2].Value), out c) && c >= 0){ state.Collected[MaterialInventoryKey(idx)]=c; Save(); }
		RefreshMaterials();
	}
	/// <summary>
	/// A left click is handled by the first match in this order: build tool, section, measuring,
	/// check mode, panning. Measuring and checking only apply in mode 0; every other button starts
	/// a captured drag.
	/// </summary>
	void viewMouseDown(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left && BuildToolClick(e.Location)) return; if (e.Button == MouseButtons.Left && SectionClick(e.Location)) return; if (measuring && mode.SelectedIndex == 0 && e.Button == MouseButtons.Left) MeasureClick(e.Location); else if (checkMode.Checked && mode.SelectedIndex == 0 && e.Button == MouseButtons.Left) CheckBlock(e.Location); else { drag = e.Location; dragging = true; view.Capture = true; } }
	void viewMouseUp(object sender, MouseEventArgs e) { dragging = false; view.Capture = false; }
	/// <summary>
	/// Each notch up multiplies the zoom by 1.15 and each notch down divides by it, kept within 0.2
	/// to 30. For example, 1 becomes 1.15, while 30 stays at 30.
	/// </summary>
	void Wheel(object sender, MouseEventArgs e) { zoom = Math.Max(.2f, Math.Min(30f, zoom * (e.Delta > 0 ? 1.15f : 1f / 1.15f))); view.Invalidate(); }
	/// <summary>
	/// Page keys are left to the control while the user types in a text box or edits a grid cell.
	/// </summary>
	void deskKeyDown(object sender,KeyEventArgs e){ if (ActiveControl is TextBox || materials.IsCurrentCellInEditMode) return;
		if (e.KeyCode == Keys.PageUp) { Move(1); e.Handled = true; }
		if (e.KeyCode == Keys.PageDown) { Move(-1); e.Handled = true; } }
	static void fileDragEnter(object sender, DragEventArgs e) { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; }
	/// <summary>
	/// Only the first of several dropped files is loaded.
	/// </summary>
	void fileDragDrop(object sender, DragEventArgs e) { LoadFile(((string[])e.Data.GetData(DataFormats.FileDrop))[0]); }
	/// <summary>
	/// Closing is cancelled when Save fails, and the session is saved only after Save succeeds.
	/// </summary>
	void deskClosing(object sender, FormClosingEventArgs e) { if (!Save()) e.Cancel = true; else SaveSession(); }
	static long TextLength(string s) { return s.Length; }
}
