/*
 * Relays requests from a Socket.IO client to a QA BeamChecker Pro HTTP endpoint at Url and emits
 * the replies back over the socket. The public methods are synchronous and block on private async
 * helpers with GetAwaiter().GetResult(), which rethrows the original exception for the surrounding
 * catch blocks. A connection check sends a GET, and data downloads send a PUT with a JSON body.
 * ListBaselines further reduces the downloaded JSON to baseline names grouped by modality and
 * energy. Failures go to "appError" and the logs. Replies share the jsonAnswer dictionary, and a
 * static HttpClient is shared by every handler.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SocketIOClient;

namespace AllaLix
{
    internal class BeamCheckerProHandler
    {
        /// <summary>
        /// One output group per modality and energy level; its public field names become the JSON
        /// keys of the emitted baselines list.
        /// </summary>
        private class BaselineEnergy
        {
            public string modality;
            public double energyLevel;
            public List<Baseline> baselines;
        }

        private class Baseline
        {
            public string machineName;
            public string baselineName;
        }

        private const string ApiKeyHeader = "X-SI-CIS-API-KEY";
        /// <summary>
        /// Static, so all handler instances share one client; the API key is added per request
        /// rather than as a default header, which keeps handlers with different keys apart.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        private Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();
        private SocketIO WebSocket = null;
        private StringBuilder sb = new StringBuilder();
        private string ProjectFilePath = AppDomain.CurrentDomain.BaseDirectory;

        public string Url { get; set; }

        public string ApiKey { get; set; }

        public BeamCheckerProHandler(string url, string apiKey, SocketIO socket, string socketId)
        {
            Url = url;
            ApiKey = apiKey;
            WebSocket = socket;
            jsonAnswer.Add("socket", socketId);
        }

        /// <summary>
        /// The result is emitted on the same event whether it is "Yes" or an error text; "appError"
        /// is not used, and any earlier "error" key is left in the payload.
        /// </summary>
        public void CheckConnection()
        {
            string results;
            try
            {
                results = CheckConnectionAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                results = "Unable to connect to QA BeamChecker Pro";
                WriteToLog(results, ex.ToString());
            }

            jsonAnswer["results"] = results;
            WebSocket.EmitAsync("EhCheckBeamcheckerProConnection", jsonAnswer);
        }

        private async Task<string> CheckConnectionAsync()
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, Url))
            {
                if (!string.IsNullOrEmpty(ApiKey))
                {
                    request.Headers.Add(ApiKeyHeader, ApiKey);
                }
                using (var response = await Http.SendAsync(request).ConfigureAwait(false))
                {
                    // A 405 reply to the GET counts as reachable, because the data endpoint is
                    // called with PUT; every other status, 200 included, is reported as e.g.
                    // "Unable to connect to QA BeamChecker Pro (404 Not Found)".
                    if (response.StatusCode == HttpStatusCode.MethodNotAllowed)
                    {
                        return "Yes";
                    }
                    return "Unable to connect to QA BeamChecker Pro (" + ((int)response.StatusCode) + " " + response.ReasonPhrase + ")";
                }
            }
        }

        /// <summary>
        /// The date strings are forwarded unchanged, and the response body is relayed raw without
        /// being parsed.
        /// </summary>
        public void DownloadBeamCheckerPro(string serial, string startDate, string endDate)
        {
            string body;
            try
            {
                body = DownloadAsync(serial, startDate, endDate).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                sendError("Unable to get data from QA BeamChecker Pro", ex.ToString());
                return;
            }

            // A successful HTTP call with an empty body is still treated as a failure.
            if (string.IsNullOrEmpty(body))
            {
                sendError("Unable to get data from QA BeamChecker Pro", "Empty response from endpoint");
            }
            else
            {
                jsonAnswer["results"] = body;
                WebSocket.EmitAsync("EhDownloadBeamCheckerPro", jsonAnswer);
            }
        }

        public void ListBaselines(string serial, string endDate, string daysBack, string variable)
        {
            jsonAnswer["variable"] = variable;

            DateTime lastDay;
            int days;
            // The end day must match yyyy-MM-dd exactly; NumberStyles.None rejects signs and
            // spaces, so "-5" or " 7" fail just as 0 or 366 do.
            if (!DateTime.TryParseExact(endDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out lastDay)
                || !int.TryParse(daysBack, NumberStyles.None, CultureInfo.InvariantCulture, out days)
                || days < 1 || days > 365)
            {
                sendError("Unable to get the list of baselines from QA BeamChecker Pro",
                    "End date must be a yyyy-MM-dd day and days back a whole number from 1 to 365, got '"
                        + endDate + "' and '" + daysBack + "'");
                return;
            }

            string body;
            try
            {
                // The window runs from midnight "days" days before the end day through 23:59:59 on
                // the end day; with days = 7 it spans 8 calendar days.
                body = DownloadAsync(serial, lastDay.AddDays(-days).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture), lastDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T23:59:59")
                    .GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                sendError("Unable to get the list of baselines from QA BeamChecker Pro", ex.ToString());
                return;
            }

            List<BaselineEnergy> groups;
            try
            {
                // Parsing errors, for example a body that is not JSON, get their own message so
                // they can be told apart from download failures.
                groups = GroupBaselineNames(body);
            }
            catch (Exception ex)
            {
                sendError("Unable to read the list of baselines from QA BeamChecker Pro", ex.ToString());
                return;
            }
            // Null means baselines were present but none could be used; no baselines at all gives
            // an empty list, which is emitted as a success.
            if (groups == null)
            {
                sendError("Unable to read the list of baselines from QA BeamChecker Pro", "Baselines were returned without a baselineName, modality or energyLevel");
            }
            else
            {
                jsonAnswer["results"] = JsonConvert.SerializeObject(new { baselines = groups });
                WebSocket.EmitAsync("EhListBeamCheckerProBaselines", jsonAnswer);
            }
        }

        /// <summary>
        /// The body may be a single page object or an array of pages; a page is used only if it is
        /// an object with a "baselines" array, and each baseline is paired with that page's
        /// machineName.
        /// </summary>
        private static List<BaselineEnergy> GroupBaselineNames(string body)
        {
            JToken root = JToken.Parse(body);
            var entries = new List<KeyValuePair<string, JToken>>();
            IEnumerable<JToken> pages = root.Type == JTokenType.Array ? root.Children() : new[] { root };
            foreach (JToken page in pages)
            {
                JArray baselines = page.Type == JTokenType.Object ? page["baselines"] as JArray : null;
                if (baselines == null)
                {
                    continue;
                }
                // A page without machineName groups its baselines under an empty machine name.
                string machineName = (string)page["machineName"] ?? "";
                entries.AddRange(baselines.Select(b => new KeyValuePair<string, JToken>(machineName, b)));
            }

            var byEnergy = new Dictionary<string, BaselineEnergy>();
            foreach (KeyValuePair<string, JToken> entry in entries)
            {
                string machineName = entry.Key;
                JToken b = entry.Value;
                // A baseline or energy entry that is not a JSON object makes the indexer throw,
                // which ListBaselines reports as a read failure.
                string name = (string)b["baselineName"];
                JToken energy = b["energy"];
                string m = energy == null ? null : (string)energy["modality"];
                // Entries lacking a name, a modality or an energy level that parses as an
                // invariant-culture number, such as 6 or "6.0", are skipped.
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(m)
                    || energy["energyLevel"] == null
                    || !double.TryParse(energy["energyLevel"].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double level))
                {
                    continue;
                }
                m = m.Trim().ToLowerInvariant();
                // Modality is trimmed and lowercased and the level printed in invariant form, so "
                // Photon " with 6 and "photon" with 6.0 share the key "photon_6".
                string key = m + "_" + level.ToString(CultureInfo.InvariantCulture);
                if (!byEnergy.ContainsKey(key))
                {
                    byEnergy[key] = new BaselineEnergy { modality = m, energyLevel = level, baselines = new List<Baseline>() };
                }
                // The same machine and baseline name appearing twice under one energy is kept
                // once.
                if (!byEnergy[key].baselines.Any(x => x.machineName == machineName && x.baselineName == name))
                {
                    byEnergy[key].baselines.Add(new Baseline { machineName = machineName, baselineName = name });
                }
            }

            // Keep a well-formed response empty when a machine simply has no baselines.
            if (entries.Count > 0 && byEnergy.Count == 0)
            {
                // Returned only when every collected baseline was skipped, which sends
                // ListBaselines down its error path.
                return null;
            }

            // Energy is sorted as a number, so 6 comes before 10, which a sort on the text key
            // would reverse.
            List<BaselineEnergy> ordered = byEnergy.Values.OrderBy(e => e.modality).ThenBy(e => e.energyLevel).ToList();
            foreach (BaselineEnergy e in ordered)
            {
                // Within a group, names are sorted ordinally, then machine names.
                e.baselines = e.baselines.OrderBy(b => b.baselineName, StringComparer.Ordinal).ThenBy(b => b.machineName, StringComparer.Ordinal).ToList();
            }
            return ordered;
        }

        private async Task<string> DownloadAsync(string serial, string startDate, string endDate)
        {
            // Serialized as {"startDate":…,"endDate":…,"serial":…} in that property order.
            var bodyObj = new { startDate, endDate, serial };
            using (var request = new HttpRequestMessage(HttpMethod.Put, Url))
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(bodyObj), Encoding.UTF8);
                // Replaces the text/plain content type that StringContent sets; the new header
                // carries no charset.
                request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                if (!string.IsNullOrEmpty(ApiKey))
                {
                    request.Headers.Add(ApiKeyHeader, ApiKey);
                }
                using (HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(false))
                {
                    // The body is read before the status check so a failure message includes what
                    // the server returned.
                    string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException("QA BeamChecker Pro returned " + ((int)response.StatusCode) + " " + response.ReasonPhrase + ": " + content);
                    }
                    return content;
                }
            }
        }

        /// <summary>
        /// Emits to the client first, then logs; the payload may still carry keys from earlier
        /// replies.
        /// </summary>
        private void sendError(string msg, string exception)
        {
            jsonAnswer["error"] = msg;
            WebSocket.EmitAsync("appError", jsonAnswer);
            WriteToLog(msg, exception);
        }

        private void WriteToLog(string msg, string exception)
        {
            try
            {
                string header = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] ";

                sb.AppendLine(header + msg + "." + exception);

                LocalLog.Append(sb.ToString());
                sb.Clear();

                // Tagged "QABC Pro" in the console log, which separates these entries from the
                // database handler's "QABC" lines.
                SocketConsoleLog.Log("QABC Pro", msg + ". " + exception);
            }
            catch (Exception writeEx)
            {
                Console.WriteLine("Error while appending to log file. " + writeEx.ToString());
            }
        }
    }
}
