// Writes the stand-in Assets.zip (see HytaleAssetsStandIn.cs): HytaleAssetsStandIn.exe <Assets.zip>
static class Program { static void Main(string[] args) { HytaleAssetsStandIn.Write(args.Length > 0 ? args[0] : "Assets.zip"); } }
