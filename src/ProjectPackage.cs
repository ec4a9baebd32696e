using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// A portable .citadel project: a ZIP holding the build file's bytes unchanged and project.json
/// with the build's name, the SHA-256 of those bytes (Build.Key) and the progress.
/// </summary>
class ProjectPackage {
    public string Name, SchematicHash;
    public ProgressData Progress;
    const string BuildEntry = "build.bin", ProjectEntry = "project.json";
    /// <summary>
    /// 256 MiB cap on the build entry. The project entry is capped at 16 MiB.
    /// </summary>
    const long Limit = 268435456;
    static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 16777216 }; }
    static string Hash(byte[] data) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", ""); }

    public static void Write(string path, string buildFile, ProgressData progress) {
        byte[] data = File.ReadAllBytes(buildFile);
        // The hash covers exactly the bytes stored in the ZIP, so Read can compare them with
        // SchematicHash.
        var project = new ProjectPackage { Name = Build.Load(buildFile).Name, SchematicHash = Hash(data), Progress = progress };
        // The package is built in a uniquely named file beside the target. A failure before the
        // swap leaves any existing project untouched.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (ZipArchive zip = ZipFile.Open(temp, ZipArchiveMode.Create)) {
                using (Stream s = zip.CreateEntry(BuildEntry).Open()) s.Write(data, 0, data.Length);
                // UTF-8 without a byte order mark.
                using (var w = new StreamWriter(zip.CreateEntry(ProjectEntry).Open(), new UTF8Encoding(false))) w.Write(Json().Serialize(project));
            }
            // File.Replace requires an existing target, so a new path is moved into place instead.
            // After success the temp file no longer exists, so the finally block deletes only
            // leftovers.
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>Any structural fault is an InvalidDataException; the caller checks the build against SchematicHash.</summary>
    public static ProjectPackage Read(string path, out byte[] schematic) {
        try {
            using (ZipArchive zip = ZipFile.OpenRead(path)) {
                ZipArchiveEntry build = zip.GetEntry(BuildEntry), info = zip.GetEntry(ProjectEntry);
                // These are the sizes the archive records for the entries, checked before anything
                // is decompressed.
                if (build == null || info == null || build.Length > Limit || info.Length > 16777216) throw new InvalidDataException("This is not a Citadel project.");
                using (var s = build.Open()) using (var m = new MemoryStream()) { s.CopyTo(m); schematic = m.ToArray(); }
                ProjectPackage project;
                using (var r = new StreamReader(info.Open(), Encoding.UTF8)) project = Json().Deserialize<ProjectPackage>(r.ReadToEnd());
                if (project == null || project.Progress == null || string.IsNullOrEmpty(project.SchematicHash)) throw new InvalidDataException("This Citadel project has no saved progress.");
                return project;
            }
        } catch (InvalidDataException) { throw; }
        catch (Exception e) when (e is ArgumentException || e is InvalidOperationException || e is IOException && !(e is FileNotFoundException)) { throw new InvalidDataException("This Citadel project could not be read: " + e.Message, e); }
    }
}
