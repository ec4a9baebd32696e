/// <summary>
/// Plain settings record: fields without an initializer start at zero, false or null, and Camera
/// stays null until something assigns it.
/// </summary>
internal class SessionData {
    public string LastFile;
    public float Zoom = 1;
    public CameraData Camera;
    public bool ShowMinimap = true, PlacementMarks = true, Grid = true, HideCompleted, PreviousLayer;
    public int ViewMode, Rotation, ViewDistance;
    public bool MenuHidden, LayersHidden, MaterialsHidden;
    public int PlanLayer = -1, Last3DMode = 3;
    public float PanX, PanY;
}
/// <summary>
/// Position defaults to the origin, with Yaw at -45 and Pitch at -25.
/// </summary>
public class CameraData { public double X, Y, Z, Yaw = -45, Pitch = -25; }
