/// <summary>
/// A saved marker: the cell X, Y, Z and, for a saved 3D viewpoint, its camera. Camera null means a
/// 2D marker. Public fields so it round-trips through JavaScriptSerializer.
/// </summary>
class BuildBookmark { public string Name; public int X, Y, Z; public CameraData Camera; public override string ToString() { return (Camera == null ? "Marker" : "View") + " · " + Name + " · layer " + (Y + 1); } }
/// <summary>
/// Feedback on a replacement match; only the list in ProgressData is kept.
/// </summary>
class MatchFeedback { }
