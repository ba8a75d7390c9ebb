/*
 * Runs the add-on's link to a remote service. It takes credentials from an encrypted registry
 * value or a login dialog, authenticates over HTTP, then keeps one WebSocket open and reconnects
 * for as long as the logged-in user object has values. Received frames are reassembled and queued
 * to a consumer, which runs each command by reflection on a same-named method and sends the
 * JObject result back. Sends, pings and command handling share one semaphore, so none of them run
 * at the same time. A one-shot timer, re-armed after each tick, calls FlushHttpRequests every
 * flushTime seconds and queues a GetSummaryData snapshot every pulseTime seconds.
 */
using System;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.Data;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;
using System.Text;
using System.IO;

namespace NinjaTrader.NinjaScript.AddOns
{
    internal partial class FenveTecClient
    {
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER that holds the encrypted REMEMBERME value, written by
        /// SaveRegistryKey and read by LoadRegistryKey.
        /// </summary>
        const string RegistryKeyPath = @"Software\FenveTec\AddOn";
        /// <summary>
        /// Passes complete text messages from ReceiveMessagesAsync to StartProcessingMessagesAsync.
        /// It is created without a bound, and each new connection swaps in a fresh collection.
        /// </summary>
        BlockingCollection<string> messageQueue = new BlockingCollection<string>();
        /// <summary>
        /// Set on the first failed connect of a streak and cleared by a successful
        /// ConnectWebSocketAsync, so the connecting log lines and the not-open notice appear once
        /// per streak instead of on every retry.
        /// </summary>
        public bool isReconnecting = false;
        /// <summary>
        /// Zero means no session has dropped yet, which makes showReconMessages return true.
        /// Otherwise it holds GetUnixEpochTime of when the last session ended or a failure streak
        /// began.
        /// </summary>
        private long lastReconTime = 0;
        
        // Status/snapshot
        private Dictionary<string, string> killedTargets = new Dictionary<string, string>();
        private List<JObject> previousTargets = new List<JObject>();

        // Resource params
        private bool isPrompting = false;
        /// <summary>
        /// Static, so these values are shared through the singleton. Start rebuilds machineId and
        /// uuid each time, and UpdateClassConfigVars takes uid from the server response.
        /// </summary>
        private static string machineId;
        private static string uid;
        private static string uuid;

        // NT listeners
        private System.Timers.Timer mainTimer;
        /// <summary>
        /// Deadlines read by OnTimedEvent and SetNextTimerInterval. The timer always wakes at
        /// whichever of the two comes first.
        /// </summary>
        private DateTime nextPulseTime;
        private DateTime nextFlushTime;

        // WebSocket params
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Replaced on every connect attempt. cts cancels connect, send and receive for the current
        /// socket, while keepAliveCts stops only the ping loop.
        /// </summary>
        private static ClientWebSocket webSocket;
        private static CancellationTokenSource cts;
        private static CancellationTokenSource keepAliveCts;

        // Singleton
        private readonly ConfigurationManager configManager = new ConfigurationManager();
        private readonly SingletonTaskRunner runner = new SingletonTaskRunner();
        /// <summary>
        /// The single instance, created lazily by GetInstance.
        /// </summary>
        private static FenveTecClient instance = null;
        
        /// Constructor for singleton init
        private FenveTecClient()
        {
        }

        /// <summary>
        /// Double-checked locking: the unlocked test skips the lock once the instance exists, and
        /// the second test inside the lock stops two threads that both saw null from each creating
        /// an instance.
        /// </summary>
        public static FenveTecClient GetInstance()
        {
            if (instance == null)
            {
                lock (_lockObject)
                {
                    if (instance == null)
                    {
                        instance = new FenveTecClient();
                    }
                }
            }
            return instance;
        }

        public async Task Start(bool showDialog = true)
        {
            // While the login dialog is open, a second Start returns here instead of stacking
            // another prompt.
            if (isPrompting) return;
            // Resetting to zero makes showReconMessages true, so a fresh start logs its connection
            // steps in full.
            lastReconTime = 0;
            LogMessage("Starting FenveTec...", LogLevel.Info);

            try
            {
                // Any earlier session is torn down first. A failure there is only logged, and the
                // start continues.
                await Stop();
            }
            catch (Exception ex)
            {
                LogMessage($"Error while stopping previous session: {ex.Message}", LogLevel.Error);
                LogMessage($"Stack Trace: ({ex.Message}) {ex.StackTrace}", LogLevel.Error);
            }
            
            // Setup Static vars
            machineId = GetMachineId();
            // uuid is all account names followed by all connection names with no separator. For
            // example, accounts Sim101 and A1 with connection Live give "Sim101A1Live".
            var uuidSb = new StringBuilder();

            foreach (var acc in Account.All)
                uuidSb.Append(acc.Name);

            foreach (var connection in Connection.Connections)
                uuidSb.Append(connection.Options.Name);
            
            uuid = uuidSb.ToString();
            
            // BeginInvoke queues the prompt on the UI thread at Background priority and returns,
            // so Start completes before credentials are asked for.
            Application.Current.Dispatcher.BeginInvoke(new Action(() => PromptForCredentials(showDialog)), DispatcherPriority.Background);
        }

