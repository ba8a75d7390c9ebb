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
		public JObject ClosePosition(JObject args)
		{
			JObject result = new JObject();
			JArray closedPositions = new JArray();
			try
			{
				if (!args.ContainsKey("account") || !args.ContainsKey("instrument"))
				{
					result["error"] = (JToken)"'account' and 'instrument' are required";
					return result;
				}
				string name = args["account"].ToString();
				string instrumentName = args["instrument"].ToString();
				Account account = FindAccountByName(name);
				if (account == null)
				{
					result["error"] = (JToken)("Account '" + name + "' not found");
					return result;
				}
				Instrument instrument = Instrument.GetInstrument(instrumentName, false);
				if (instrument == null)
				{
					result["error"] = (JToken)("Instrument '" + instrumentName + "' not found");
					return result;
				}
				lock (account.Positions)
				{
					List<Position> positions = account.Positions.Where((Position p) => p.Instrument == instrument).ToList();
					if (positions.Any())
					{
						account.Flatten((ICollection<Instrument>)new Instrument[1] { instrument });
						foreach (Position position in positions)
						{
							closedPositions.Add((JToken)GetPositionJson(position));
						}
					}
					else
					{
						result["error"] = (JToken)("No positions found for instrument '" + instrumentName + "'");
						return result;
					}
				}
				result["closedPositions"] = (JToken)closedPositions;
			}
			catch (Exception ex)
			{
				result["error"] = (JToken)ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}
			return result;
		}

		public JObject CloseStrategy(JObject args)
		{
			JObject result = new JObject();
			try
			{
				string strategyId = args["strategyId"].ToString();
				string signalName = ((!args.ContainsKey("signalName")) ? "Close" : args["signalName"].ToString());
				foreach (Account account in Account.All)
				{
					lock (account.Strategies)
					{
						foreach (StrategyBase strategy in account.Strategies)
						{
							if (strategy.Id.ToString() == strategyId)
							{
								strategy.CloseStrategy(signalName);
								result["strategyId"] = (JToken)strategyId;
								return result;
							}
						}
					}
				}
				result["error"] = (JToken)("Strategy '" + strategyId + "' not found");
			}
			catch (Exception ex)
			{
				result["error"] = (JToken)ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}
			return result;
		}

		public JObject Flatten(JObject args)
		{
			JObject result = new JObject();
			JArray closedPositions = new JArray();
			try
			{
				if (args == null || !args.ContainsKey("account"))
				{
					result["error"] = (JToken)"'account' is required";
					return result;
				}
				string name = args["account"].ToString();
				string instrumentName = (args.ContainsKey("instrument") ? args["instrument"].ToString() : null);
				Account account = FindAccountByName(name);
				if (account == null)
				{
					result["error"] = (JToken)("Account '" + name + "' not found");
					return result;
				}
				if (!string.IsNullOrEmpty(instrumentName))
				{
					Instrument instrument = Instrument.GetInstrument(instrumentName, false);
					if (instrument == null)
					{
						result["error"] = (JToken)("Instrument '" + instrumentName + "' not found");
						return result;
					}
					lock (account.Positions)
					{
						List<Position> positions = account.Positions.Where((Position p) => p.Instrument == instrument).ToList();
						if (positions.Any())
						{
							account.Flatten((ICollection<Instrument>)positions.Select((Position p) => p.Instrument).ToArray());
							foreach (Position position in positions)
							{
								closedPositions.Add((JToken)GetPositionJson(position));
							}
						}
					}
				}
				else if (account.Positions.Any())
				{
					List<Position> allPositions = account.Positions.ToList();
					account.Flatten((ICollection<Instrument>)account.Positions.Select((Position p) => p.Instrument).ToArray());
					foreach (Position position in allPositions)
					{
						closedPositions.Add((JToken)GetPositionJson(position));
					}
				}
				result["closedPositions"] = (JToken)closedPositions;
			}
			catch (Exception ex)
			{
				result["error"] = (JToken)ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}
			return result;
		}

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
						List<Order> activeOrders = account.Orders.Where((Order order) => !Order.IsTerminalState(order.OrderState)).ToList();
						if (activeOrders.Any())
						{
							account.Cancel((IEnumerable<Order>)activeOrders.ToArray());
							foreach (Order order in activeOrders)
							{
								orderIds.Add((JToken)order.OrderId);
							}
						}
					}
					lock (account.Positions)
					{
						Collection<Instrument> instruments = new Collection<Instrument>();
						foreach (Position position in account.Positions)
						{
							instruments.Add(position.Instrument);
							closedPositions.Add((JToken)GetPositionJson(position));
						}
						if (instruments.Count > 0)
						{
							account.Flatten((ICollection<Instrument>)instruments.ToArray());
						}
					}
				}
				result["orderIds"] = (JToken)orderIds;
				result["closedPositions"] = (JToken)closedPositions;
			}
			catch (Exception ex)
			{
				result["error"] = (JToken)ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}
			return result;
		}

		private string GenerateRandomString(int length)
		{
			return new string(Enumerable.Repeat("AaBbCcDdErFfGgHhIiJjKkLlMmNnOoPpQqRrSsTtUuVvWwXxYyZz0123456789", length).Select((string s) => s[random.Next(s.Length)]).ToArray());
		}

		public async void WriteOrderInstructionFile(JObject args)
		{
			try
			{
				if (args.TryGetValue("command", out var commandToken) && commandToken.Type == JTokenType.String)
				{
					string command = ((object)commandToken).ToString();
					string suffix = GenerateRandomString(16);
					string path = "oif_" + suffix + ".txt";
					string filePath = Path.Combine(new string[3] { NinjaTrader.Core.Globals.UserDataDir, "incoming", path });
					using (StreamWriter writer = new StreamWriter(filePath, append: false, Encoding.UTF8))
					{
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

		public JObject Ping(JObject args)
		{
			return new JObject
			{
				{ "pong", (JToken)true },
				{ "version", (JToken)version },
				{ "user", (JToken)user }
			};
		}

		public JObject GetAccount(JObject args)
		{
			JObject result = new JObject();
			try
			{
				string accountName = args["account"]?.ToString();
				if (string.IsNullOrEmpty(accountName))
				{
					result["error"] = (JToken)"Account name is required";
					return result;
				}
				Account account = FindAccountByName(accountName);
				if (account == null)
				{
					result["error"] = (JToken)("Account '" + accountName + "' not found");
					return result;
				}
				result = GetAccountJson(account);
			}
			catch (Exception ex)
			{
				result["error"] = (JToken)ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}
			return result;
		}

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
						{ "id", (JToken)account.Id },
						{ "name", (JToken)account.Name },
						{
							"status",
							(JToken)account.AccountStatus.ToString()
						}
					};
					accounts.Add((JToken)accountJson);
				}
				result["accounts"] = (JToken)accounts;
			}
			catch (Exception ex)
			{
				result["error"] = (JToken)ex.Message;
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
					result["error"] = (JToken)"Account name and instrument name are required";
					return result;
				}
				Account account = FindAccountByName(accountName);
				if (account == null)
				{
					result["error"] = (JToken)("Account '" + accountName + "' not found");
					return result;
				}
				Position position = account.Positions.FirstOrDefault((Position p) => p.Instrument.FullName == instrumentName);
				if (position != null)
				{
					result = GetPositionJson(position);
				}
				else
				{
					result["error"] = (JToken)("Position for instrument '" + instrumentName + "' not found in account '" + accountName + "'");
				}
			}
			catch (Exception ex)
			{
				result["error"] = (JToken)ex.Message;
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
					result["error"] = (JToken)"Account name is required";
					return result;
				}
				Account account = FindAccountByName(accountName);
				if (account == null)
				{
					result["error"] = (JToken)("Account '" + accountName + "' not found");
					return result;
				}
				foreach (Position position in account.Positions)
				{
					positions.Add((JToken)GetPositionJson(position));
				}
				result["positions"] = (JToken)positions;
			}
			catch (Exception ex)
			{
				result["error"] = (JToken)ex.Message;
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
					result["error"] = (JToken)"Order ID is required";
					return result;
				}
				Order order = FindOrder((Order o) => o.OrderId == orderId);
				if (order == null)
				{
					result["error"] = (JToken)("Order '" + orderId + "' not found");
					return result;
				}
				result = GetOrderJson(order);
			}
			catch (Exception ex)
			{
				result["error"] = (JToken)ex.Message;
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
				int secondsAgo = (args.ContainsKey("lookbackTime") ? args["lookbackTime"].Value<int>() : int.MaxValue);
				bool activeOnly = !args.ContainsKey("activeOnly") || args["activeOnly"].Value<bool>();
				if (string.IsNullOrEmpty(accountName))
				{
					result["error"] = (JToken)"Account name is required";
					return result;
				}
				Account account = FindAccountByName(accountName);
				if (account == null)
				{
					result["error"] = (JToken)("Account '" + accountName + "' not found");
					return result;
				}
				DateTime now = DateTime.Now;
				foreach (Order order in account.Orders)
				{
					if ((!activeOnly || !Order.IsTerminalState(order.OrderState)) && (now - order.Time).TotalSeconds <= (double)secondsAgo)
					{
						orders.Add((JToken)GetOrderJson(order));
					}
				}
				result["orders"] = (JToken)orders;
			}
			catch (Exception ex)
			{
				result["error"] = (JToken)ex.Message;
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
					result["error"] = (JToken)"Strategy ID is required";
					return result;
				}
				StrategyBase strategyBase = Account.All.SelectMany((Account a) => a.Strategies).FirstOrDefault((StrategyBase s) => s.Id.ToString() == strategyId);
				if (strategyBase == null)
				{
					result["error"] = (JToken)("Strategy '" + strategyId + "' not found");
					return result;
				}
				result = GetStrategyJson(strategyBase);
			}
			catch (Exception ex)
			{
				result["error"] = (JToken)ex.Message;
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
					result["error"] = (JToken)"'account' is required";
					return result;
				}
				string accountName = args["account"].ToString();
				Account account = FindAccountByName(accountName);
				if (account == null)
				{
					result["error"] = (JToken)("Account '" + accountName + "' not found");
					return result;
				}
				foreach (StrategyBase strategy in account.Strategies)
				{
					if (!strategy.IsTerminal)
					{
						strategies.Add((JToken)GetStrategyJson(strategy));
					}
				}
				result["strategies"] = (JToken)strategies;
			}
			catch (Exception ex)
			{
				result["error"] = (JToken)ex.Message;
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
					result["error"] = (JToken)"'executionId' is required";
					return result;
				}
				string executionId = args["executionId"].ToString();
				foreach (Account account in Account.All)
				{
					Execution execution = account.Executions.FirstOrDefault((Execution ex) => ex.ExecutionId.Equals(executionId, StringComparison.OrdinalIgnoreCase));
					if (execution != null)
					{
						result = GetExecutionJson(execution);
						return result;
					}
				}
				result["error"] = (JToken)("Execution with ID '" + executionId + "' not found");
			}
			catch (Exception ex)
			{
				result["error"] = (JToken)ex.Message;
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
					result["error"] = (JToken)"'account' is required";
					return result;
				}
				if (!args.ContainsKey("lookbackTime"))
				{
					result["error"] = (JToken)"'lookbackTime' is required";
					return result;
				}
				string accountName = args["account"].ToString();
				int lookbackTime = args["lookbackTime"].Value<int>();
				Account account = FindAccountByName(accountName);
				if (account == null)
				{
					result["error"] = (JToken)("Account '" + accountName + "' not found");
					return result;
				}
				DateTime currentTime = DateTime.Now;
				foreach (JObject executionJson in account.Executions.Where((Execution execution) => (currentTime - execution.Time).TotalSeconds <= (double)lookbackTime).Select(GetExecutionJson))
				{
					executions.Add((JToken)executionJson);
				}
				result["executions"] = (JToken)executions;
			}
			catch (Exception ex)
			{
				result["error"] = (JToken)ex.Message;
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
					result["error"] = (JToken)"'snapshot' is required";
					return result;
				}
				if (!args.ContainsKey("lookbackTime"))
				{
					result["error"] = (JToken)"'lookbackTime' is required";
					return result;
				}
				string snapshot = args["snapshot"].ToString();
				int newLookbackTime = args["lookbackTime"].Value<int>();
				result = GetSummaryData(snapshot, newLookbackTime);
			}
			catch (Exception ex)
			{
				result["error"] = (JToken)ex.Message;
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
					result["error"] = (JToken)"'orderId' is required";
					return result;
				}
				string orderId = args["orderId"].ToString();
				Order order = FindOrder((Order o) => o.OrderId == orderId);
				if (order == null)
				{
					result["error"] = (JToken)("Order '" + orderId + "' not found");
					return result;
				}
				result["status"] = (JToken)order.OrderState.ToString();
			}
			catch (Exception ex)
			{
				result["error"] = (JToken)ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}
			return result;
		}
	}
}
