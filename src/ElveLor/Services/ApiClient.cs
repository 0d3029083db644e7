/*
 * Acts as this machine's HTTP client to a remote management server. It registers the device, keeps
 * the issued ID and secret in a JSON file under the user's application-data folder, and posts
 * metrics, software inventory, backup logs, update status, events and an offline signal. Every
 * device call builds its request through CreateRequest, which either appends the resource path or,
 * when the base URL names a .php script, moves the path into query parameters. Credentials load
 * once in the constructor and change only through SaveCredentials or ClearCredentials.
 * AddAuthHeaders attaches them only when both ID and secret are present. A metrics post refused
 * with 401, 403 or 404 raises DeviceDeleted, leaving the reaction to subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using RestSharp;
using Newtonsoft.Json;
using ElveLor.Models;
using Serilog;

namespace ElveLor.Services
{
    public class ApiClient
    {
        /// <summary>
        /// Kept after construction because LoadCredentials and RegisterDeviceAsync read keys from
        /// it later.
        /// </summary>
        private readonly IConfiguration _configuration;
        /// <summary>
        /// One client bound to the base URL for the object's lifetime; CreateRequest and
        /// SendMetricsAsync inspect its BaseUrl to choose the request shape and whether to poll the
        /// relay.
        /// </summary>
        private readonly RestClient _client;
        /// <summary>
        /// An empty _deviceId makes the inventory, backup-log, config, update-status, offline,
        /// event and relay-poll calls return early without sending anything.
        /// </summary>
        private string _deviceId;
        private string _deviceSecret;
        private string _clientId;
        /// <summary>
        /// Fixed in the constructor; LoadCredentials reads this file and SaveCredentials overwrites
        /// it whole.
        /// </summary>
        private readonly string _credentialsPath;

        /// <summary>
        /// Raised only from SendMetricsAsync, synchronously, before that method returns false.
        /// </summary>
        public event EventHandler DeviceDeleted;

        public string DeviceId => _deviceId;
        public string ClientId => _clientId;

        public ApiClient(IConfiguration configuration)
        {
            _configuration = configuration;

            // The built-in default names a .php script, so with no ApiUrl configured every request
            // takes the query-parameter shape in CreateRequest, and the default also passes the
            // relay-polling check in SendMetricsAsync.
            var baseUrl = configuration["ApiUrl"] ?? "https://rmm.example/rmmproxy.php";
            _client = new RestClient(baseUrl);

            // Load persistent credentials
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var rmmFolder = System.IO.Path.Combine(appData, "WelsaTiaRMM");
            // The folder must exist before SaveCredentials writes the file, because WriteAllText
            // does not create directories.
            if (!System.IO.Directory.Exists(rmmFolder)) System.IO.Directory.CreateDirectory(rmmFolder);
            
            _credentialsPath = System.IO.Path.Combine(rmmFolder, "credentials.json");

            // Must run after _credentialsPath is assigned, since it reads from that path.
            LoadCredentials();
        }

        /// <summary>
        /// Values from the file win, and configuration fills only what is still empty. After
        /// ClearCredentials the file holds empty strings, so the next start takes DeviceId and
        /// DeviceSecret from configuration. A read or parse error is logged and also falls through
        /// to configuration.
        /// </summary>
        private void LoadCredentials()
        {
            try
            {
                if (System.IO.File.Exists(_credentialsPath))
                {
                    var json = System.IO.File.ReadAllText(_credentialsPath);
                    // The file is expected to be one flat JSON object; malformed text throws and
                    // lands in the catch below with the fields left unset.
                    var creds = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                    if (creds != null)
                    {
                        // A missing key yields null, which the empty checks below treat the same
                        // as an empty string.
                        _deviceId = creds.GetValueOrDefault("DeviceId");
                        _deviceSecret = creds.GetValueOrDefault("DeviceSecret");
                        _clientId = creds.GetValueOrDefault("ClientId");
                        Log.Debug($"Loaded persistent credentials: DeviceId={_deviceId}, ClientId={_clientId}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error loading persistent credentials");
            }

            // Fallback to appsettings if not found in file
            if (string.IsNullOrEmpty(_deviceId))
            {
                _deviceId = _configuration["DeviceId"] ?? string.Empty;
                _deviceSecret = _configuration["DeviceSecret"] ?? string.Empty;
            }
            
            // The client ID falls back on its own, so it can come from configuration while the ID
            // and secret came from the file.
            if (string.IsNullOrEmpty(_clientId))
            {
                _clientId = _configuration["ClientId"] ?? "<CLIENT_ID>";
            }
        }

        /// <summary>
        /// Leaves _clientId untouched and persists empty ID and secret. Afterwards AddAuthHeaders
        /// adds nothing and the guarded calls return early until new credentials are saved.
        /// </summary>
        public void ClearCredentials()
        {
            _deviceId = string.Empty;
            _deviceSecret = string.Empty;
            SaveCredentials(string.Empty, string.Empty);
            Log.Information("Device credentials cleared - will re-register on next cycle");
        }

        /// <summary>
        /// With either value missing the request still goes out, just without the agent headers,
        /// instead of failing locally.
        /// </summary>
        private void AddAuthHeaders(RestRequest request)
        {
            if (!string.IsNullOrEmpty(_deviceId) && !string.IsNullOrEmpty(_deviceSecret))
            {
                request.AddHeader("X-Agent-ID", _deviceId);
                request.AddHeader("X-Agent-Secret", _deviceSecret);
            }
        }

        /// <summary>
        /// In the proxy case, base ".../x.php" with resource "/api/metrics" becomes a request to
        /// the base URL itself with action=push and endpoint=/api/metrics as encoded query values.
        /// Otherwise the resource is resolved against the base URL as usual.
        /// </summary>
        private RestRequest CreateRequest(string resource, Method method)
        {
            var baseUrl = _client.Options.BaseUrl?.ToString() ?? string.Empty;
            // The test matches ".php" anywhere in the base URL string, not only at the end of the
            // path.
            if (baseUrl.Contains(".php"))
            {
                // For the PHP proxy, the "resource" (e.g., /api/metrics) is passed as an "endpoint" query param,
                // and the "action" is "push".
                var request = new RestRequest("", method);
                request.AddQueryParameter("action", "push", true);
                request.AddQueryParameter("endpoint", resource, true);
                return request;
            }
            return new RestRequest(resource, method);
        }

        /// <summary>
        /// On success the list is null when neither the response nor the relay supplied commands,
        /// so callers must handle null as well as an empty list. Inline commands come first, and
        /// relay commands not already present are appended after them.
        /// </summary>
        public async Task<(bool success, List<string> pendingCommands)> SendMetricsAsync(object metrics)
        {
            try
            {
                var request = CreateRequest("/api/metrics", Method.Post);
                request.AddHeader("Content-Type", "application/json");
                AddAuthHeaders(request);
                // The metrics object is serialized by RestSharp's JSON body handling, whatever its
                // runtime type.
                request.AddJsonBody(metrics);

                var response = await _client.ExecuteAsync(request);

                if (response.IsSuccessful)
                {
                    Log.Information("Metrics sent successfully");

                    // Parse response to extract pending commands (uplink via metrics)
                    List<string>? pendingCommands = null;
                    // Parsing problems are swallowed so that an accepted post still reports
                    // success even if the reply body is not the expected JSON.
                    if (!string.IsNullOrEmpty(response.Content))
                    {
                        try
                        {
                            var json = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(response.Content);
                            var commandsArray = json?["pendingCommands"] as Newtonsoft.Json.Linq.JArray;
                            if (commandsArray != null)
                            {
                                // Each token is turned into text, so string commands arrive as
                                // their plain value and non-string tokens as JSON text.
                                pendingCommands = commandsArray.Select(x => x.ToString()).ToList();
                            }
                        }
                        catch { /* Ignore parsing errors */ }
                    }

                    // Poll the relay for queued commands when using the proxy
                    // This acts as the downlink mechanism from cloud to agent
                    if (_client.Options.BaseUrl?.ToString().Contains("rmmproxy.php") == true)
                    {
                        // The poll runs only after the post succeeds and returns an empty list on
                        // any error, so it can add commands but never turns a successful post into
                        // a failure.
                        var relayCmds = await GetPendingRelayCommandsAsync();
                        if (relayCmds.Count > 0)
                        {
                            if (pendingCommands == null) pendingCommands = new List<string>();
                            foreach (var cmd in relayCmds)
                            {
                                // Deduplication is by exact string and only against the list built
                                // so far: inline ["a","a"] plus relay ["a","b"] gives
                                // ["a","a","b"].
                                if (!pendingCommands.Contains(cmd)) pendingCommands.Add(cmd);
                            }
                        }
                    }
                    
                    return (true, pendingCommands);
                }

                Log.Warning($"Failed to send metrics: {response.StatusCode} - {response.Content}");

                // If 401/404/403, try to re-register
                // If 403 happens, it's often a hardware mismatch (secret belongs to different MAC)
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || 
                    response.StatusCode == System.Net.HttpStatusCode.NotFound ||
                    response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    Log.Warning("Device not recognized or identity mismatch - triggering re-registration");
                    DeviceDeleted?.Invoke(this, EventArgs.Empty);
                }
                
                // Any other failure status, such as 500, or a transport failure returns false
                // without raising DeviceDeleted.
                return (false, null);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error sending metrics to server");
                return (false, null);
            }
        }

        /// <summary>
        /// Returns true for immediate credentials, for credentials obtained by polling, and also
        /// for a queued registration that never produced credentials. It returns false for a
        /// non-success response, a reply with neither credentials nor "queued" status, or an
        /// exception.
        /// </summary>
        public async Task<bool> RegisterDeviceAsync(DeviceRegistration deviceInfo)
        {
            try
            {
                // Without a configured token the header is still sent, with an empty value.
                var registrationToken = _configuration["RegistrationToken"] ?? string.Empty;
                // Compute unique device key: hostname_macAddress (no colons)
                string hostname = System.Environment.MachineName;
                // Only colons are removed, so host "PC1" with MAC "AA:BB:CC:DD:EE:FF" gives
                // "PC1_aabbccddeeff", and a null MAC gives "PC1_nomac". The same key is reused for
                // polling below.
                string macClean = deviceInfo.macAddress?.Replace(":", "").ToLower() ?? "nomac";
                string uniqueKey = $"{hostname}_{macClean}";
                
                var request = CreateRequest("/api/devices", Method.Post);
                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("X-Registration-Token", registrationToken);
                request.AddHeader("X-Registration-Key", uniqueKey);
                request.AddJsonBody(deviceInfo);

                var response = await _client.ExecuteAsync(request);

                if (response.IsSuccessful && response.Content != null)
                {
                    var result = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(response.Content);
                    var deviceId = result?["id"]?.ToString();
                    var secret = result?["agentSecret"]?.ToString();
                    var status = result?["status"]?.ToString();

                    // SaveCredentials updates the in-memory fields as well as the file, so later
                    // calls authenticate at once.
                    if (!string.IsNullOrEmpty(deviceId) && !string.IsNullOrEmpty(secret))
                    {
                        SaveCredentials(deviceId, secret);
                        Log.Information($"Device registered successfully. ID: {deviceId}");
                        return true;
                    }
                    else if (status == "queued")
                    {
                        // Proxy queued the registration. Poll for credentials.
                        Log.Information($"Registration queued for key {uniqueKey}. Polling for credentials...");
                        // Thirty attempts, each after a 3-second wait, give roughly 90 seconds
                        // plus request time before giving up; the first check happens 3 seconds
                        // after the queued reply.
                        for (int i = 0; i < 30; i++)
                        {
                            await Task.Delay(3000);
                            try
                            {
                                // This query is built by hand against the full base URL with the
                                // key escaped, and it does not go through CreateRequest or
                                // AddAuthHeaders.
                                var pollUrl = $"{_client.Options.BaseUrl}?action=check_registration&key={Uri.EscapeDataString(uniqueKey)}";
                                var pollReq = new RestRequest(pollUrl, Method.Get);
                                var pollResp = await _client.ExecuteAsync(pollReq);
                                if (pollResp.IsSuccessful && pollResp.Content != null)
                                {
                                    var pollResult = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(pollResp.Content);
                                    var polledId = pollResult?["id"]?.ToString();
                                    var polledSecret = pollResult?["agentSecret"]?.ToString();
                                    if (!string.IsNullOrEmpty(polledId) && !string.IsNullOrEmpty(polledSecret))
                                    {
                                        SaveCredentials(polledId, polledSecret);
                                        Log.Information($"Device registration confirmed via poll. ID: {polledId}");
                                        return true;
                                    }
                                }
                            }
                            catch { }
                        }
                        Log.Warning("Registration queued but server has not responded yet.");
                        // Credentials remain as they were here, so a device with no saved ID keeps
                        // skipping the guarded calls.
                        return true; // Queued is not a failure condition; device will be approved on next cycle
                    }
                    else
                    {
                        Log.Warning("Registration response missing ID or Secret");
                        return false;
                    }
                }
                else
                {
                    Log.Warning($"Failed to register device: {response.StatusCode} - {response.Content}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error registering device");
                return false;
            }
        }

        /// <summary>
        /// Fields are updated before the write, so if writing fails the process uses the new values
        /// while the file keeps the old ones until the next successful save.
        /// </summary>
        private void SaveCredentials(string id, string secret)
        {
            try
            {
                _deviceId = id;
                _deviceSecret = secret;
                
                var creds = new Dictionary<string, string>
                {
                    { "DeviceId", id },
                    { "DeviceSecret", secret },
                    { "ClientId", _clientId ?? string.Empty }
                };
                
                var json = JsonConvert.SerializeObject(creds, Formatting.Indented);
                System.IO.File.WriteAllText(_credentialsPath, json);
                Log.Information($"Saved persistent credentials to {_credentialsPath}");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to save persistent credentials");
            }
        }

        /// <summary>
        /// Like the other posting methods, it only reports whether the server accepted the request;
        /// the failure status is not logged here.
        /// </summary>
        public async Task<bool> SendSoftwareInventoryAsync(List<object> software)
        {
            try
            {
                if (string.IsNullOrEmpty(_deviceId)) return false;

                var request = CreateRequest($"/api/devices/{_deviceId}/software", Method.Post);
                request.AddHeader("Content-Type", "application/json");
                AddAuthHeaders(request);
                request.AddJsonBody(software);

                var response = await _client.ExecuteAsync(request);
                return response.IsSuccessful;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error sending software inventory");
                return false;
            }
        }

        public async Task<bool> SendBackupLogsAsync(List<object> logs)
        {
            try
            {
                if (string.IsNullOrEmpty(_deviceId)) return false;

                var request = CreateRequest($"/api/devices/{_deviceId}/backup-logs", Method.Post);
                request.AddHeader("Content-Type", "application/json");
                AddAuthHeaders(request);
                request.AddJsonBody(logs);

                var response = await _client.ExecuteAsync(request);
                return response.IsSuccessful;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error sending backup logs");
                return false;
            }
        }

        /// <summary>
        /// Returns null when unregistered, on a non-success response, or when the body cannot be
        /// deserialized into T, because the exception is caught.
        /// </summary>
        public async Task<T?> GetConfigurationAsync<T>() where T : class
        {
            try
            {
                if (string.IsNullOrEmpty(_deviceId)) return null;

                var request = CreateRequest($"/api/devices/{_deviceId}/config", Method.Get);
                AddAuthHeaders(request);

                var response = await _client.ExecuteAsync(request);
                if (response.IsSuccessful && response.Content != null)
                {
                    return JsonConvert.DeserializeObject<T>(response.Content);
                }
                return null;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error getting configuration from server");
                return null;
            }
        }

        public async Task<bool> SendWindowsUpdateStatusAsync(object updateStatus)
        {
            try
            {
                if (string.IsNullOrEmpty(_deviceId)) return false;

                var request = CreateRequest($"/api/devices/{_deviceId}/update-status", Method.Post);
                request.AddHeader("Content-Type", "application/json");
                AddAuthHeaders(request);
                request.AddJsonBody(updateStatus);

                var response = await _client.ExecuteAsync(request);

                if (response.IsSuccessful)
                {
                    Log.Debug("Windows Update status sent successfully");
                    return true;
                }

                Log.Warning($"Failed to send Windows Update status: {response.StatusCode}");
                return false;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error sending Windows Update status");
                return false;
            }
        }

        /// <summary>
        /// Sends no body; the device ID in the path and the auth headers identify the machine.
        /// </summary>
        public async Task<bool> GoOfflineAsync()
        {
            try
            {
                if (string.IsNullOrEmpty(_deviceId)) return false;

                var request = CreateRequest($"/api/devices/{_deviceId}/offline", Method.Post);
                AddAuthHeaders(request);
                var response = await _client.ExecuteAsync(request);
                return response.IsSuccessful;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error sending offline signal to server");
                return false;
            }
        }

        /// <summary>
        /// The device ID travels both in the auth header and inside the JSON envelope, as the
        /// server's bulk endpoint expects.
        /// </summary>
        public async Task<bool> SendDeviceEventsAsync(List<object> events)
        {
            try
            {
                if (string.IsNullOrEmpty(_deviceId)) return false;

                var request = CreateRequest("/api/events/bulk", Method.Post);
                request.AddHeader("Content-Type", "application/json");
                AddAuthHeaders(request);
                
                // Expected format: { "deviceId": "...", "events": [...] }
                var payload = new { deviceId = _deviceId, events = events };
                request.AddJsonBody(payload);

                var response = await _client.ExecuteAsync(request);

                if (response.IsSuccessful)
                {
                    Log.Debug($"Successfully sent {events.Count} system events");
                    return true;
                }

                Log.Warning($"Failed to send system events: {response.StatusCode}");
                return false;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error sending system events");
                return false;
            }
        }

        /// <summary>
        /// Uses its own query (action=get_command, key "cmd_" plus the device ID, so ID "42" gives
        /// "cmd_42") against the bare base URL, and it sends no auth headers. Every failure path,
        /// including a missing or non-array "commands" field, returns an empty list, so callers
        /// never receive null.
        /// </summary>
        public async Task<List<string>> GetPendingRelayCommandsAsync()
        {
            try
            {
                if (string.IsNullOrEmpty(_deviceId)) return new List<string>();
                string uniqueKey = $"cmd_{_deviceId}";
                var request = new RestRequest("", Method.Get);
                request.AddQueryParameter("action", "get_command", true);
                request.AddQueryParameter("key", uniqueKey, true);

                var response = await _client.ExecuteAsync(request);
                if (response.IsSuccessful && !string.IsNullOrEmpty(response.Content))
                {
                    var json = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(response.Content);
                    var commandsArray = json?["commands"] as Newtonsoft.Json.Linq.JArray;
                    if (commandsArray != null)
                    {
                        var list = commandsArray.Select(x => x.ToString()).ToList();
                        if (list.Count > 0)
                        {
                            Serilog.Log.Information($"Received {list.Count} command(s) from relay poll: {string.Join(", ", list)}");
                        }
                        return list;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged as a warning with the message only, since a failed poll just means no
                // relay commands this cycle.
                Log.Warning("Error polling relay for commands: " + ex.Message);
            }
            return new List<string>();
        }
    }
}
