/*
 * Calls the window's RunRichQa and adds an allBooleanChecksPassed entry that is true only if every
 * boolean value in the result is true. The finally block writes the result as JSON to
 * native314-qa.json in a qa folder beside the executable and calls QaEnd, whether RunRichQa
 * succeeds or throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Sollenia.SharedUi {
    static class Native314Qa {
        internal static async System.Threading.Tasks.Task Run(BrowserWindow window) {
            Dictionary<string, object> result = new Dictionary<string, object>();
            var directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qa");
            Directory.CreateDirectory(directory);
            try {
                result = await window.RunRichQa(directory);
                // All on an empty sequence is true, so a result with no boolean values counts as
                // passed.
                result["allBooleanChecksPassed"] = result.Values.Where(v => v is bool).All(v => (bool)v);
            }
            catch (Exception error) { result["error"] = error.ToString(); result["allBooleanChecksPassed"] = false; }
            finally { File.WriteAllText(Path.Combine(directory, "native314-qa.json"), new JavaScriptSerializer().Serialize(result)); window.QaEnd(); }
        }
    }
}
