/*
 * Validates an update manifest and the installer it names, and builds the request settings and
 * command line used to fetch and run that installer. Parse returns a WindowsRelease only if the
 * platform, version, code, size, digest and URL all pass their checks and the release is not older
 * than the installed one; every failure throws InvalidDataException with a short reason. Request,
 * CheckResponse and VerifyPackage then hold the download, the response and the saved file to that
 * release, and Arguments builds the installer's silent-mode switches.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Sollenia.SharedUi {
    internal sealed class WindowsRelease {
        /// <summary>
        /// Parse stores Sha256 in lowercase, which the ordinal comparison in VerifyPackage relies
        /// on.
        /// </summary>
        internal string Version, Url, Sha256;
        internal int VersionCode;
        internal long Size;
        internal string FileName { get { return "Sollenia-Windows-" + Version + "-Setup-x64.exe"; } }
    }

    internal static class WindowsUpdatePolicy {
        internal const string ManifestUrl = "https://updates.example/downloads/apps/windows-latest.json";
        internal const int CurrentCode = 324;
        internal const int ManifestLimit = 64 * 1024;
        internal const long MaxPackageSize = 128L * 1024L * 1024L;
        internal static WindowsRelease Parse(string json, string currentVersion, int currentCode) {
            // Empty or oversized manifests, measured in UTF-8 bytes, are rejected before any
            // parsing; RecursionLimit then bounds nesting depth.
            if (String.IsNullOrWhiteSpace(json) || Encoding.UTF8.GetByteCount(json) > ManifestLimit) throw new InvalidDataException("manifest_size");
            var serializer = new JavaScriptSerializer { MaxJsonLength = ManifestLimit, RecursionLimit = 8 };
            var data = serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(json);
            if (data == null || Text(data, "platform") != "windows") throw new InvalidDataException("platform");
            var version = Text(data, "version");
            var url = Text(data, "url");
            var sha = Text(data, "sha256");
            // Three dot-separated parts: major 1 to 999, minor and patch 0 to 999, none with a
            // leading zero; "2.0.5" passes, while "02.0.5" and "2.0" fail.
            if (!Regex.IsMatch(version, @"\A[1-9][0-9]{0,2}\.(0|[1-9][0-9]{0,2})\.(0|[1-9][0-9]{0,2})\z")) throw new InvalidDataException("version");
            var incoming = new Version(version);
            var installed = new Version(currentVersion);
            var incomingCode = Number(data, "versionCode");
            var size = Number(data, "size");
            // The upper bound on the code keeps the int cast in the return from overflowing; the
            // size must lie between 1 KiB and 128 MiB.
            if (incomingCode < 1 || incomingCode > Int32.MaxValue || size < 1024 || size > MaxPackageSize) throw new InvalidDataException("size_or_code");
            if (!Regex.IsMatch(sha, @"\A[0-9a-fA-F]{64}\z")) throw new InvalidDataException("digest");
            var expectedUrl = "https://updates.example/downloads/apps/Sollenia-Windows-" + version + "-Setup-x64.exe";
            // The URL must equal the one derived from the version, so the manifest cannot point to
            // any other location.
            if (!String.Equals(url, expectedUrl, StringComparison.Ordinal)) throw new InvalidDataException("package_url");
            int comparison = incoming.CompareTo(installed);
            // A newer version needs a strictly larger code, and the same version needs the same
            // code. Example with installed 1.2.0 and code 50: 1.2.0 with 50 passes, 1.3.0 with 50
            // fails, and 1.3.0 with 51 passes.
            if (comparison < 0 || incomingCode < currentCode || comparison == 0 && incomingCode != currentCode || comparison > 0 && incomingCode <= currentCode) throw new InvalidDataException("downgrade_or_version_mismatch");
            return new WindowsRelease { Version = version, VersionCode = (int)incomingCode, Size = size, Url = url, Sha256 = sha.ToLowerInvariant() };
        }
        static string Text(System.Collections.Generic.Dictionary<string, object> data, string key) {
            object value;
            if (!data.TryGetValue(key, out value) || !(value is string)) throw new InvalidDataException(key);
            return (string)value;
        }
        static long Number(System.Collections.Generic.Dictionary<string, object> data, string key) {
            object value;
            // JavaScriptSerializer gives integers as int or long, so fractional numbers and
            // strings are rejected.
            if (!data.TryGetValue(key, out value) || !(value is int) && !(value is long)) throw new InvalidDataException(key);
            return Convert.ToInt64(value);
        }
        internal static HttpWebRequest Request(string url) {
            var request = NativeHttps.Request(url);
            // With redirects off, CheckResponse's URI comparison refers to the requested address
            // itself.
            request.Method = "GET"; request.AllowAutoRedirect = false; request.UseDefaultCredentials = false; request.Credentials = null;
            request.CookieContainer = null; request.AutomaticDecompression = DecompressionMethods.None;
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            request.UserAgent = "Sollenia-Windows-Updater/3.1.14"; request.Timeout = 20000; request.ReadWriteTimeout = 20000;
            return request;
        }
        internal static void CheckResponse(HttpWebResponse response, string expected, long expectedSize) {
            if (response.StatusCode != HttpStatusCode.OK || response.ResponseUri.AbsoluteUri != expected) throw new InvalidDataException("http_response");
            // A negative ContentLength means the length is unknown, so lengths are compared only
            // when both are known.
            if (expectedSize >= 0 && response.ContentLength >= 0 && response.ContentLength != expectedSize) throw new InvalidDataException("content_length");
        }
        internal static void VerifyPackage(string path, WindowsRelease release) {
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if (file.Length != release.Size) throw new InvalidDataException("package_size");
                string actual;
                using (var sha = SHA256.Create()) actual = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
                if (!String.Equals(actual, release.Sha256, StringComparison.Ordinal)) throw new InvalidDataException("package_digest");
                // Hashing read the stream to its end, so it is rewound before the format check.
                file.Position = 0;
                using (var reader = new BinaryReader(file)) {
                // PE format: the file must start with the MZ signature, hold the PE header offset
                // at 0x3C, and have the PE signature at that offset; the bounds check ensures four
                // bytes can be read there.
                if (reader.ReadUInt16() != 0x5A4D) throw new InvalidDataException("package_format");
                file.Position = 0x3C;
                var offset = reader.ReadInt32();
                if (offset < 64 || offset > file.Length - 4) throw new InvalidDataException("package_format");
                file.Position = offset;
                if (reader.ReadUInt32() != 0x00004550) throw new InvalidDataException("package_format");
                }
            }
        }
        internal static string Arguments(int processId, bool restart) {
            if (processId <= 0) throw new ArgumentOutOfRangeException("processId");
            // Invariant culture keeps the process id in plain digits; for example, Arguments(4120,
            // true) ends with "/SVOYIPARENT=4120 /SVOYIRESTART=1".
            return "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOCLOSEAPPLICATIONS /SVOYIPARENT=" +
                processId.ToString(CultureInfo.InvariantCulture) + (restart ? " /SVOYIRESTART=1" : "");
        }
    }

}
