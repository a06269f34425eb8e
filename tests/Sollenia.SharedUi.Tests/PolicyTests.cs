using Microsoft.Web.WebView2.Core;
using Sollenia.SharedUi;
using Xunit;

public class PolicyTests
{
    [Fact]
    public void NavigationKeepsOnlyThePortalOverHttpsInTheWindow()
    {
        Assert.True(Policy.Trusted(Policy.AfterLogin));
        Assert.True(Policy.Trusted(Policy.Origin + "/qa/"));
        Assert.True(Policy.Trusted("https://PORTAL.example:443/index.php?p=messages&with=42"));
        Assert.False(Policy.Trusted("http://portal.example/"));
        Assert.False(Policy.Trusted("https://portal.example.evil.test/"));
        Assert.False(Policy.Trusted("https://portal.example:8443/"));
        Assert.False(Policy.Trusted("https://user@portal.example/"));
        Assert.False(Policy.Trusted("https://portal.example\\@evil.test/"));
        Assert.False(Policy.Trusted("/index.php"));
        Assert.False(Policy.Trusted(null));
    }

    [Fact]
    public void BlobsCountOnlyWhenTheyComeFromThePortal()
    {
        Assert.True(Policy.TrustedBlob("blob:https://portal.example/6f1c0b5e"));
        Assert.False(Policy.TrustedBlob("blob:https://evil.test/6f1c0b5e"));
        Assert.False(Policy.TrustedBlob("https://portal.example/6f1c0b5e"));
        Assert.False(Policy.TrustedBlob(null));
    }

    [Fact]
    public void DownloadsAcceptPortalBlobsAndWebAddressesWithoutUserInfo()
    {
        Assert.True(Policy.Download("blob:https://portal.example/6f1c0b5e"));
        Assert.True(Policy.Download("http://files.example/report.pdf"));
        Assert.False(Policy.Download("blob:https://evil.test/6f1c0b5e"));
        Assert.False(Policy.Download("https://user:secret@files.example/report.pdf"));
        Assert.False(Policy.Download("file:///C:/Windows/win.ini"));
    }

    [Fact]
    public void ExternalLinksAreWebMailAndPhoneOnly()
    {
        Assert.True(Policy.External("https://news.example/story"));
        Assert.True(Policy.External("mailto:help@portal.example"));
        Assert.True(Policy.External("tel:+380441234567"));
        Assert.False(Policy.External("javascript:alert(1)"));
        Assert.False(Policy.External("file:///C:/Windows/win.ini"));
        Assert.False(Policy.External("https://user@news.example/"));
        Assert.Equal("https://news.example:8443", Policy.DisplayOrigin("https://news.example:8443/story?id=1"));
        Assert.Equal("tel", Policy.DisplayOrigin("tel:+380441234567"));
        Assert.Equal("невідома адреса", Policy.DisplayOrigin("not an address"));
    }

    [Fact]
    public void PermissionKindsOutsideTheListAreUnsupportedAndUnnamed()
    {
        Assert.True(Policy.PermissionSupported(CoreWebView2PermissionKind.Camera));
        Assert.Equal("камери", Policy.PermissionName(CoreWebView2PermissionKind.Camera));
        Assert.True(Policy.PermissionSupported((CoreWebView2PermissionKind)13));
        Assert.Equal("постійного сховища сайту", Policy.PermissionName((CoreWebView2PermissionKind)13));
        Assert.False(Policy.PermissionSupported(CoreWebView2PermissionKind.Notifications));
        Assert.Equal("цієї можливості", Policy.PermissionName(CoreWebView2PermissionKind.Notifications));
    }
}
