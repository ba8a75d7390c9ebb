using System;
using NinjaTrader.Gui;
using System.Linq;
using System.Xml;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript.AddOns;
using Path = System.IO.Path;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using System.Net.WebSockets;
using SharpDX.DXGI;
using System.Windows.Documents;
using System.Security.Cryptography;

namespace NinjaTrader.NinjaScript.AddOns
{
	internal partial class FenveTecClient
	{
        // Singleton class instance (shared by most threads)
		public static string version = "v1.6.0";
        private static bool dev = false;
		private static JObject user = new JObject();
		private static readonly object _lockObject = new object();
		private static readonly Random random = new Random();
		private static int httpTimeout = 30; // 30 seconds max on http timeout
		/// <summary>
		/// Starts far below any current epoch value, so the first TryResetHttpClient call always
		/// rebuilds the client.
		/// </summary>
		private static long lastHttpClientCreation = 31536000; // In seconds (1 year) 
		/// <summary>
		/// Shared client for report posts; TryResetHttpClient swaps it out under _lockObject after
		/// a timeout.
		/// </summary>
		private static HttpClient httpClient = CreateHttpClient(httpTimeout);

        /// <summary>
        /// Allows one background task at a time; a start request while one is still running is
        /// logged and dropped.
        /// </summary>
        public class SingletonTaskRunner
        {
            private Task _currentTask;
            private CancellationTokenSource _cts;
            private readonly object _lock = new object();

            public void RunInBackground(Func<CancellationToken, Task> function)
            {
                lock (_lock)
                {
                    // Check if the current task is running
                    if (_currentTask == null || _currentTask.IsCompleted || _currentTask.IsCanceled || _currentTask.IsFaulted)
                    {
                        // A fresh token source per run, so a source already cancelled by Stop is
                        // never handed to a new task.
                        _cts = new CancellationTokenSource();
                        // The token also goes to Task.Run, so a cancel before the task starts
                        // marks it canceled without calling function.
                        _currentTask = Task.Run(() => function(_cts.Token), _cts.Token);
                    }
                    else
                    {
                        FenveTecClient.GetInstance().LogMessage("A background task is already running, skipping new start", LogLevel.Debug);
                    }
                }
            }

            /// <summary>
            /// Cancels and then blocks until the task ends, holding the lock so RunInBackground
            /// cannot start a new task mid-stop.
            /// </summary>
            public void Stop()
            {
                lock (_lock)
                {
                    // A second Stop finds _cts null and does nothing.
                    if (_cts != null && !_cts.IsCancellationRequested)
                    {
                        // Signal cancellation
                        _cts.Cancel();

                        // Handle rethrows any inner exception that is not a cancellation; the
                        // finally block still clears state first.
                        try
                        {
                            // Wait for the task to complete (cooperatively)
                            _currentTask?.Wait();
                        }
                        catch (AggregateException ex)
                        {
                            // Handle only OperationCanceledException
                            ex.Handle(e => e is OperationCanceledException);
                        }
                        finally
                        {
                            // Cleanup resources
                            _cts.Dispose();
                            _cts = null;
                            // Clearing both fields lets the next RunInBackground call start a new
                            // task.
                            _currentTask = null;
                        }
                    }
                }
            }
        }

		// Helper to ensure thread-safe access
        public partial class ConfigurationManager
        {
            private JObject _currentConfig;
        }

