/*
 * Creates HTTP requests; the static constructor runs before the first Request call and restricts
 * the process-wide protocol setting to TLS 1.2.
 */
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace Sollenia.SharedUi {
    static class NativeHttps {
        static NativeHttps() {
            // Windows 7 defaults to weaker TLS protocols; Sollenia accepts only TLS 1.2+.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        }
        internal static System.Net.HttpWebRequest Request(string url) {
            return (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
        }
    }

}
