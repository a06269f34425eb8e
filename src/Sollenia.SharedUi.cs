/*
 * Holds the shared rules and state for a WebView2 window showing the portal. Policy decides which
 * addresses count as the portal, which may be downloaded or opened outside the app, and which
 * browser permission kinds are handled and what they are called for the user. Preferences keeps
 * yes/no choices in a JSON settings file and takes its notification host from Policy.Origin.
 * PageWorkState carries flags about the page's editor and busy status.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
namespace Sollenia.SharedUi {
 internal static class Policy {
  public const string Origin="https://portal.example";
  public const string Version="3.1.14";
  /// <summary>
  /// The home address a signed-in user lands on.
  /// </summary>
  public const string AfterLogin=Origin+"/";
  private const CoreWebView2PermissionKind PersistentStorage=(CoreWebView2PermissionKind)13;
  public static bool Trusted(string value){Uri u;return value!=null && !value.Contains("\\") && Uri.TryCreate(value,UriKind.Absolute,out u) && u.Scheme=="https" && u.Host.Equals("portal.example",StringComparison.OrdinalIgnoreCase) && u.Port==443 && u.UserInfo=="";}
  public static bool TrustedBlob(string value){return value!=null && value.StartsWith("blob:",StringComparison.OrdinalIgnoreCase) && Trusted(value.Substring(5));}
  /// <summary>
  /// Besides portal blobs, any absolute http or https address without user info may be downloaded,
  /// while blobs from other origins fail both branches.
  /// </summary>
  public static bool Download(string value){Uri u;return TrustedBlob(value) || (Uri.TryCreate(value,UriKind.Absolute,out u) && u.UserInfo=="" && (u.Scheme=="https"||u.Scheme=="http"));}
  /// <summary>
  /// Web, mail and phone links may leave the app; a mail address carries its mailbox as user info,
  /// which is refused only for the other schemes.
  /// </summary>
  public static bool External(string value){Uri u;return Uri.TryCreate(value,UriKind.Absolute,out u) && (u.UserInfo=="" || u.Scheme=="mailto") && (u.Scheme=="https"||u.Scheme=="http"||u.Scheme=="mailto"||u.Scheme=="tel");}
  /// <summary>
  /// Hostless addresses such as mailto or tel show only their scheme, other addresses show scheme,
  /// host and any non-default port, and unparseable input gets fixed Ukrainian fallback text.
  /// </summary>
  public static string DisplayOrigin(string value){Uri u;return Uri.TryCreate(value,UriKind.Absolute,out u)?(u.Host==""?u.Scheme:u.GetLeftPart(UriPartial.Authority)):"невідома адреса";}
  /// <summary>
  /// Any kind outside these eight returns false.
  /// </summary>
  public static bool PermissionSupported(CoreWebView2PermissionKind kind){return new[]{CoreWebView2PermissionKind.Camera,CoreWebView2PermissionKind.Microphone,CoreWebView2PermissionKind.Geolocation,CoreWebView2PermissionKind.ClipboardRead,CoreWebView2PermissionKind.MultipleAutomaticDownloads,CoreWebView2PermissionKind.FileReadWrite,CoreWebView2PermissionKind.Autoplay,PersistentStorage}.Contains(kind);}
  public static string PermissionName(CoreWebView2PermissionKind kind){
   // Returns a Ukrainian phrase for each of the eight kinds PermissionSupported accepts, and a
   // generic phrase for any other kind.
   switch(kind){case CoreWebView2PermissionKind.Camera:return "камери";case CoreWebView2PermissionKind.Microphone:return "мікрофона";case CoreWebView2PermissionKind.Geolocation:return "місцезнаходження";case CoreWebView2PermissionKind.ClipboardRead:return "читання буфера обміну";case CoreWebView2PermissionKind.MultipleAutomaticDownloads:return "кількох завантажень";case CoreWebView2PermissionKind.FileReadWrite:return "обраних файлів і папок";case CoreWebView2PermissionKind.Autoplay:return "автоматичного відтворення звуку";case PersistentStorage:return "постійного сховища сайту";default:return "цієї можливості";}
  }
 }
 internal sealed class Preferences {
  private readonly string path;
  public Dictionary<string,bool> Permissions=new Dictionary<string,bool>();
  public readonly SemaphoreSlim PermissionGate=new SemaphoreSlim(1,1);
  /// <summary>
  /// A missing, unreadable or malformed file, or a JSON null, leaves the empty dictionary in place
  /// and raises no error.
  /// </summary>
  public Preferences(string directory){path=Path.Combine(directory,"host-settings.json");try{var loaded=new JavaScriptSerializer().Deserialize<Dictionary<string,bool>>(File.ReadAllText(path));if(loaded!=null)Permissions=loaded;}catch{}}
  /// <summary>
  /// Notifications count as enabled until a false value is stored under host.notifications.
  /// </summary>
  public bool NotificationsEnabled{get{bool value;return !Permissions.TryGetValue("host.notifications",out value)||value;}}
  public string NotificationHost{get{return new Uri(Policy.Origin).Host;}}
  public void RecordNotificationPermission(bool allowed){Permissions["host.notifications"]=allowed;Save();}
  /// <summary>
  /// Writes a .tmp file beside the settings file first, then swaps it in with File.Replace, or
  /// moves it into place when no settings file exists yet. Any exception returns false.
  /// </summary>
  public bool Save(){try{var temporary=path+".tmp";File.WriteAllText(temporary,new JavaScriptSerializer().Serialize(Permissions));if(File.Exists(path))File.Replace(temporary,path,null);else File.Move(temporary,path);return true;}catch{return false;}}
 }
 /// <summary>
 /// A reply as JavaScriptSerializer reads it: objects become Dictionary&lt;string,object&gt;.
 /// </summary>
 internal static class Json { internal static object Deserialize(string json){return Sollenia.PlatformSupport.JsonSerializer.Deserialize<object>(json);} }
 internal sealed class PageWorkState { public PageWorkState(){}
  public bool EditorActive{get;set;} public bool EditorDirty{get;set;} public bool Busy{get;set;} public bool OtherDirty{get;set;}
  public string DocumentId{get;set;} public string DocumentUrl{get;set;}
 }
}