        /// <summary>
        /// Each call claims the eval slot. Clearing evalIds makes any older run fail its id check
        /// on its next iteration and return, so only the newest run keeps pulsing.
        /// </summary>
        private async Task EvaluateTargetsAsync(CancellationToken cancellationToken)
        {
			// This id also tags every report from this run.
			string evalId = GenerateRandomString(24);
			lock (_evalIdsLock)
			{
				evalIds.Clear();
				evalIds.Add(evalId);
			}
			try
            {
				JObject config = configManager.GetConfig();
                JToken cfg = config["config"];
                // Read once per call, default 1. Zero or a negative count runs no pulses.
                int iterations = cfg["iterations"] ?.Value<int>() ?? 1;

				for (int i = 0; i < iterations; i++)
				{
					// Capture start time of preview in Epoch
					long startTime = GetUnixEpochTime(DateTime.Now);
					// Ensure this thread is still active
					lock (_evalIdsLock)
					{
						// Another call to EvaluateTargetsAsync has replaced this run's id, so this
						// run stops.
						if (!evalIds.Contains(evalId))
						{
							return;
						}
					}
					// Respect cancellation
					if (cancellationToken.IsCancellationRequested)
					{
						LogMessage($"Cancellation requested, exiting EvaluateTargetsAsync", LogLevel.Debug);
						return; // Exit method gracefully
					}
					// Pull targets and config periodically
					config = configManager.GetConfig();
					cfg = config["config"];
					// pull and validate targets array
                    JToken targetsToken = config["targets"];
					// A missing targets key gives an empty list. A value that is not an array of
					// objects throws, and the outer catch ends the run.
					List<JObject> targets = targetsToken?.ToObject<List<JObject>>() ?? new List<JObject>();
                    // Prepare reports to inject any when we are done
					JArray reports = new JArray();

                    // All three delays are in milliseconds because they feed Task.Delay: 5000, 50
                    // and 500 by default.
                    int pulseDelay = cfg["pulse"] ?.Value<int>() ?? 5000;
                    int microDelay = cfg["delay"] ?.Value<int>() ?? 50;
                    int flatCancelDelay = cfg["flatCancelDelay"] ?.Value<int>() ?? 500;
                    bool log = cfg["log"] ?.Value<bool>() ?? false;
                    bool debug = cfg["debug"] ?.Value<bool>() ?? false;
                    bool report = cfg["report"] ?.Value<bool>() ?? false;
                    bool allowExecution = cfg["allowExecution"] ?.Value<bool>() ?? false;

					// Check if targets have changed since last run
					if (!AreListsEqual(targets, previousTargets))
					{
						lock (_lockObject)
						{
							// A deep copy, so the baseline does not share objects with the list
							// used during this pass.
							previousTargets = targets.Select(t => (JObject)t.DeepClone()).ToList();
							// Drops both pending and "done" kills, so every account is judged
							// again under the new targets.
							killedTargets = new Dictionary<string, string>(); // Reset the kill signals for changed configuration
						}
					}
					if (debug) {
						LogMessage($"EvaluateTargets index={i} iterations={iterations}", LogLevel.Info);
					}
					foreach (var target in targets)
					{
						// Check cancellation here too - important for long loops
                        if (cancellationToken.IsCancellationRequested)
                        {
                            if (debug) {
								LogMessage($"Cancellation requested during target processing, exiting EvaluateTargetsAsync", LogLevel.Info);
							}
                            return; // Exit to stop work immediately
                        }
						// Minimal delay to allow account data to be current
						await Task.Delay(microDelay).ConfigureAwait(false);
						// Get account name
						string account = target["account"]?.ToString() ?? "unknown";
						// Setup common args we pass around a lot
						var xargs = new JObject
						{
							{"account", account}
						};

						// Check Account Conditions
						// --------------------------
						// Automatically evaluate PnL and automatically fire killsignals
						bool evaluate = target["evaluate"] ?.Value<bool>() ?? true;
						// Automatically close orders/positions when criteria is reached --- kills will block any further activity in killsignal zone AFTER this is true so there is no infinite loop
						bool autoClose = target["autoclose"] ?.Value<bool>() ?? false;
						// Automatically close orders/positions when criteria is reached --- kills will block any further activity in killsignal zone AFTER this is true so there is no infinite loop
						bool profitClose = target["profitclose"] ?.Value<bool>() ?? false;
						// Automatically close orders/positions when criteria is reached --- kills will block any further activity in killsignal zone AFTER this is true so there is no infinite loop
						bool lossClose = target["lossclose"] ?.Value<bool>() ?? false;
						// Require RithmicPnl to be clean
						bool requireCleanSession = target["reqclean"] ?.Value<bool>() ?? false;
						// Include commission in the PnL comparison
						bool includeCommission = target["commission"] ?.Value<bool>() ?? true;
						// Get PnLType
						string pnlType = target["pnltype"]?.ToString() != null ? target["pnltype"].ToString(): "total";
						// Profit Kills: disable, nothing, closing
						string profitAlerts = target["profitalerts"]?.ToString() != null ? target["profitalerts"].ToString() : "nothing";
						// Loss Kills: disable, nothing, closing
						string lossAlerts = target["lossalerts"]?.ToString() != null ? target["lossalerts"].ToString() : "nothing";
						// Get profit threshold in USD
						double profitThreshold = target["profit"] ?.Value<double>() ?? 0.0;
						// Get loss threshold in USD (Offset by any opening position quantities that will still generate loss)
						double lossThreshold = target["loss"] ?.Value<double>() ?? 0.0;

						bool inProfit = false;
						bool inLoss = false;

						// Only the first entry of the returned accounts array is used for this
						// target.
						JObject res = SessionPerformance(xargs);
						JArray accounts = res["accounts"] as JArray;

						if (accounts != null && accounts.Count > 0)
						{
							var acct = accounts[0];
							var mgmt = acct != null ? acct["management"] : null;
							if (mgmt != null)
							{
								// Get Realized PnL
								double realizedProfitWithCommission = mgmt["realizedProfitWithCommission"] ?.Value<double>() ?? 0.0;
								double realizedProfitNoCommission = mgmt["realizedProfitNoCommission"] ?.Value<double>() ?? 0.0;
								// Read from the account entry, not from management. If absent it
								// counts as not clean.
								bool isCleanSession = acct["isCleanSession"] ?.Value<bool>() ?? false ;

								// Get UnRealized PnL
								double unrealizedProfitWithCommission = mgmt["unrealizedProfitWithCommission"] ?.Value<double>() ?? 0.0;
								double unrealizedProfitNoCommission = mgmt["unrealizedProfitNoCommission"] ?.Value<double>() ?? 0.0;

								// Total PnL (AKA Realized + UnRealized)
								double totalWithCommission = realizedProfitWithCommission + unrealizedProfitWithCommission;
								double totalNoCommission = realizedProfitNoCommission + unrealizedProfitNoCommission;

								// Pick the right keys based on pnltype
								double pnlWithCommission;
								double pnlNoCommission;
								// Matched case-insensitively. Any unknown value falls back to
								// total.
								switch (pnlType.ToLower())
								{
									case "realized":
										pnlWithCommission = realizedProfitWithCommission;
										pnlNoCommission = realizedProfitNoCommission;
										break;
									case "unrealized":
										pnlWithCommission = unrealizedProfitWithCommission;
										pnlNoCommission = unrealizedProfitNoCommission;
										break;
									case "total":
									default:
										pnlWithCommission = totalWithCommission;
										pnlNoCommission = totalNoCommission;
										break;
								}

								// Written back into mgmt so the log, the report and the kill
								// payload's levels all carry them.
								mgmt["totalWithCommission"] = totalWithCommission;
								mgmt["totalNoCommission"] = totalNoCommission;
								mgmt["pnlWithCommission"] = pnlWithCommission;
								mgmt["pnlNoCommission"] = pnlNoCommission;

								// A threshold of 0 disables that side: profit fires only for a
								// positive threshold, loss only for a negative one. With loss -500
								// and pnl -520.3, inLoss is true; with profit 1000 and pnl 1012.5,
								// inProfit is true.
								inProfit = includeCommission
									? (profitThreshold > 0 && pnlWithCommission >= profitThreshold)
									: (profitThreshold > 0 && pnlNoCommission >= profitThreshold);
								inLoss = includeCommission
									? (lossThreshold < 0 && pnlWithCommission <= lossThreshold)
									: (lossThreshold < 0 && pnlNoCommission <= lossThreshold);

								if (log) {
									LogMessage($@"Session Performance:
										
Account = {account}
Include Commission? {includeCommission}
		
Profit Threshold = {profitThreshold}
Loss Threshold = {lossThreshold}
		
Profit/Loss (Commission) = {totalWithCommission} 
Profit/Loss (No Commission) = {totalNoCommission}
		
Raw Values = {mgmt.ToString(Newtonsoft.Json.Formatting.Indented)}", LogLevel.Info);
								}

								if (report)
								{
									acct["target"] = target;
									acct["management"] = mgmt;
									reports.Add(acct);
								}

								// Each entry holds either a serialized kill payload still waiting
								// for delivery or "done". A pending kill is retried here. If the
								// retry fails, the checks and evaluation below run again for this
								// account.
								if (killedTargets.ContainsKey(account)) {
									// Retry API call if the account target still has a pending kill
									if (killedTargets[account] != "done") {
										// LOGIC: Clear the killedTargets entry and set to done in one quick loop
										if (await PostApi(apiBase + "/accounts/" + account + "/management/kill", killedTargets[account])) {
											lock (_lockObject) {
												killedTargets[account] = "done";
											}
											continue; // Let loop position finalize itself before moving on
										}
									}
									else {
										// After "done", the account is skipped on every pass until
										// the targets change and the dictionary is reset.
										continue; // Kill already delivered for this account
									}
								}

								// When a clean session is required and this one is not clean, the
								// account is marked done. It then stays skipped until the targets
								// change.
								if (!isCleanSession && requireCleanSession) {
									lock (_lockObject) {
										killedTargets[account] = "done";
									}
									continue;
								}

								// With evaluate false, an account never triggers, however far past
								// its thresholds it is.
								if (evaluate && (inProfit || inLoss))
								{
									var payload = new JObject()
									{
										{"uid", user["uid"]},
										{"active", true},
									};
									// Rounded to cents, midpoint away from zero: -520.125 becomes
									// -520.13.
									payload.Add("pnl", Math.Round((includeCommission ? pnlWithCommission : pnlNoCommission),2,MidpointRounding.AwayFromZero));
									payload.Add("levels", mgmt);
									// && binds tighter than ||. Blocking applies only when the
									// triggered side's alert setting is exactly "disable", and
									// closeonly when it is exactly "closing". These values are
									// case-sensitive, unlike pnltype.
									payload.Add("killsignals", (inProfit && profitAlerts == "disable" || inLoss && lossAlerts == "disable"));
									payload.Add("closeonly", (inProfit && profitAlerts == "closing" || inLoss && lossAlerts == "closing"));

				                    // Assemble account-specific killsignal payload
									foreach (var kvp in target) {
										if (kvp.Key != "evaluate" && kvp.Key != "killsignals" && kvp.Key != "closeonly") {
											payload[kvp.Key] = kvp.Value;
										}
									}

				                    // Because those two keys are never copied from the target,
				                    // these read back the values just computed.
				                    bool killsignals = payload["killsignals"]?.Value<bool>() ?? false;
				                    bool closeonly = payload["closeonly"]?.Value<bool>() ?? false;

				                    // Give user info on what target thresholds have triggered and what the resulting behavior is
				                    string reasonMsg = includeCommission
				                    	? (pnlWithCommission >= profitThreshold
				                    	     ? $"reached target {profitThreshold} profit threshold\n -> Total session profit/loss is {pnlWithCommission}, including commission"
				                    	     : $"fell below {lossThreshold} loss threshold\n -> Total session profit/loss is {pnlWithCommission}, including commission")
				                    	: (pnlNoCommission >= profitThreshold
				                    	     ? $"reached target {profitThreshold} profit threshold\n -> Total session profit/loss is {pnlNoCommission}, excluding commission"
				                    	     : $"fell below {lossThreshold} loss threshold\n -> Total session profit/loss is {pnlNoCommission}, excluding commission");

				                    string message = $"\n\nACCOUNT MANAGEMENT ACTIVATED:\n -> Account {account} {reasonMsg}\n";
				                    message += killsignals ? $" -> Blocking all incoming alerts for {account}\n" : "";
				                    // The close-only line is skipped when alerts are already fully
				                    // blocked.
				                    message += (!killsignals && closeonly) ? $" -> Allowing only closing orders for {account}\n" : "";

									// AUTO CLOSE => Close all current orders and positions
									if (autoClose && allowExecution)
									{
										if ((inProfit && profitClose) || (inLoss && lossClose))
										{
											message += autoClose ? $" -> Closing all positions and canceling all orders\n" : "";
											// Flatten reports problems in its returned object and
											// does not throw, so the result is not checked here.
											GetInstance().Flatten(xargs);
											// Minimal timeout during FLATTEN x CANCEL operation - prevents new pnl report occuring at the same time as "completed" state
											await Task.Delay(flatCancelDelay);
											GetInstance().CancelOrders(xargs);
										}
									}
									LogMessage(message ?? "", LogLevel.Info);
				                    // LOGIC: Add to killed targets and then send request to allow consistency for any other evaluated targets to escape the loop quicker
						            string newKill = payload.ToString();
									lock (_lockObject)
									{
										killedTargets[account] = newKill;
									}
									
									// Attempt to communicate change of state to backend via api call for persistence and other architecture reasons
									if (await PostApi(apiBase + "/accounts/" + account + "/management/kill", killedTargets[account])) {
										lock (_lockObject) {
											killedTargets[account] = "done";
										}
										continue; // Let loop position finalize itself before moving on
									}
				                    // LOGIC: If the api call failed then have the addon post a websocket so the update will still maybe sync up
									await SendMessageAsync(new JObject {
					                    { "api", "websocket.killMonitor" },
					                    { "data", payload}
					                }).ConfigureAwait(false);
								}
							}
						}
					} // END: loop over targets

					// A report goes out only when reporting is on and at least one account
					// returned management data. It is sent without awaiting, and SendReportAsync
					// catches its own errors. evalTimeMs covers the per-target delays and API
					// waits but not the pulse delay that follows.
					if (report && reports.Count > 0) {

						long endTime = GetUnixEpochTime(DateTime.Now);
	
						var reportPayload = new JObject
						{
						    { "type", "report" },
						    { "evalId", evalId },
						    { "index", i },
						    { "targetsCount", targets.Count },
						    { "timestamp", DateTime.Now.ToString("o") },
						    { "epoch", endTime},
						    { "evalTimeMs", endTime - startTime},
						    { "config", config },
						    { "reports", reports }
						};
						
						// Fire off send process
						Task.Run(() => SendReportAsync(reportPayload));
					}

                    // Minimal timeout between pulses - prevents overload of requests per second per node
				    await Task.Delay(pulseDelay).ConfigureAwait(false);
				} // END: Loop over iterations
            }
            catch (OperationCanceledException)
            {
                LogMessage("EvaluateTargetsAsync was canceled", LogLevel.Debug);
            }
            catch (Exception e)
            {
                LogMessage("EvaluateTargetsAsync encountered an error: " + e.Message, LogLevel.Error); // Enhanced logging
            }
			lock (_evalIdsLock)
			{
				// Releases this run's slot after the loop completes or after an error is logged.
				evalIds.Remove(evalId);
			}
		}


    	/// <summary>
    	/// Rebuilds at most once per 30000 units of GetUnixEpochTime. The lock keeps two callers
    	/// from each disposing and recreating the shared client.
    	/// </summary>
    	private static void TryResetHttpClient()
        {
            long now = GetUnixEpochTime(DateTime.Now);
            lock (_lockObject)
            {
                if (now - lastHttpClientCreation > 30000) // 30 Seconds between re-builds at most
                {
                    httpClient?.Dispose();
                    httpClient = CreateHttpClient(httpTimeout);
                    lastHttpClientCreation = now;
                }
            }
        }

        /// <summary>
        /// timeout is in seconds.
        /// </summary>
        private static HttpClient CreateHttpClient(int timeout)
        {
            return new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(timeout)
            };
        }