        /// <summary>
        /// Teardown order: close the socket, which also clears user and so ends the reconnect loop;
        /// then drop event subscriptions, the timer and the runner; then show the UI as
        /// disconnected.
        /// </summary>
        public async Task Stop()
        {
            if (webSocket != null)
            {
                try
                {
                    await DisconnectWebSocketAsync();
                }
                catch (Exception ex)
                {
                    LogMessage($"Error during WebSocket disconnection: {ex.Message}", LogLevel.Error);
                    LogMessage($"Stack Trace: ({ex.Message}) {ex.StackTrace}", LogLevel.Error);
                }
                finally
                {
                    // Runs even when closing threw, so the next connect starts from a null socket.
                    webSocket?.Dispose();
                    webSocket = null;
                }
            }
            
            // Runs whether or not a socket existed, so a half-started session still loses its
            // subscriptions.
            UnsubscribeFromEvents();

            if (mainTimer != null)
            {
                mainTimer.Stop();
                mainTimer.Dispose();
                mainTimer = null;
            }
            
            runner.Stop();
            XTWindow.GetInstance().SetConnectionState(false);
        }


        /////////////////
        // Socket Init //
        /////////////////
        
        private void InitializeAddon(string subscriptions, string snapshot)
        {
            // Init
            nextPulseTime = DateTime.Now.AddSeconds(1);
            // The first snapshot comes one second after connecting, and the first flush comes
            // flushTime seconds after.
            nextFlushTime = DateTime.Now.AddSeconds(flushTime);

            mainTimer?.Dispose(); // a reconnect replaces the timer
            // AutoReset is false, so each tick fires once and OnTimedEvent re-arms the timer at
            // its end. Ticks therefore never overlap, however long a flush takes.
            mainTimer = new System.Timers.Timer();
            mainTimer.Elapsed += OnTimedEvent;
            mainTimer.AutoReset = false;
            
            SetNextTimerInterval();
            mainTimer.Enabled = true;
            UnsubscribeFromEvents(); // a reconnect subscribes again
            // subscriptions comes from the server's login response.
            SubscribeToEvents(subscriptions);
        }

        // Flushes the queued events and queues a snapshot, each when its time comes, then times the next tick
        private void OnTimedEvent(object source, System.Timers.ElapsedEventArgs e)
        {
            // Runs on a timer thread-pool thread. With flushTime 3 and pulseTime 60, flushes
            // happen about every 3 s, and snapshots happen at about 1 s, 61 s, 121 s after init.
            if (DateTime.Now >= nextFlushTime)
            {
                FlushHttpRequests(source, e);
                nextFlushTime = DateTime.Now.AddSeconds(flushTime);
            }

            if (DateTime.Now >= nextPulseTime)
            {
                // Uses the snapshot field set by UpdateClassConfigVars, not the value passed to
                // InitializeAddon.
                QueueHttpRequest(GetSummaryData(snapshot, lookbackTime));
                nextPulseTime = DateTime.Now.AddSeconds(pulseTime);
            }

            // Re-arming happens after both checks, so the next interval accounts for both
            // deadlines just moved.
            SetNextTimerInterval();
            mainTimer.Start();
        }

        private void SetNextTimerInterval()
        {
            // Example: flush due in 2.4 s and pulse due in 40 s gives an interval of 2400 ms.
            var next = nextFlushTime < nextPulseTime ? nextFlushTime : nextPulseTime;
            // Timer.Interval must be positive. When a deadline has already passed, the difference
            // is zero or negative, and the clamp fires the timer after 1 ms instead of throwing.
            mainTimer.Interval = Math.Max(1, (next - DateTime.Now).TotalMilliseconds);
        }
        
        private readonly object _evalIdsLock = new object();

        /// <summary>
        /// Each endpoint is chosen between two hosts by the dev flag when the instance is created.
        /// </summary>
        private string authUrl = dev ? "https://dev.fenvetec.example/v1/user/auth" : "https://app.fenvetec.example/v1/user/auth";
        private string socketUrl = dev ? "wss://dev.fenvetec.example/ws" : "wss://app.fenvetec.example/ws";
        private string recvUrl = dev ? "https://dev.fenvetec.example/nt/receive" : "https://app.fenvetec.example/nt/receive";
        private string logUrl = dev ? "https://dev.fenvetec.example/nt/log" : "https://app.fenvetec.example/nt/log";
        private string apiBase = dev ? "https://dev.fenvetec.example/v1/api" : "https://app.fenvetec.example/v1/api";

        /// <summary>
        /// Encrypt and Decrypt reject anything other than a 32-byte key and a 16-byte IV, so these
        /// arrays must keep those lengths.
        /// </summary>
        private byte[] aesKey = Encoding.UTF8.GetBytes("AES_KEY_PLACEHOLDER_000000000000");
        private byte[] aesIv = Encoding.UTF8.GetBytes("IV_PLACEHOLDER00");

