using System;
using System.IO;
using System.Security.Cryptography;
using Sollenia.SharedUi;
using Xunit;

public class WindowsUpdatePolicyTests : IDisposable
{
    private const string Digest = "ABCDEF0123456789abcdef0123456789abcdef0123456789abcdef0123456789";
    private readonly string package = Path.GetTempFileName();

    public void Dispose() { File.Delete(package); }

    private static string Manifest(string version = "3.1.15", string code = "325", string size = null, string sha = null, string url = null, string platform = "windows")
    {
        size = size ?? "2048";
        sha = sha ?? Digest;
        url = url ?? "https://updates.example/downloads/apps/Sollenia-Windows-" + version + "-Setup-x64.exe";
        return "{\"platform\":\"" + platform + "\",\"version\":\"" + version + "\",\"versionCode\":" + code + ",\"size\":" + size + ",\"sha256\":\"" + sha + "\",\"url\":\"" + url + "\"}";
    }

    [Fact]
    public void ANewerSignedReleaseIsAccepted()
    {
        WindowsRelease release = WindowsUpdatePolicy.Parse(Manifest(), Policy.Version, WindowsUpdatePolicy.CurrentCode);
        Assert.Equal("3.1.15", release.Version);
        Assert.Equal(325, release.VersionCode);
        Assert.Equal(2048L, release.Size);
        Assert.Equal(Digest.ToLowerInvariant(), release.Sha256);
        Assert.Equal("https://updates.example/downloads/apps/Sollenia-Windows-3.1.15-Setup-x64.exe", release.Url);
        Assert.Equal("Sollenia-Windows-3.1.15-Setup-x64.exe", release.FileName);
    }

    [Theory]
    [InlineData("3.1.13", "323", null, null, null, "downgrade_or_version_mismatch")]
    [InlineData("3.1.15", "324", null, null, null, "downgrade_or_version_mismatch")]
    [InlineData("3.1.14", "325", null, null, null, "downgrade_or_version_mismatch")]
    [InlineData("03.1.15", "325", null, null, null, "version")]
    [InlineData("3.1.15", "\"325\"", null, null, null, "versionCode")]
    [InlineData("3.1.15", "325", "1023", null, null, "size_or_code")]
    [InlineData("3.1.15", "325", "134217729", null, null, "size_or_code")]
    [InlineData("3.1.15", "325", null, "abcdef", null, "digest")]
    [InlineData("3.1.15", "325", null, null, "http://updates.example/downloads/apps/Sollenia-Windows-3.1.15-Setup-x64.exe", "package_url")]
    public void ARefusedManifestNamesItsFault(string version, string code, string size, string sha, string url, string fault)
    {
        string json = Manifest(version, code, size, sha, url);
        var error = Assert.Throws<InvalidDataException>(() => WindowsUpdatePolicy.Parse(json, Policy.Version, WindowsUpdatePolicy.CurrentCode));
        Assert.Equal(fault, error.Message);
    }

    [Fact]
    public void AForeignPlatformOrAnOversizedManifestIsRefused()
    {
        Assert.Equal("platform", Assert.Throws<InvalidDataException>(() => WindowsUpdatePolicy.Parse(Manifest(platform: "android"), Policy.Version, 324)).Message);
        string padded = Manifest().Replace("{", "{\"notes\":\"" + new string('x', WindowsUpdatePolicy.ManifestLimit) + "\",");
        Assert.Equal("manifest_size", Assert.Throws<InvalidDataException>(() => WindowsUpdatePolicy.Parse(padded, Policy.Version, 324)).Message);
    }

    private WindowsRelease Package(byte[] bytes)
    {
        File.WriteAllBytes(package, bytes);
        string sha;
        using (var hash = SHA256.Create()) sha = BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        return new WindowsRelease { Version = "3.1.15", Size = bytes.Length, Sha256 = sha };
    }

    private static byte[] Executable()
    {
        var bytes = new byte[2048];
        bytes[0] = (byte)'M'; bytes[1] = (byte)'Z';
        BitConverter.GetBytes(128).CopyTo(bytes, 0x3C);
        bytes[128] = (byte)'P'; bytes[129] = (byte)'E';
        return bytes;
    }

    [Fact]
    public void OnlyThePublishedExecutableIsVerified()
    {
        WindowsUpdatePolicy.VerifyPackage(package, Package(Executable()));

        WindowsRelease release = Package(Executable());
        release.Size++;
        Assert.Equal("package_size", Assert.Throws<InvalidDataException>(() => WindowsUpdatePolicy.VerifyPackage(package, release)).Message);
        release = Package(Executable());
        release.Sha256 = new string('0', 64);
        Assert.Equal("package_digest", Assert.Throws<InvalidDataException>(() => WindowsUpdatePolicy.VerifyPackage(package, release)).Message);
    }

    [Fact]
    public void APackageWithoutMzAndPeHeadersIsRefused()
    {
        byte[] noMz = Executable(); noMz[0] = 0;
        byte[] offsetOutside = Executable(); BitConverter.GetBytes(2046).CopyTo(offsetOutside, 0x3C);
        byte[] noPe = Executable(); noPe[129] = 0;
        foreach (byte[] bytes in new[] { noMz, offsetOutside, noPe })
        {
            WindowsRelease release = Package(bytes);
            Assert.Equal("package_format", Assert.Throws<InvalidDataException>(() => WindowsUpdatePolicy.VerifyPackage(package, release)).Message);
        }
    }

    [Fact]
    public void TheInstallerGetsThisProcessAndRestartsOnlyWhenAsked()
    {
        Assert.Equal("/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOCLOSEAPPLICATIONS /SVOYIPARENT=4321", WindowsUpdatePolicy.Arguments(4321, false));
        Assert.EndsWith(" /SVOYIPARENT=4321 /SVOYIRESTART=1", WindowsUpdatePolicy.Arguments(4321, true));
        Assert.Throws<ArgumentOutOfRangeException>(() => WindowsUpdatePolicy.Arguments(0, true));
    }
}