		// Send a report signal
		private async Task SendReportAsync(JObject data)
        {
			try
			{
				string authToken = user["token"]?.ToString();
				var content = new StringContent(data.ToString(), Encoding.UTF8, "application/json");
				content.Headers.Add("x-origin", "addon");
				content.Headers.Add("x-version", version);
				if (!string.IsNullOrEmpty(authToken))
				{
					content.Headers.Add("x-auth", "Bearer " + authToken);
				}
				
				// Timing pings on different routes
				double pingWs = 1;
				double pingHttp = 0;
				JObject cfg = data["config"] as JObject;
				if (cfg != null)
				{
					JObject lb = cfg["loadBalancer"] as JObject;
					if (lb != null)
					{
						pingHttp = lb["http"] ?.Value<double>() ?? 0;
						pingWs = lb["ws"] ?.Value<double>() ?? 0;
					}
				}
				double totalPing = pingHttp + pingWs;
				if (totalPing <= 0) {
					pingWs = 1;
					pingHttp = 0;
					totalPing = 1;
				}
				double httpQuotient = pingHttp / totalPing;

				double r = new Random().NextDouble();

				JToken queueToken;
				// Only a JSON boolean true enables queueing; the string "true" does not.
				if (cfg != null
					&& cfg.TryGetValue("queue", out queueToken)
					&& queueToken.Type == JTokenType.Boolean
					&& queueToken.Value<bool>())
				{
					// Stack jobs if using HTTP requests
					QueueHttpRequest(data);
				}
				else if (r < httpQuotient)
				{
					(await httpClient.PostAsync(apiBase + "/performance/report", content).ConfigureAwait(false)).Dispose();
				}
				else
				{
					await SendMessageAsync(new JObject {
	                    { "api", "websocket.report" },
	                    { "data", data}
	                }).ConfigureAwait(false);
				}

			}
			catch (OperationCanceledException)
			{
                // HttpClient timeouts surface as cancellation, which is why this path rebuilds the
                // shared client.
                TryResetHttpClient();
                LogMessage("Send Report request timed out before completion, created new http client", LogLevel.Debug);
			}
			catch (Exception ex)
			{
				LogMessage("Error during send report request: " + ex.Message, LogLevel.Error); // Enhanced logging
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}
        }

