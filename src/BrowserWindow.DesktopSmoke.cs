/*
 * Asks the page in the WebView2 view to run its qaDesktopSmokeAll function, if there is one, and
 * parses the JSON it returns into a dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

namespace Sollenia.SharedUi
{
    internal sealed partial class BrowserWindow : Window
    {
        public async Task<Dictionary<string, object>> TryDesktopSmokeAllAsync()
        {
            string raw = await view.ExecuteScriptAsync("JSON.stringify((window.qaDesktopSmokeAll && window.qaDesktopSmokeAll()) || null)");
            if (String.IsNullOrWhiteSpace(raw) || raw == "null") return null;
            string text = raw;
            // ExecuteScriptAsync JSON-encodes the script's result, and JSON.stringify already
            // produced a string, so raw arrives as a quoted JSON string; it is unwrapped once
            // before the object inside is parsed.
            if (text.Length >= 2 && text[0] == '"') text = new JavaScriptSerializer().Deserialize<string>(text);
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
        }
    }
}
