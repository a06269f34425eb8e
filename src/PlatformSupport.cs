using System.Web.Script.Serialization;

namespace Sollenia.PlatformSupport
{
    /// <summary>
    /// JSON for the web-message bridge, handed on to JavaScriptSerializer, so objects arrive as
    /// Dictionary&lt;string, object&gt; and strings as string.
    /// </summary>
    internal static class JsonSerializer
    {
        internal static T Deserialize<T>(string json) { return new JavaScriptSerializer().Deserialize<T>(json); }
        internal static string Serialize(object value) { return new JavaScriptSerializer().Serialize(value); }
    }
}