        /// <summary>
        /// Uses its own client with a 5-second timeout, disposed after each call. A non-success
        /// status, a body that is not JSON, or a non-boolean "success" value all end in the catch
        /// blocks and return false.
        /// </summary>
        private async Task<bool> PostApi(string path, string payload)
		{
			try
			{
				using (HttpClient client = CreateHttpClient(5))
				{
					string authToken = user["token"]?.ToString();
					var content = new StringContent(payload, Encoding.UTF8, "application/json");
					content.Headers.Add("x-origin", "addon");
					content.Headers.Add("x-version", version);
					if (!string.IsNullOrEmpty(authToken))
					{
						content.Headers.Add("x-auth", "Bearer " + authToken);
					}
					using (HttpResponseMessage response = await client.PostAsync(path,content).ConfigureAwait(false))
					{
						if (!response.IsSuccessStatusCode)
						{
							throw new HttpRequestException($"HTTP request failed with status code {response.StatusCode}");
						}
						string result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
						JObject postResponse = JObject.Parse(result);
						return (postResponse.ContainsKey("success") && (bool)postResponse["success"]);
					}
				}
			}
			catch (TaskCanceledException)
			{
				FenveTecClient.GetInstance().LogMessage("Request to " + path + " canceled or timed out", LogLevel.Debug);
			}
			catch (Exception ex)
			{
				FenveTecClient.GetInstance().LogMessage("Error during api request " + path + ": " + ex.Message, LogLevel.Error); // Enhanced logging
				FenveTecClient.GetInstance().LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error); // Enhanced logging
			}
			return false;
		}

		// Utility function to check if two lists are equal
		private bool AreListsEqual(List<JObject> list1, List<JObject> list2)
		{
			if (list1.Count != list2.Count) return false;

			for (int i = 0; i < list1.Count; i++)
			{
				if (!JToken.DeepEquals(list1[i], list2[i]))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Runs back-to-back EvaluateTargetsAsync calls until cancelled. Each call runs its
		/// configured number of pulses and logs its own errors.
		/// </summary>
		private async Task AccountManagement(CancellationToken token)
		{
			try
			{
				LogMessage("Acct Management task started", LogLevel.Debug);
				while (!token.IsCancellationRequested)
				{
                    await EvaluateTargetsAsync(token);
				}
				return;
			}
			catch (OperationCanceledException)
			{
				LogMessage("Acct Management task was canceled gracefully", LogLevel.Debug);
				return;
			}
			catch (Exception ex)
			{
				LogMessage("Background task encountered an error: " + ex.Message, LogLevel.Error);
				LogMessage("Stack Trace: " + ex.StackTrace, LogLevel.Error);
				return;
			}
			finally
			{
				LogMessage("Acct Management task stopping", LogLevel.Debug);
			}
		}

    }
}