        /// <summary>
        /// Default snapshot list, used until the server sends its own through
        /// UpdateClassConfigVars.
        /// </summary>
        private string snapshot = "positions,orders,executions,accounts,strategies,performance";
        private string subscriptions = "";
        /// <summary>
        /// pulseTime and flushTime are seconds between snapshot and flush ticks, and any of these
        /// defaults can be replaced by the login response.
        /// </summary>
        private int pulseTime = 60;
        private int flushTime = 3;
        private int lookbackTime = 320;
        private int maxBatchSize = 25;
        /// <summary>
        /// Milliseconds AttemptReconnectAsync waits between attempts, including after a session
        /// ends.
        /// </summary>
        private int reconnectInterval = 5000;
        /// <summary>
        /// Seconds between the text "ping" frames sent by KeepAliveAsync, separate from the
        /// protocol-level keep-alive below.
        /// </summary>
        private int pingInterval = 30;
        private int keepAliveInterval = 20; // WebSocket KeepAliveInterval
        private int quoteDelay = 250;
        /// <summary>
        /// Compared in showReconMessages against the difference between two GetUnixEpochTime
        /// values.
        /// </summary>
        private int hideReconTimeout = 1 * 60 * 1000;
        
        /// <summary>
        /// Server-controlled switches, overwritten by UpdateClassConfigVars when the login response
        /// carries them.
        /// </summary>
        private bool localLog = true;
        private bool remoteLog = true;
        private bool httpFlush = true;
        
        private readonly ConcurrentQueue<JObject> httpRequestQueue = new ConcurrentQueue<JObject>();

        private HashSet<string> evalIds = new HashSet<string>();


        // Encryption Method
        public static string Encrypt(string plainText, byte[] key, byte[] iv)
        {
            // An empty string throws as well as null, so callers must not encrypt an empty
            // payload.
            if (string.IsNullOrEmpty(plainText)) throw new ArgumentNullException(nameof(plainText));
            if (key == null || key.Length != 32) throw new ArgumentException("Key must be 32 bytes long for AES-256", nameof(key));
            if (iv == null || iv.Length != 16) throw new ArgumentException("IV must be 16 bytes long for AES", nameof(iv));

            // Aes.Create uses the library defaults of CBC mode with PKCS7 padding, and Decrypt
            // relies on the same defaults to reverse the output.
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;

                var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                using (var ms = new MemoryStream())
                using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                {
                    // The StreamWriter is disposed before ToArray, because disposing it closes the
                    // CryptoStream, which writes the final padded block. Reading earlier would
                    // lose that block.
                    using (var sw = new StreamWriter(cs))
                    {
                        sw.Write(plainText);
                    }
                    // MemoryStream.ToArray still works after the stream is closed, which is why
                    // this sits after the writer's using block.
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }
        
        // Decryption Method
        public static string Decrypt(string cipherText, byte[] key, byte[] iv)
        {
            // A value that is not valid Base64 throws FormatException, and a wrong key or damaged
            // data throws during decryption. PromptForCredentials catches both.
            if (string.IsNullOrEmpty(cipherText)) throw new ArgumentNullException(nameof(cipherText));
            if (key == null || key.Length != 32) throw new ArgumentException("Key must be 32 bytes long for AES-256", nameof(key));
            if (iv == null || iv.Length != 16) throw new ArgumentException("IV must be 16 bytes long for AES", nameof(iv));

            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;

                var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                using (var ms = new MemoryStream(Convert.FromBase64String(cipherText)))
                using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                using (var sr = new StreamReader(cs))
                {
                    return sr.ReadToEnd();
                }
            }
        }
        
        // Save to Registry
        private void SaveRegistryKey(string key, string value)
        {
            // CreateSubKey opens the subkey, creating it if it is missing, so the first save needs
            // no setup.
            var subKey = Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
            subKey.SetValue(key, value);
            subKey.Close();
        }

        // Load from Registry
        private async Task<string> LoadRegistryKey(string key)
        {
            string value = null;
    
            // The registry read runs on a thread-pool thread. The result is null when the subkey
            // or value is missing or the value is not a string.
            await Task.Run(() =>
            {
                var subKey = Registry.CurrentUser.OpenSubKey(RegistryKeyPath);
                if (subKey != null)
                {
                    value = subKey.GetValue(key) as string;
                    subKey.Close();
                }
            }).ConfigureAwait(false);

            return value;
        }

