/*
 * Adds the request handlers for accounts, positions, orders, strategies and executions; each takes
 * a JObject of arguments and returns a JObject reply. A handler checks its required keys, then
 * finds its target through FindAccountByName, FindOrder or a scan of Account.All. It then either
 * acts on the platform (flatten, cancel, close a strategy, write an order instruction file) or
 * turns state into JSON through the Get…Json helpers. Problems go back in an "error" key instead
 * of being thrown; caught exceptions also have their stack trace logged. The shared random,
 * version and user fields are read from here but set elsewhere in the class.
 */
#region Using declarations
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
	internal partial class FenveTecClient
	{
		/// <summary>
		/// Flattens one instrument in one account and lists the positions it closed. The checks run
		/// in order: both keys, then the account, then the instrument, then at least one position.
		/// Each failed check returns a reply that holds only "error".
		/// </summary>
		public JObject ClosePosition(JObject args)
		{
			JObject result = new JObject();
			JArray closedPositions = new JArray();
			try
			{
				if (!args.ContainsKey("account") || !args.ContainsKey("instrument"))
				{
					result["error"] = "'account' and 'instrument' are required";
					return result;
				}
				string name = args["account"].ToString();
				string instrumentName = args["instrument"].ToString();
				Account account = FindAccountByName(name);
				if (account == null)
				{
					result["error"] = "Account '" + name + "' not found";
					return result;
				}
				Instrument instrument = Instrument.GetInstrument(instrumentName, false);
				if (instrument == null)
				{
					result["error"] = "Instrument '" + instrumentName + "' not found";
					return result;
				}
				// Holding the Positions lock keeps the filter, the flatten call and the listing on
				// one set of positions. The reply serializes the Position objects captured before
				// Flatten was called.
				lock (account.Positions)
				{
					List<Position> positions = account.Positions.Where(p => p.Instrument == instrument).ToList();
					if (positions.Any())
					{
						account.Flatten(new[] { instrument });
						foreach (Position position in positions)
						{
							closedPositions.Add(GetPositionJson(position));
						}
					}
					else
					{
						// Unlike Flatten, having no position here is an error, not an empty
						// closedPositions array.
						result["error"] = "No positions found for instrument '" + instrumentName + "'";
						return result;
					}
				}
				result["closedPositions"] = closedPositions;
			}
			catch (Exception ex)
			{
				result["error"] = ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}
			return result;
		}

		/// <summary>
		/// Closes the first strategy, in any account, whose Id string equals strategyId. A missing
		/// strategyId key makes the indexer return null, so ToString throws and the catch reports
		/// the message as "error".
		/// </summary>
		public JObject CloseStrategy(JObject args)
		{
			JObject result = new JObject();
			try
			{
				string strategyId = args["strategyId"].ToString();
				// The signal name sent to CloseStrategy defaults to "Close" when none is given.
				string signalName = !args.ContainsKey("signalName") ? "Close" : args["signalName"].ToString();
				foreach (Account account in Account.All)
				{
					lock (account.Strategies)
					{
						foreach (StrategyBase strategy in account.Strategies)
						{
							if (strategy.Id.ToString() == strategyId)
							{
								strategy.CloseStrategy(signalName);
								result["strategyId"] = strategyId;
								// Returning inside both loops stops the search at the first match,
								// so at most one strategy is closed.
								return result;
							}
						}
					}
				}
				result["error"] = "Strategy '" + strategyId + "' not found";
			}
			catch (Exception ex)
			{
				result["error"] = ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}
			return result;
		}

		/// <summary>
		/// Flattens either one instrument or the whole account. A missing or empty "instrument"
		/// selects the whole account. If there is nothing to close, the reply is an empty
		/// closedPositions array, not an error.
		/// </summary>
		public JObject Flatten(JObject args)
		{
			JObject result = new JObject();
			JArray closedPositions = new JArray();
			try
			{
				if (args == null || !args.ContainsKey("account"))
				{
					result["error"] = "'account' is required";
					return result;
				}
				string name = args["account"].ToString();
				string instrumentName = args.ContainsKey("instrument") ? args["instrument"].ToString() : null;
				Account account = FindAccountByName(name);
				if (account == null)
				{
					result["error"] = "Account '" + name + "' not found";
					return result;
				}
				if (!string.IsNullOrEmpty(instrumentName))
				{
					Instrument instrument = Instrument.GetInstrument(instrumentName, false);
					if (instrument == null)
					{
						result["error"] = "Instrument '" + instrumentName + "' not found";
						return result;
					}
					lock (account.Positions)
					{
						List<Position> positions = account.Positions.Where(p => p.Instrument == instrument).ToList();
						if (positions.Any())
						{
							// Every filtered position shares the same instrument, so this array
							// repeats one instrument once per matching position.
							account.Flatten(positions.Select(p => p.Instrument).ToArray());
							foreach (Position position in positions)
							{
								closedPositions.Add(GetPositionJson(position));
							}
						}
					}
				}
				else if (account.Positions.Any())
				{
					// The list is copied before Flatten runs so the reply names the positions that
					// existed when the call was made.
					List<Position> allPositions = account.Positions.ToList();
					account.Flatten(account.Positions.Select(p => p.Instrument).ToArray());
					foreach (Position position in allPositions)
					{
						closedPositions.Add(GetPositionJson(position));
					}
				}
				result["closedPositions"] = closedPositions;
			}
			catch (Exception ex)
			{
				result["error"] = ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}
			return result;
		}

		/// <summary>
		/// Walks every account in turn, cancelling its non-terminal orders and then flattening all
		/// its positions. Order ids and position JSON from all accounts are gathered into two
		/// arrays. An exception in one account ends the loop, and the reply then carries only
		/// "error", without either array.
		/// </summary>
		public JObject FlattenEverything(JObject args)
		{
			JObject result = new JObject();
			JArray orderIds = new JArray();
			JArray closedPositions = new JArray();
			try
			{
				foreach (Account account in Account.All)
				{
					lock (account.Orders)
					{
						List<Order> activeOrders = account.Orders.Where(order => !Order.IsTerminalState(order.OrderState)).ToList();
						if (activeOrders.Any())
						{
							// All active orders of an account are cancelled in one Cancel call,
							// not one call per order.
							account.Cancel(activeOrders.ToArray());
							foreach (Order order in activeOrders)
							{
								orderIds.Add(order.OrderId);
							}
						}
					}
					lock (account.Positions)
					{
						Collection<Instrument> instruments = new Collection<Instrument>();
						foreach (Position position in account.Positions)
						{
							instruments.Add(position.Instrument);
							// Here each position is serialized before Flatten is called, which is
							// the reverse of the order used in ClosePosition and Flatten.
							closedPositions.Add(GetPositionJson(position));
						}
						if (instruments.Count > 0)
						{
							account.Flatten(instruments.ToArray());
						}
					}
				}
				result["orderIds"] = orderIds;
				result["closedPositions"] = closedPositions;
			}
			catch (Exception ex)
			{
				result["error"] = ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}
			return result;
		}

		/// <summary>
		/// Enumerable.Repeat yields the alphabet string length times, and each copy gives one
		/// character at an index drawn from the shared random field. For example, length 16
		/// produces 16 characters, each picked on its own draw, so characters can repeat.
		/// </summary>
		private string GenerateRandomString(int length)
		{
			return new string(Enumerable.Repeat("AaBbCcDdErFfGgHhIiJjKkLlMmNnOoPpQqRrSsTtUuVvWwXxYyZz0123456789", length).Select(s => s[random.Next(s.Length)]).ToArray());
		}

		/// <summary>
		/// Writes the "command" string as the whole content of a new file in the "incoming" folder
		/// under the user data directory. Because the method is async void, the caller cannot await
		/// it and never sees a failure; errors only reach the log.
		/// </summary>
		public async void WriteOrderInstructionFile(JObject args)
		{
			try
			{
				if (args.TryGetValue("command", out var commandToken) && commandToken.Type == JTokenType.String)
				{
					string command = commandToken.ToString();
					string suffix = GenerateRandomString(16);
					// A 16-character random suffix gives each call its own file name, such as
					// "oif_" plus 16 characters plus ".txt". append: false would overwrite a file
					// that already had that name.
					string path = "oif_" + suffix + ".txt";
					string filePath = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "incoming", path);
					using (StreamWriter writer = new StreamWriter(filePath, append: false, Encoding.UTF8))
					{
						// ConfigureAwait(false) lets the rest of the method continue without
						// returning to the caller's synchronization context.
						await writer.WriteAsync(command).ConfigureAwait(continueOnCapturedContext: false);
					}
				}
				else
				{
					LogMessage("'command' field is missing or not a valid string", LogLevel.Error);
				}
			}
			catch (Exception ex)
			{
				LogMessage("Error writing order to file: " + ex.Message, LogLevel.Error);
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}
		}

		/// <summary>
		/// Ignores args and echoes the version and user fields held by the class.
		/// </summary>
		public JObject Ping(JObject args)
		{
			return new JObject
			{
				{ "pong", true },
				{ "version", version },
				{ "user", user }
			};
		}

		public JObject GetAccount(JObject args)
		{
			JObject result = new JObject();
			try
			{
				// The JObject indexer gives null for a missing key, so ?. turns both a missing and
				// a null value into the "required" error below.
				string accountName = args["account"]?.ToString();
				if (string.IsNullOrEmpty(accountName))
				{
					result["error"] = "Account name is required";
					return result;
				}
				Account account = FindAccountByName(accountName);
				if (account == null)
				{
					result["error"] = "Account '" + accountName + "' not found";
					return result;
				}
				// The reply is replaced wholesale by the account JSON, so a successful reply never
				// has an "error" key.
				result = GetAccountJson(account);
			}
			catch (Exception ex)
			{
				result["error"] = ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}
			return result;
		}

		/// <summary>
		/// Returns only id, name and status for every account; args is not read.
		/// </summary>
		public JObject ListAccounts(JObject args)
		{
			JObject result = new JObject();
			JArray accounts = new JArray();
			try
			{
				foreach (Account account in Account.All)
				{
					JObject accountJson = new JObject
					{
						{ "id", account.Id },
						{ "name", account.Name },
						{ "status", account.AccountStatus.ToString() }
					};
					accounts.Add(accountJson);
				}
				result["accounts"] = accounts;
			}
			catch (Exception ex)
			{
				result["error"] = ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}
			return result;
		}

		public JObject GetPosition(JObject args)
		{
			JObject result = new JObject();
			try
			{
				string accountName = args["account"]?.ToString();
				string instrumentName = args["instrument"]?.ToString();
				if (string.IsNullOrEmpty(accountName) || string.IsNullOrEmpty(instrumentName))
				{
					result["error"] = "Account name and instrument name are required";
					return result;
				}
				Account account = FindAccountByName(accountName);
				if (account == null)
				{
					result["error"] = "Account '" + accountName + "' not found";
					return result;
				}
				// Matches by exact FullName string instead of resolving through
				// Instrument.GetInstrument, so the request must give the full instrument name.
				// Only the first matching position is returned.
				Position position = account.Positions.FirstOrDefault(p => p.Instrument.FullName == instrumentName);
				if (position != null)
				{
					result = GetPositionJson(position);
				}
				else
				{
					result["error"] = "Position for instrument '" + instrumentName + "' not found in account '" + accountName + "'";
				}
			}
			catch (Exception ex)
			{
				result["error"] = ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}
			return result;
		}

		public JObject ListPositions(JObject args)
		{
			JObject result = new JObject();
			JArray positions = new JArray();
			try
			{
				string accountName = args["account"]?.ToString();
				if (string.IsNullOrEmpty(accountName))
				{
					result["error"] = "Account name is required";
					return result;
				}
				Account account = FindAccountByName(accountName);
				if (account == null)
				{
					result["error"] = "Account '" + accountName + "' not found";
					return result;
				}
				foreach (Position position in account.Positions)
				{
					positions.Add(GetPositionJson(position));
				}
				result["positions"] = positions;
			}
			catch (Exception ex)
			{
				result["error"] = ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}
			return result;
		}

		public JObject GetOrder(JObject args)
		{
			JObject result = new JObject();
			try
			{
				string orderId = args["orderId"]?.ToString();
				if (string.IsNullOrEmpty(orderId))
				{
					result["error"] = "Order ID is required";
					return result;
				}
				// FindOrder receives an ordinal, case-sensitive OrderId comparison.
				Order order = FindOrder(o => o.OrderId == orderId);
				if (order == null)
				{
					result["error"] = "Order '" + orderId + "' not found";
					return result;
				}
				result = GetOrderJson(order);
			}
			catch (Exception ex)
			{
				result["error"] = ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}
			return result;
		}

		public JObject ListOrders(JObject args)
		{
			JObject result = new JObject();
			JArray orders = new JArray();
			try
			{
				string accountName = args["account"]?.ToString();
				// lookbackTime is in seconds and defaults to int.MaxValue, which in practice
				// removes the time limit. A value that is not an integer makes Value<int> throw,
				// and that becomes the error.
				int secondsAgo = args.ContainsKey("lookbackTime") ? args["lookbackTime"].Value<int>() : int.MaxValue;
				// activeOnly defaults to true, so terminal orders are left out unless the request
				// sets it to false.
				bool activeOnly = !args.ContainsKey("activeOnly") || args["activeOnly"].Value<bool>();
				if (string.IsNullOrEmpty(accountName))
				{
					result["error"] = "Account name is required";
					return result;
				}
				Account account = FindAccountByName(accountName);
				if (account == null)
				{
					result["error"] = "Account '" + accountName + "' not found";
					return result;
				}
				DateTime now = DateTime.Now;
				foreach (Order order in account.Orders)
				{
					// Both filters must pass. With lookbackTime 60, an active order placed 90
					// seconds ago is dropped because 90 > 60, while one placed exactly 60 seconds
					// ago is kept.
					if ((!activeOnly || !Order.IsTerminalState(order.OrderState)) && (now - order.Time).TotalSeconds <= secondsAgo)
					{
						orders.Add(GetOrderJson(order));
					}
				}
				result["orders"] = orders;
			}
			catch (Exception ex)
			{
				result["error"] = ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}
			return result;
		}

		public JObject GetStrategy(JObject args)
		{
			JObject result = new JObject();
			try
			{
				string strategyId = args["strategyId"]?.ToString();
				if (string.IsNullOrEmpty(strategyId))
				{
					result["error"] = "Strategy ID is required";
					return result;
				}
				// Searches the strategies of all accounts and takes the first Id match. Unlike
				// ListStrategies, it does not skip terminal strategies.
				StrategyBase strategyBase = Account.All.SelectMany(a => a.Strategies).FirstOrDefault(s => s.Id.ToString() == strategyId);
				if (strategyBase == null)
				{
					result["error"] = "Strategy '" + strategyId + "' not found";
					return result;
				}
				result = GetStrategyJson(strategyBase);
			}
			catch (Exception ex)
			{
				result["error"] = ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}
			return result;
		}

		public JObject ListStrategies(JObject args)
		{
			JObject result = new JObject();
			JArray strategies = new JArray();
			try
			{
				if (!args.ContainsKey("account"))
				{
					result["error"] = "'account' is required";
					return result;
				}
				string accountName = args["account"].ToString();
				Account account = FindAccountByName(accountName);
				if (account == null)
				{
					result["error"] = "Account '" + accountName + "' not found";
					return result;
				}
				foreach (StrategyBase strategy in account.Strategies)
				{
					// Strategies that have reached a terminal state are left out of the list.
					if (!strategy.IsTerminal)
					{
						strategies.Add(GetStrategyJson(strategy));
					}
				}
				result["strategies"] = strategies;
			}
			catch (Exception ex)
			{
				result["error"] = ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}
			return result;
		}

		public JObject GetExecution(JObject args)
		{
			JObject result = new JObject();
			try
			{
				if (!args.ContainsKey("executionId"))
				{
					result["error"] = "'executionId' is required";
					return result;
				}
				string executionId = args["executionId"].ToString();
				foreach (Account account in Account.All)
				{
					// Execution ids are compared without regard to case. Accounts are searched in
					// Account.All order, and the first match wins.
					Execution execution = account.Executions.FirstOrDefault(ex => ex.ExecutionId.Equals(executionId, StringComparison.OrdinalIgnoreCase));
					if (execution != null)
					{
						return GetExecutionJson(execution);
					}
				}
				result["error"] = "Execution with ID '" + executionId + "' not found";
			}
			catch (Exception ex)
			{
				result["error"] = ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}
			return result;
		}

		public JObject ListExecutions(JObject args)
		{
			JObject result = new JObject();
			JArray executions = new JArray();
			try
			{
				if (!args.ContainsKey("account"))
				{
					result["error"] = "'account' is required";
					return result;
				}
				if (!args.ContainsKey("lookbackTime"))
				{
					result["error"] = "'lookbackTime' is required";
					return result;
				}
				string accountName = args["account"].ToString();
				int lookbackTime = args["lookbackTime"].Value<int>();
				Account account = FindAccountByName(accountName);
				if (account == null)
				{
					result["error"] = "Account '" + accountName + "' not found";
					return result;
				}
				DateTime currentTime = DateTime.Now;
				// Keeps executions at most lookbackTime seconds old, inclusive. For example, 300
				// keeps anything from the last five minutes. Unlike ListOrders, there is no
				// default here, so lookbackTime must be supplied.
				foreach (JObject executionJson in account.Executions.Where(execution => (currentTime - execution.Time).TotalSeconds <= lookbackTime).Select(GetExecutionJson))
				{
					executions.Add(executionJson);
				}
				result["executions"] = executions;
			}
			catch (Exception ex)
			{
				result["error"] = ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}
			return result;
		}

		public JObject GetAccountSummary(JObject args)
		{
			JObject result = new JObject();
			try
			{
				if (!args.ContainsKey("snapshot"))
				{
					result["error"] = "'snapshot' is required";
					return result;
				}
				if (!args.ContainsKey("lookbackTime"))
				{
					result["error"] = "'lookbackTime' is required";
					return result;
				}
				string snapshot = args["snapshot"].ToString();
				int lookbackTime = args["lookbackTime"].Value<int>();
				// Both keys are checked first; the work itself is delegated to GetSummaryData,
				// which receives the snapshot name as a string.
				result = GetSummaryData(snapshot, lookbackTime);
			}
			catch (Exception ex)
			{
				result["error"] = ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}
			return result;
		}

		public JObject GetOrderStatus(JObject args)
		{
			JObject result = new JObject();
			try
			{
				if (!args.ContainsKey("orderId"))
				{
					result["error"] = "'orderId' is required";
					return result;
				}
				string orderId = args["orderId"].ToString();
				Order order = FindOrder(o => o.OrderId == orderId);
				if (order == null)
				{
					result["error"] = "Order '" + orderId + "' not found";
					return result;
				}
				// Only the order's state name is returned, not the full order JSON that GetOrder
				// builds.
				result["status"] = order.OrderState.ToString();
			}
			catch (Exception ex)
			{
				result["error"] = ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}
			return result;
		}
	}
}
