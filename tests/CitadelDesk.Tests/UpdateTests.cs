using System;
using System.IO;
using System.Net;
using Xunit;

public class UpdateTests {
    static string Manifest(string version, string url = "https://downloads.invalid/citadel.zip") { return "{\"schema\":1,\"version\":\"" + version + "\",\"releaseNotes\":\"Notes\",\"downloadUrl\":\"" + url + "\"}"; }

    [Fact]
    public void ComparesManifestsWithTheRunningRelease() {
        Assert.True(ReleaseCheck.Newer(ReleaseCheck.Parse(Manifest("1.6"))));
        Assert.False(ReleaseCheck.Newer(ReleaseCheck.Parse(Manifest("1.5.2.0"))));
        Assert.Throws<InvalidDataException>(() => ReleaseCheck.Parse(Manifest("1.6", "http://downloads.invalid/x.zip")));
        Assert.Throws<InvalidDataException>(() => ReleaseCheck.Parse("{\"version\":\"2.0\"}"));
        Assert.Throws<InvalidDataException>(() => ReleaseCheck.Parse(Manifest("soon")));
    }

    [Fact]
    public void FailedChecksGetAMessageForUsers() {
        var refused = Assert.Throws<InvalidDataException>(() => ReleaseCheck.Check("http://127.0.0.1:9/manifest.json"));
        Assert.Equal(refused.Message, ReleaseCheck.Friendly(new AggregateException(refused)));
        Assert.StartsWith("Couldn’t check for updates", ReleaseCheck.Friendly(new WebException("refused")));
        Assert.True(new UpdatePreferences().Dismissed(null));
        Assert.False(new UpdatePreferences().Dismissed(ReleaseCheck.Parse(Manifest("1.6"))));
    }
}