        private string GetMachineId()
        {
            try
            {
                // Reads the MachineId value under HKEY_LOCAL_MACHINE and removes surrounding
                // braces, so "{ABC-123}" becomes "ABC-123".
                string keyPath = @"SOFTWARE\Microsoft\SQMClient";
                string valueName = "MachineId";

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
                {
                    if (key != null)
                    {
                        object machineId = key.GetValue(valueName);
                        if (machineId != null)
                        {
                            return machineId.ToString().Trim('{', '}');
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Error retrieving Machine ID: {ex.Message}", LogLevel.Error);
                LogMessage($"Stack Trace: ({ex.Message}) {ex.StackTrace}", LogLevel.Error);
            }
            
            // Returned both when the key or value is absent and when reading throws.
            return "UnknownMachineId"; // Fallback if retrieval fails
        }
        
        /// <summary>
        /// async void, so callers cannot await it or see its exceptions. When showDialog is false,
        /// as at platform start, it proceeds only with remembered credentials that have auto-start
        /// set.
        /// </summary>
        private async void PromptForCredentials(bool showDialog = true)
        {
            // Stop Client if running
            Stop();
            
            // Load Registry Key
            var remember = await LoadRegistryKey("REMEMBERME");
            
            string email = null, password = null;
            var rememberMe = false;
            var autoStart = false;
            
            // Null means nothing was ever saved, and an empty string means remember-me was last
            // turned off.
            if (remember != null && remember != "")
            {
                try{
                    var decryptedValue = Decrypt(remember, aesKey, aesIv);
                    var parts = decryptedValue.Split(new[] { ":::" }, StringSplitOptions.None);
                    
                    // Any other part count, such as when a stored field itself contains ":::",
                    // leaves every credential unset, and the dialog is shown as if nothing were
                    // saved.
                    if (parts.Length == 4) {
                        rememberMe = true;
                        email = parts[1];
                        password = parts[2];
                        autoStart = parts[3] == "True";

                    }
                }
                catch (Exception ex) {
                    LogMessage($"Error decrypting rememberToken: {ex.Message}", LogLevel.Error);
                    LogMessage($"Stack Trace: ({ex.Message}) {ex.StackTrace}", LogLevel.Error);
                }
            }

            // When NinjaTrader starts, connect only with remembered credentials that have Auto-Connect ticked
            if (!showDialog && !autoStart) return;

            // Invoke returns once the async lambda reaches its first await. The rest of the login
            // runs later on the UI thread.
            Application.Current.Dispatcher.Invoke(async () =>
            {
                var dialog = new EmailPasswordDialog(email, password, rememberMe, autoStart);

                // Show credentials dialog while FenveTec is not running
                // Do not show if credentials were already saved as a registry key.
                if (email == null && password == null && showDialog)
                {
                    // Blocks Start until the dialog closes or login finishes.
                    isPrompting = true;
                    
                    XTWindow.GetInstance().SetConnectionState(false);
                    var dialogResult = dialog.ShowDialog();
                    XTWindow.GetInstance().SetConnectionState(true);

                    // Cancel or closing the window ends the login without touching the socket.
                    if (dialogResult != true) {
                        isPrompting = false;
                        return;
                    }

                    email = dialog.Email;
                    password = dialog.Password;
                    rememberMe = dialog.RememberMe;
                    autoStart = dialog.AutoStart;
                }
                // Called on both paths. The dialog built with remembered credentials is never
                // shown.
                dialog.Close();

                // On success this has already replaced user and the config fields from the server
                // response.
                var authenticateResult = await ValidateCredentials(email, password);
                if (authenticateResult) 
                {
                    LogMessage("Login Success", LogLevel.Info);
                    // With remember-me off, an empty string is saved, which the load step treats
                    // as nothing saved.
                    SaveRegistryKey("REMEMBERME", rememberMe ? Encrypt($"{uuid}:::{email}:::{password}:::{autoStart}", aesKey, aesIv) : "");
                    
                    // Connect
                    var subscriptions = user.ContainsKey("subscriptions") ? user["subscriptions"].ToString() : "";
                    // These locals shadow the fields and default to empty rather than to the field
                    // values.
                    var snapshot = user.ContainsKey("snapshot") ? user["snapshot"].ToString() : "";
                    
                    // Runs off the UI thread, so the receive loop and reconnects below never block
                    // the interface.
                    _ = Task.Run(async () =>
                    {
                        await ConnectWebSocketAsync().ConfigureAwait(false);
                        
                        // Main Connecton
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            XTWindow.GetInstance().SetConnectionState(true);
                            
                            // A fresh queue is created before the consumer starts, so that
                            // consumer binds to this session's queue.
                            messageQueue = new BlockingCollection<string>();
                            // The consumer runs apart from the receive loop, so a slow command
                            // does not hold up reading the socket.
                            _ = Task.Factory.StartNew(async () =>
                            {
                                await StartProcessingMessagesAsync().ConfigureAwait(false);
                            }, TaskCreationOptions.LongRunning);
                            
                            InitializeAddon(subscriptions, snapshot);
                            // Returns only when the socket closes, is cancelled or fails. What
                            // follows is the path into reconnecting.
                            await ReceiveMessagesAsync().ConfigureAwait(false);
                            
                            // Stamping the drop time hides repeated connection log lines for
                            // hideReconTimeout after it.
                            lastReconTime = GetUnixEpochTime(DateTime.Now);
                            await AttemptReconnectAsync().ConfigureAwait(false);
                        }
                        else
                        {
                            XTWindow.GetInstance().SetConnectionState(false);
                            
                            // Set before the loop starts, so its failed attempts neither log the
                            // not-open notice nor redo the UI update made just above.
                            isReconnecting = true;
                            
                            _ = Task.Run(async () =>
                            {
                                await AttemptReconnectAsync().ConfigureAwait(false);
                            });
                        }
                    });
                }
                else
                {
                    // Show the server's error, then the login dialog again
                    MessageBox.Show(user?["error"]?.ToString() ?? "Invalid email or password. Please try again", "Authentication Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    // An empty user also makes any running reconnect loop's condition false.
                    user = new JObject();
                    isPrompting = false;
                    // Goes back to the login dialog with the values just tried.
                    await ShowAuthenticationDialogAsync(email, password, rememberMe, autoStart, true);
                    return;
                }

                // Reached only after a successful login. The connection keeps running in the
                // background task.
                LogMessage($"Authentication Success", LogLevel.Info);
                isPrompting = false;
            });
        }

        /// <summary>
        /// A missing key keeps the current value. A value that cannot convert to int or bool
        /// throws, and ValidateCredentials' catch then reports the login as failed.
        /// </summary>
        private void UpdateClassConfigVars(JObject user)
        {
            pulseTime = user.ContainsKey("pulseTime") ? user["pulseTime"].Value<int>() : pulseTime;
            flushTime = user.ContainsKey("flushTime") ? user["flushTime"].Value<int>() : flushTime;
            lookbackTime = user.ContainsKey("lookbackTime") ? user["lookbackTime"].Value<int>() : lookbackTime;
            maxBatchSize = user.ContainsKey("maxBatchSize") ? user["maxBatchSize"].Value<int>() : maxBatchSize;
            reconnectInterval = user.ContainsKey("reconnectInterval") ? user["reconnectInterval"].Value<int>() : reconnectInterval;
            quoteDelay = user.ContainsKey("quoteDelay") ? user["quoteDelay"].Value<int>() : quoteDelay;
            httpTimeout = user.ContainsKey("httpTimeout") ? user["httpTimeout"].Value<int>() : httpTimeout;
            hideReconTimeout = user.ContainsKey("hideReconTimeout") ? user["hideReconTimeout"].Value<int>() : hideReconTimeout;
            pingInterval = user.ContainsKey("pingInterval") ? user["pingInterval"].Value<int>() : pingInterval;
            keepAliveInterval = user.ContainsKey("keepAliveInterval") ? user["keepAliveInterval"].Value<int>() : keepAliveInterval;
            
            subscriptions = user.ContainsKey("subscriptions") ? user["subscriptions"].ToString() : subscriptions;
            snapshot = user.ContainsKey("snapshot") ? user["snapshot"].ToString() : snapshot;
            uid = user.ContainsKey("uid") ? user["uid"].ToString() : uid;
            
            remoteLog = user.ContainsKey("remoteLog") ? user["remoteLog"].Value<bool>() : remoteLog;
            localLog = user.ContainsKey("localLog") ? user["localLog"].Value<bool>() : localLog;
            httpFlush = user.ContainsKey("httpFlush") ? user["httpFlush"].Value<bool>() : httpFlush;
        }
        
        /// <summary>
        /// Returns true only for a response with success true. A false result with an error key is
        /// left for the caller to show; any other false result has already shown its own message
        /// box.
        /// </summary>
        private async Task<bool> ValidateCredentials(string email, string password)
        {
            HttpResponseMessage response = null;
            HttpClient client = CreateHttpClient(httpTimeout);
            
            try
            {
                var data = new JObject
                {
                    { "email", email },
                    { "password", password }
                };
                
                var content = new StringContent(data.ToString(), Encoding.UTF8, "application/json");
                // The origin and version headers go on the content, so they travel with the JSON
                // body.
                content.Headers.Add("x-origin", "addon");
                content.Headers.Add("x-version", version);

                response = await client.PostAsync(authUrl, content).ConfigureAwait(false);
                var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                // user is replaced under the same lock DisconnectWebSocketAsync uses when clearing
                // it, so the two swaps don't interleave.
                lock(_lockObject){
                    user = JObject.Parse(responseContent);
                }
                
                // The cast throws when success is not a boolean, and that lands in the catch below
                // as a failed login.
                if (user.ContainsKey("success") && (bool) user["success"])
                {
                    UpdateClassConfigVars(user);
                    
                    if (user.ContainsKey("version"))
                    {
                        string serverVersion = user["version"].ToString();
        
                        if (IsNewerVersion(serverVersion, version))
                        {
                            // The update notice is raised from a separate task, so login does not
                            // wait for the user to dismiss it.
                            _ = Task.Run(() =>
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    MessageBox.Show($"A new version ({serverVersion}) is available. Please visit fenvetec.example/download to update!", "Update Available", MessageBoxButton.OK, MessageBoxImage.Information);
                                });
                            });
                        }
                    }

                    return true;
                }
                else if (user.ContainsKey("error"))
                {
                    return false;
                }
                else
                {
                    MessageBox.Show("Something went wrong, please try again", "Authentication Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Covers network errors, timeouts and unparseable responses alike.
                MessageBox.Show("Something went wrong, please try again.\n\n" +
                                "Could not communicate with remote server, check internet connection.", "Authentication Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                
                LogMessage($"Failure to validate credentials: {ex.Message}", LogLevel.Error);
                LogMessage($"Stack Trace: ({ex.Message}) {ex.StackTrace}", LogLevel.Error);
                return false;
            }
            finally
            {
                // Both are disposed on every path, because this client is created per call.
                response?.Dispose();
                client?.Dispose();
            }
        }

        /// <summary>
        /// Compares dot-separated numbers left to right, padding the shorter version with zeros.
        /// "v1.10.0" against "1.9" returns true at the second part (10 &gt; 9), and "1.2" against
        /// "1.2.0" returns false. A non-numeric part makes int.Parse throw.
        /// </summary>
        private bool IsNewerVersion(string serverVersion, string localVersion)
        {
            var serverParts = serverVersion.TrimStart('v').Split('.');
            var localParts = localVersion.TrimStart('v').Split('.');
            
            for (int i = 0; i < Math.Max(serverParts.Length, localParts.Length); i++)
            {
                int serverPart = i < serverParts.Length ? int.Parse(serverParts[i]) : 0;
                int localPart = i < localParts.Length ? int.Parse(localParts[i]) : 0;

                if (serverPart > localPart) return true;
                if (serverPart < localPart) return false;
            }
            return false;
        }

        /// <summary>
        /// True before any drop, or once hideReconTimeout has passed since lastReconTime.
        /// Connection chatter stays quiet for that span after each drop.
        /// </summary>
        private bool showReconMessages()
        {
            return lastReconTime == 0 || (GetUnixEpochTime(DateTime.Now) - lastReconTime > hideReconTimeout);
        }
        
        /// <summary>
        /// Sends an application-level "ping" text frame every pingInterval seconds. Cancellation
        /// during the delay is swallowed, and the loop condition then ends it; any other failure
        /// logs and stops pinging.
        /// </summary>
        private async Task KeepAliveAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Passing the token makes a cancel end the wait at once, instead of after up
                    // to pingInterval seconds.
                    await Task.Delay(TimeSpan.FromSeconds(pingInterval), cancellationToken);
                    
                    if (webSocket?.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
                    {
                        var buffer = new ArraySegment<byte>(Encoding.UTF8.GetBytes("ping"));
                        await semaphore.WaitAsync(cancellationToken); // one send at a time on the socket
                        try
                        {
                            await webSocket.SendAsync(buffer, WebSocketMessageType.Text, true, cancellationToken);
                        }
                        finally
                        {
                            semaphore.Release();
                        }
                    }
                }
                catch (TaskCanceledException)
                {
                }
                catch (Exception ex)
                {
                    LogMessage($"Failed to send keep-alive ping frame: {ex.Message}", LogLevel.Error);
                    break;
                }
            }
        }
        
        /// <summary>
        /// Runs until user is emptied by a disconnect or failed login. Each pass either runs a
        /// whole session to its end or records a failed attempt, then waits reconnectInterval
        /// milliseconds.
        /// </summary>
        private async Task AttemptReconnectAsync()
        {
            // HasValues is false for an empty JObject, which is the state a disconnect or failed
            // login leaves.
            while (user.HasValues)
            {
                await ConnectWebSocketAsync();

                if (webSocket != null && webSocket.State == WebSocketState.Open)
                {
                    XTWindow.GetInstance().SetConnectionState(true);
                    
                    // Create a new BlockingCollection for the new connection; the previous consumer ends
                    messageQueue.CompleteAdding();
                    messageQueue = new BlockingCollection<string>();
                    // The new consumer starts only after the old queue is completed, so the old
                    // consumer drains its messages and ends.
                    _ = Task.Factory.StartNew(async () =>
                    {
                        await StartProcessingMessagesAsync().ConfigureAwait(false);
                    }, TaskCreationOptions.LongRunning);

                    InitializeAddon(subscriptions, snapshot);
                    // Blocks for the life of this session. When it returns, the loop waits and
                    // then tries again.
                    await ReceiveMessagesAsync();
                    
                    lastReconTime = GetUnixEpochTime(DateTime.Now);
                }
                else if (!isReconnecting)
                {
                    // Only the first failure of a streak flags, stamps the time and updates the
                    // UI. ConnectWebSocketAsync clears the flag on success.
                    isReconnecting = true;
                    lastReconTime = GetUnixEpochTime(DateTime.Now);
                    XTWindow.GetInstance().SetConnectionState(false);
                    
                    if (showReconMessages()) {
                        LogMessage("Connection is not open. Reattempting connection...", LogLevel.Info);
                    }
                }

                // Runs after both success and failure, so the reconnect after a dropped session
                // also waits one interval.
                await Task.Delay(reconnectInterval);
            }
        }

        /// <summary>
        /// A ClientWebSocket cannot be reopened after closing, so every attempt builds a new one.
        /// Errors are logged, not thrown, and callers check webSocket.State to learn whether it
        /// worked.
        /// </summary>
        private async Task ConnectWebSocketAsync()
        {
            lock (_lockObject) {
                // Cancelling the old source first makes any receive or send still pending on the
                // old socket return before that socket is disposed.
                if (cts != null && !cts.IsCancellationRequested) {
                    cts.Cancel();
                    cts.Dispose();
                }
                
                cts = new CancellationTokenSource();
                webSocket?.Dispose();
                webSocket = new ClientWebSocket();
            }
            
            try
            {
                var uri = new Uri(socketUrl);
                // When the server response had no token, no x-auth header is sent.
                string token = user?["token"]?.ToString();

                // Request headers must be set before ConnectAsync, because ClientWebSocket rejects
                // option changes once connecting has started.
                webSocket.Options.SetRequestHeader("x-origin", "addon");
                webSocket.Options.SetRequestHeader("x-version", version);

                if (!string.IsNullOrEmpty(token))
                {
                    webSocket.Options.SetRequestHeader("x-auth", $"Bearer {token}");
                }

                // Stays quiet during a reconnect streak and for hideReconTimeout after a drop.
                if (!isReconnecting && showReconMessages())
                {
                    LogMessage("Connecting to FenveTec servers...", LogLevel.Info);
                    LogMessage("Linking to upstream...", LogLevel.Info);
                }
                
                // Protocol-level ping interval, separate from the text "ping" frames of
                // KeepAliveAsync.
                webSocket.Options.KeepAliveInterval = TimeSpan.FromSeconds(keepAliveInterval);
                await webSocket.ConnectAsync(uri, cts.Token).ConfigureAwait(false);

                // Cleared only once the connect succeeds, so the next failure starts a new streak
                // with one notice.
                isReconnecting = false;
                
                if (showReconMessages()) {
                    LogMessage("Secure connection established", LogLevel.Info);
                }

                // Goes through SendMessageAsync, so it carries uid, sid, channel, machineId and
                // version like every other message.
                await SendMessageAsync(new JObject { { "api", "websocket.subscribe" }}).ConfigureAwait(false);
                
                // Restart keep-alive task
                keepAliveCts?.Cancel();
                // The previous ping loop's token was cancelled just above, so a reconnect does not
                // leave two loops pinging.
                keepAliveCts = new CancellationTokenSource();
                _ = Task.Run(() => KeepAliveAsync(keepAliveCts.Token));
            }
            catch (Exception ex)
            {
                LogMessage($"WebSocket connection error: {ex.Message}", LogLevel.Error);
                LogMessage($"Stack Trace: ({ex.Message}) {ex.StackTrace}", LogLevel.Error);
            }
        }

        private async Task DisconnectWebSocketAsync()
        {
            lock (_lockObject)
            {
                user = new JObject(); // AttemptReconnectAsync stops
            }

            // Captured first, so the cancel at the end reaches this session's source even if a
            // reconnect replaces cts during the await.
            var receiveCts = cts;
            keepAliveCts?.Cancel();
            // Completing the queue lets the consumer finish what is already queued and then end.
            // Later TryAdd calls on it throw.
            messageQueue.CompleteAdding();

            if (webSocket.State == WebSocketState.Open)
            {
                // CloseOutputAsync sends the close frame without waiting for the server's reply,
                // so Stop does not hang on an unresponsive peer.
                await webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Disconnect", CancellationToken.None).ConfigureAwait(false);
            }
            // Cancelled after the close frame goes out, because cancelling a pending
            // ClientWebSocket operation aborts the socket. This ends the blocked ReceiveAsync.
            receiveCts?.Cancel();
        }

        /// <summary>
        /// Merges the message over a base payload and sends it as one text frame. When the socket
        /// is not open, the message is dropped and the UI is marked disconnected.
        /// </summary>
        private async Task SendMessageAsync(JObject message)
        {
            if (webSocket == null || webSocket.State != WebSocketState.Open)
            {
                if (showReconMessages()) {
                    LogMessage("FenveTec is not connected", LogLevel.Info);
                }
                XTWindow.GetInstance().SetConnectionState(false);
                return;
            }
            
            // For {"api":"websocket.subscribe"}, the frame holds uid, sid, channel, machineId,
            // client, version and api. A message key with the same name as a base field replaces
            // that field.
            var payload = new JObject()
            {
                { "uid", user["uid"]?.ToString() },
                { "sid", user["sid"]?.ToString() },
                { "channel", user["channel"]?.ToString() },
                { "machineId", machineId },
                { "client", "addon" },
                { "version", version },
            };
            
            foreach (var kvp in message)
                payload[kvp.Key] = kvp.Value;
            
            var encodedMessage = Encoding.UTF8.GetBytes(payload.ToString());
            
            // ClientWebSocket allows only one send in progress at a time. The semaphore serializes
            // this send with pings and with message handling.
            await semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                // Checked again after acquiring the semaphore, because the socket can close while
                // this call waits for it.
                if (webSocket.State == WebSocketState.Open)
                {
                    await webSocket.SendAsync(new ArraySegment<byte>(encodedMessage), WebSocketMessageType.Text, true, cts.Token).ConfigureAwait(false);
                }
                else
                {
                    LogMessage($"Cannot send message, socket in {webSocket.State} state", LogLevel.Debug);
                }
            }
            catch (Exception ex)
            {
                // Send errors are logged and not rethrown, so callers, including ones that discard
                // the task, never see them.
                LogMessage("Error sending message: " + webSocket.State.ToString() + " socket state. " + ex.Message, LogLevel.Error);
                if (ex.InnerException != null)
                {
                    LogMessage("Inner exception: " + ex.InnerException.Message, LogLevel.Error);
                }
                LogMessage($"Stack Trace: ({ex.Message}) {ex.StackTrace}", LogLevel.Error);
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// Reads frames until the socket stops being open, joins the chunks of each message, and
        /// queues whole messages. Close, cancellation or any error ends the method, and the caller
        /// then reconnects.
        /// </summary>
        private async Task ReceiveMessagesAsync()
        {
            var buffer = new byte[1024 * 32]; // 32KB buffer
            var decoder = Encoding.UTF8.GetDecoder(); // keeps a character split across chunks
            // Sized by GetMaxCharCount, so one full chunk plus bytes the decoder held back always
            // fits.
            var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
            
            StringBuilder messageBuilder = new StringBuilder();
            
            // Covers a connect that failed before ReceiveMessagesAsync was called.
            if (webSocket == null || webSocket.State != WebSocketState.Open) {
                LogMessage("Socket is not open", LogLevel.Error);
                return;
            }

            if (showReconMessages()) {
                LogMessage("Waiting for signals...", LogLevel.Info);
            }

            while (webSocket.State == WebSocketState.Open)
            {
                try
                {
                    WebSocketReceiveResult result;
                    
                    // A message larger than the buffer arrives over several passes. For example, a
                    // 70 KB message takes three reads of up to 32 KB before EndOfMessage is true.
                    do
                    {
                        result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token).ConfigureAwait(false);
                        // A Close frame ends reading at once, and any partly built message is
                        // dropped.
                        if (result.MessageType == WebSocketMessageType.Close) return;

                        var count = decoder.GetChars(buffer, 0, result.Count, chars, 0);
                        messageBuilder.Append(chars, 0, count);
                    }
                    while (!result.EndOfMessage);

                    // The builder is cleared after each message, so the next one starts empty.
                    var completeMessage = messageBuilder.ToString();
                    messageBuilder.Clear();
                    
                    // The queue has no bound, so TryAdd returns at once while adding is open.
                    // After CompleteAdding it throws InvalidOperationException, which the general
                    // catch below logs before leaving the loop.
                    try
                    {
                        // Block thread if collection cannot add anymore
                        if (!messageQueue.TryAdd(completeMessage, TimeSpan.FromSeconds(5)))
                        {
                            LogMessage("Message dropped because messageQueue is full and timeout of 5 seconds exceeded.", LogLevel.Error);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        LogMessage($"Message receive operation was canceled, Message: {completeMessage} dropped", LogLevel.Error);
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Reached when cts is cancelled by a disconnect or by a new connect attempt.
                    LogMessage("Message receive operation was canceled", LogLevel.Warning);
                    break;
                }
                catch (WebSocketException ex)
                {
                    LogMessage($"WebSocket receive error: {ex.Message}", LogLevel.Error);
                    if (ex.InnerException != null) {
                        LogMessage("Inner exception: " + ex.InnerException.Message, LogLevel.Error);
                    }
                    LogMessage($"Stack Trace: ({ex.Message})  {ex.StackTrace}", LogLevel.Error);
                    break;
                }
                catch (Exception ex)
                {
                    LogMessage("General WebSocket receive error: " + ex.Message, LogLevel.Error);
                    LogMessage($"Stack Trace: ({ex.Message}) {ex.StackTrace}", LogLevel.Error);
                    break;
                }
            }
        }

        /// <summary>
        /// Runs until its queue is completed and empty. A failed message is logged and skipped,
        /// while an out-of-memory error ends the consumer.
        /// </summary>
        private async Task StartProcessingMessagesAsync()
        {
            // The queue field is read once here, so this consumer stays on the queue current when
            // it started, even after a reconnect replaces the field.
            foreach (var message in messageQueue.GetConsumingEnumerable())
            {
                try
                {
                    // Awaited one at a time, so commands run in arrival order.
                    await ProcessMessageAsync(message).ConfigureAwait(false);
                }
                catch (OutOfMemoryException ex)
                {
                    LogMessage($" Out of memory issue with BlockingCollection: {ex.Message}", LogLevel.Error);
                    LogMessage($"Stack Trace: ({ex.Message}) {ex.StackTrace}", LogLevel.Error);
                    break;
                }
                catch (Exception ex)
                {
                    LogMessage($"Error processing message: {ex.Message}", LogLevel.Error);
                    LogMessage($"Stack Trace: ({ex.Message}) {ex.StackTrace}", LogLevel.Error);
                }
            }
        }

        /// <summary>
        /// Handling holds the send semaphore, so no ping or send goes out mid-handler. A draining
        /// old consumer and a new one also never handle messages at once.
        /// </summary>
        private async Task ProcessMessageAsync(string message)
        {
            await semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                HandleWebSocketMessage(message);
            }
            finally
            {
                semaphore.Release();
            }
        }

        // A command names a public JObject Name(JObject args) method; its answer goes back with the command's id
        private void HandleWebSocketMessage(string message)
        {
            // Text that is not valid JSON throws here, and the consumer logs it without sending a
            // reply.
            var json = JObject.Parse(message);

            // A message of the day is shown even when the message carries no command.
            if (json.ContainsKey("motd"))
                XTWindow.GetInstance().SetMotd(json["motd"].ToString());

            var command = json["command"]?.ToString();
            if (string.IsNullOrEmpty(command)) return;

            // Counted for every message with a command, including unknown ones.
            XTWindow.GetInstance().IncrementSignalCount();
            // The lookup matches the exact, case-sensitive name and a single JObject parameter. A
            // method with another return type is treated as unknown.
            var method = GetType().GetMethod(command, new[] { typeof(JObject) });
            // Invoke wraps a handler's exception in TargetInvocationException. It reaches the
            // consumer's log, and no response is sent for that command.
            var result = method != null && method.ReturnType == typeof(JObject)
                ? (JObject)method.Invoke(this, new object[] { json["args"] as JObject ?? new JObject() })
                : new JObject { { "error", $"Unknown command '{command}'" } };

            // Not awaited: the handler still holds the semaphore, and SemaphoreSlim is not
            // reentrant. The send waits until ProcessMessageAsync releases it, whereas awaiting
            // here would deadlock. For example, id 7 with command Foo replies with api
            // websocket.response, id 7, command Foo and Foo's result as data.
            _ = SendMessageAsync(new JObject { { "api", "websocket.response" }, { "id", json["id"] }, { "command", command }, { "data", result } });
        }
    }
}
