/*
 * Turns NinjaTrader accounts, positions, orders, executions and strategies into JSON and wraps
 * them as timestamped events or a full snapshot for a server. Events go into the shared
 * httpRequestQueue through QueueHttpRequest. On each timer tick, FlushHttpRequests drains that
 * queue, cuts it into batches of maxBatchSize and sends every batch, either over the open
 * WebSocket or by HTTP POST with retries. LogMessage writes to the local window and/or posts to
 * logUrl, depending on the localLog and remoteLog flags. SubscribeToEvents attaches handlers to
 * account events for each part named in a comma list.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
	partial class FenveTecClient
	{
		/// <summary>
		/// Builds one JSON object per account. It holds the account's own properties plus an "item"
		/// object of AccountItem values, all read in US dollars.
		/// </summary>
		JObject GetAccountJson (Account account)
		{
			// Starts true, and any position that is not flat sets it false, so an account with no
			// positions reports as flat.
			bool isAccountFlat = true;
			foreach (var p in account.Positions)
			{
				if (p.MarketPosition != MarketPosition.Flat)
				{
					isAccountFlat = false;
					// One open position settles the answer, so the rest of the positions are not
					// checked.
					break;
				}
			}

			// PrimaryUser and Connection are read with ?., so a missing user or connection becomes
			// a JSON null instead of throwing. The other properties are read directly, so the
			// account itself must be non-null.
			JObject json = new JObject
			{
				{ "id", account.Id },
				{ "name", account.Name },
				{ "type", account.GetType().ToString() },
				{ "displayName", account.DisplayName },
				{ "primaryUser", account.PrimaryUser?.ToString() },
				{ "provider", account.Provider.ToString() },
				{ "denomination", account.Denomination.ToString() },
				{ "status", account.AccountStatus.ToString() },
				{ "isAccountFlat", isAccountFlat },
				{ "dailyLossLimit", account.DailyLossLimit },
				{ "minCashValue", account.MinimumCashValue },
				{ "maxOrderSize", account.MaxOrderSize },
				{ "maxPositionSize", account.MaxPositionSize },
				{ "connection", account.Connection?.ToString() },
				{ "connectionStatus", account.ConnectionStatus.ToString() },
				{ "lastTransactionSum", account.LastTransactionsSum }
			};

			// "dailyLossLimit" appears both here, from AccountItem.DailyLossLimit, and at the top
			// level, from the DailyLossLimit property, so a consumer sees two values under the
			// same name at different depths.
			var item = new JObject();
			// Each Get has its own try, so an item that throws becomes null and does not lose the
			// rest. Every key is always present in "item", even when its value is null.
			try { item ["buyingPower"]                  = account.Get (AccountItem.BuyingPower,                  Currency.UsDollar);                          } catch { item ["buyingPower"]                  = null; }
			try { item ["cashValue"]                    = account.Get (AccountItem.CashValue,                    Currency.UsDollar);                          } catch { item ["cashValue"]                    = null; }
			try { item ["commission"]                   = account.Get (AccountItem.Commission,                   Currency.UsDollar);                          } catch { item ["commission"]                   = null; }
			try { item ["dailyLossLimit"]               = account.Get (AccountItem.DailyLossLimit,               Currency.UsDollar);                          } catch { item ["dailyLossLimit"]               = null; }
			try { item ["dailyProfitTrigger"]           = account.Get (AccountItem.DailyProfitTrigger,           Currency.UsDollar);                          } catch { item ["dailyProfitTrigger"]           = null; }
			try { item ["excessInitialMargin"]          = account.Get (AccountItem.ExcessInitialMargin,          Currency.UsDollar);                          } catch { item ["excessInitialMargin"]          = null; }
			try { item ["excessIntradayMargin"]         = account.Get (AccountItem.ExcessIntradayMargin,         Currency.UsDollar);                          } catch { item ["excessIntradayMargin"]         = null; }
			try { item ["excessMaintenanceMargin"]      = account.Get (AccountItem.ExcessMaintenanceMargin,      Currency.UsDollar);                          } catch { item ["excessMaintenanceMargin"]      = null; }
			try { item ["excessPositionMargin"]         = account.Get (AccountItem.ExcessPositionMargin,         Currency.UsDollar);                          } catch { item ["excessPositionMargin"]         = null; }
			try { item ["fee"]                          = account.Get (AccountItem.Fee,                          Currency.UsDollar);                          } catch { item ["fee"]                          = null; }
			try { item ["grossRealizedProfitLoss"]      = account.Get (AccountItem.GrossRealizedProfitLoss,      Currency.UsDollar);                          } catch { item ["grossRealizedProfitLoss"]      = null; }
			try { item ["initialMargin"]                = account.Get (AccountItem.InitialMargin,                Currency.UsDollar);                          } catch { item ["initialMargin"]                = null; }
			try { item ["intradayMargin"]               = account.Get (AccountItem.IntradayMargin,               Currency.UsDollar);                          } catch { item ["intradayMargin"]               = null; }
			try { item ["longOptionValue"]              = account.Get (AccountItem.LongOptionValue,              Currency.UsDollar);                          } catch { item ["longOptionValue"]              = null; }
			try { item ["longStockValue"]               = account.Get (AccountItem.LongStockValue,               Currency.UsDollar);                          } catch { item ["longStockValue"]               = null; }
			try { item ["lookAheadMaintenanceMargin"]   = account.Get (AccountItem.LookAheadMaintenanceMargin,   Currency.UsDollar);                          } catch { item ["lookAheadMaintenanceMargin"]   = null; }
			try { item ["maintenanceMargin"]            = account.Get (AccountItem.MaintenanceMargin,            Currency.UsDollar);                          } catch { item ["maintenanceMargin"]            = null; }
			try { item ["netLiquidation"]               = account.Get (AccountItem.NetLiquidation,               Currency.UsDollar);                          } catch { item ["netLiquidation"]               = null; }
			try { item ["netLiquidationByCurrency"]     = account.Get (AccountItem.NetLiquidationByCurrency,     Currency.UsDollar);                          } catch { item ["netLiquidationByCurrency"]     = null; }
			try { item ["positionMargin"]               = account.Get (AccountItem.PositionMargin,               Currency.UsDollar);                          } catch { item ["positionMargin"]               = null; }
			try { item ["realizedProfitLoss"]           = account.Get (AccountItem.RealizedProfitLoss,           Currency.UsDollar);                          } catch { item ["realizedProfitLoss"]           = null; }
			try { item ["shortOptionValue"]             = account.Get (AccountItem.ShortOptionValue,             Currency.UsDollar);                          } catch { item ["shortOptionValue"]             = null; }
			try { item ["shortStockValue"]              = account.Get (AccountItem.ShortStockValue,              Currency.UsDollar);                          } catch { item ["shortStockValue"]              = null; }
			try { item ["sodCashValue"]                 = account.Get (AccountItem.SodCashValue,                 Currency.UsDollar);                          } catch { item ["sodCashValue"]                 = null; }
			try { item ["sodLiquidatingValue"]          = account.Get (AccountItem.SodLiquidatingValue,          Currency.UsDollar);                          } catch { item ["sodLiquidatingValue"]          = null; }
			try { item ["totalCashBalance"]             = account.Get (AccountItem.TotalCashBalance,             Currency.UsDollar);                          } catch { item ["totalCashBalance"]             = null; }
			try { item ["trailingMaxDrawdown"]          = account.Get (AccountItem.TrailingMaxDrawdown,          Currency.UsDollar);                          } catch { item ["trailingMaxDrawdown"]          = null; }
			try { item ["unrealizedProfitLoss"]         = account.Get (AccountItem.UnrealizedProfitLoss,         Currency.UsDollar);                          } catch { item ["unrealizedProfitLoss"]         = null; }
			try { item ["weeklyLossLimit"]              = account.Get (AccountItem.WeeklyLossLimit,              Currency.UsDollar);                          } catch { item ["weeklyLossLimit"]              = null; }
			try { item ["weeklyProfitLoss"]             = account.Get (AccountItem.WeeklyProfitLoss,             Currency.UsDollar);                          } catch { item ["weeklyProfitLoss"]             = null; }
			try { item ["weeklyProfitTrigger"]          = account.Get (AccountItem.WeeklyProfitTrigger,          Currency.UsDollar);                          } catch { item ["weeklyProfitTrigger"]          = null; }

			// The values are nested under "item" instead of being merged into the top level, which
			// would collide with the property "dailyLossLimit" above.
			json ["item"] = item;

			return json;
		}

		/// <summary>
		/// Account, Instrument and MasterInstrument are dereferenced without ?., so the position
		/// must have all three; a missing one throws instead of yielding null.
		/// </summary>
		JObject GetPositionJson (Position position)
		{
			JObject json = new JObject
			{
				{ "type",                  position.GetType().ToString() },
				{ "account",               position.Account.Name },
				{ "instrument",            position.Instrument.FullName },
				{ "instrumentType",        position.Instrument.MasterInstrument.InstrumentType.ToString() },
				{ "marketPosition",        position.MarketPosition.ToString() },
				{ "quantity",              position.Quantity },
				{ "averagePrice",          position.AveragePrice },
				{ "marketPrice",           position.GetMarketPrice() },
				{ "unrealizedProfitLoss",  position.GetUnrealizedProfitLoss (PerformanceUnit.Currency, double.MinValue) },
			};

			return json;
		}

		/// <summary>
		/// "time" is the round-trip ISO 8601 text, and "epoch" is the same instant passed through
		/// GetUnixEpochTime. "commission" is formatted with "F2", so it goes out as a string with
		/// two decimals (1.5 becomes "1.50"), while the other amounts stay numbers.
		/// </summary>
		JObject GetExecutionJson (Execution execution)
		{
			JObject json = new JObject
			{
				{ "id",                 execution.ExecutionId },
				{ "type",               execution.GetType().ToString() },
				{ "time",               execution.Time.ToString ("o") },
				{ "epoch",              GetUnixEpochTime (execution.Time) },
				{ "name",               execution.Name },
				{ "orderId",            execution.OrderId },
				{ "account",            execution.Account.Name },
				{ "serverName",         execution.ServerName },
				{ "instrument",         execution.Instrument.FullName },
				{ "instrumentType",     execution.Instrument.MasterInstrument.InstrumentType.ToString() },
				{ "position",           execution.Position },
				{ "marketPosition",     execution.MarketPosition.ToString() },
				{ "positionStrategy",   execution.PositionStrategy },
				{ "price",              execution.Price },
				{ "quantity",           execution.Quantity },
				{ "rate",               execution.Rate },
				{ "commission",         execution.Commission.ToString ("F2") },
				{ "slippage",           execution.Slippage },
				{ "lotSize",            execution.LotSize },
				{ "isEntry",            execution.IsEntry },
				{ "isEntryStrategy",    execution.IsEntryStrategy },
				{ "isExit",             execution.IsExit },
				{ "isExitStrategy",     execution.IsExitStrategy },
				{ "isInitialEntry",     execution.IsInitialEntry },
				{ "isLastExit",         execution.IsLastExit },
				{ "isSod",              execution.IsSod },
				{ "barsInProgress",     execution.BarsInProgress },
				{ "exchange",           execution.Exchange.ToString() }
			};

			return json;
		}

		/// <summary>
		/// Unlike the position and execution builders, Account, Instrument and MasterInstrument are
		/// read with ?., so an order without them still serializes with nulls in those fields.
		/// "gtd" is always formatted with "o", whatever its value.
		/// </summary>
		JObject GetOrderJson (Order order)
		{
			JObject json = new JObject
			{
				{ "id",                    order.OrderId },
				{ "type",                  order.GetType().ToString() },
				{ "time",                  order.Time.ToString ("o") },
				{ "epoch",                 GetUnixEpochTime (order.Time) },
				{ "name",                  order.Name },
				{ "ocoId",                 order.Oco },
				{ "onBehalfOf",            order.OnBehalfOf },
				{ "clientId",              order.ClientId },
				{ "account",               order.Account?.Name },
				{ "instrument",            order.Instrument?.FullName },
				{ "instrumentType",        order.Instrument?.MasterInstrument?.InstrumentType.ToString() },
				{ "orderType",             order.OrderType.ToString() },
				{ "orderState",            order.OrderState.ToString() },
				{ "orderAction",           order.OrderAction.ToString() },
				{ "quantity",              order.Quantity },
				{ "quantityChanged",       order.QuantityChanged },
				{ "limitPrice",            order.LimitPrice },
				{ "limitPriceChanged",     order.LimitPriceChanged },
				{ "stopPrice",             order.StopPrice },
				{ "stopPriceChanged",      order.StopPriceChanged },
				{ "averageFillPrice",      order.AverageFillPrice },
				{ "filled",                order.Filled },
				{ "timeInForce",           order.TimeInForce.ToString() },
				{ "gtd",                   order.Gtd.ToString ("o") },
				{ "fromEntrySignal",       order.FromEntrySignal },
				{ "hasOverfill",           order.HasOverfill },
				{ "isBacktestOrder",       order.IsBacktestOrder },
				{ "isLimit",               order.IsLimit },
				{ "isLiveUntilCancelled",  order.IsLiveUntilCancelled },
				{ "isLong",                order.IsLong },
				{ "isMarket",              order.IsMarket },
				{ "isMarketIfTouched",     order.IsMarketIfTouched },
				{ "isShort",               order.IsShort },
				{ "isSimulatedStop",       order.IsSimulatedStop },
				{ "isStopLimit",           order.IsStopLimit },
				{ "isStopMarket",          order.IsStopMarket },
				{ "isTrackingConfigured",  order.IsTrackingConfigured },
				{ "isTrackingEnabled",     order.IsTrackingEnabled },
				{ "userData",              order.UserData?.ToString() },
				{ "ownerStrategy",         new JObject
				                           {
				                               { "id", order.GetOwnerStrategy()?.Id.ToString() },
				                               { "name", order.GetOwnerStrategy()?.Name },
				                               { "displayName", order.GetOwnerStrategy()?.DisplayName }
				                           } }
			};

			return json;
		}

		/// <summary>
		/// Lists the strategy's orders only by OrderId; the full order details come from
		/// GetOrderJson in the "orders" part of a snapshot.
		/// </summary>
		JObject GetStrategyJson (StrategyBase strategy)
		{
			JObject json = new JObject
			{
				{ "id",           strategy.Id.ToString() },
				{ "name",         strategy.Name },
				{ "displayName",  strategy.DisplayName },
				{ "isTerminal",   strategy.IsTerminal },
				{ "orders",       new JArray (strategy.Orders.Select (o => o.OrderId)) }
			};

			return json;
		}

		// A queued event for the server: what happened, when, and the item's JSON under the same name
		JObject GetEventData (string type, JToken item)
		{
			// DateTime.Now is read once for "timestamp" and again for "epoch", so the two can
			// differ by the time between the reads. The item's key is the type string, so for
			// example GetOrderData yields {"type":"order", …, "order":{…}}.
			return new JObject
			{
				{ "type",       type },
				{ "timestamp",  DateTime.Now.ToString ("o") },
				{ "epoch",      GetUnixEpochTime (DateTime.Now) },
				{ type,         item }
			};
		}

		/// <summary>
		/// Wraps one position as a "position" event. GetOrderData and GetExecutionData do the same
		/// for their types.
		/// </summary>
		JObject GetPositionData (Position position)
		{
			return GetEventData ("position", GetPositionJson (position));
		}

		JObject GetOrderData (Order order)
		{
			return GetEventData ("order", GetOrderJson (order));
		}

		JObject GetExecutionData (Execution execution)
		{
			return GetEventData ("execution", GetExecutionJson (execution));
		}

		/// <summary>
		/// Sends only the account name, the item name and its value; the event carries no currency.
		/// </summary>
		JObject GetAccountItemData (Account account, AccountItemEventArgs e)
		{
			return GetEventData ("accountItem", new JObject { { "account", account.Name }, { "item", e.AccountItem.ToString() }, { "value", e.Value } });
		}

		JObject GetAccountStatusData (Account account, AccountStatusEventArgs e)
		{
			// Reports a change in account status with the new status as text, keyed by account
			// name.
			return GetEventData ("accountStatus", new JObject { { "account", account.Name }, { "status", e.Status.ToString() } });
		}

		// Snapshot of every account: each part named in the comma list, orders and executions within lookbackTime seconds
		JObject GetSummaryData (string snapshot, int lookbackTime)
		{
			// Captured once, so the header and every lookback test share one instant. With
			// lookbackTime 60, an order placed 60 s ago is kept (<=) and one placed 61 s ago is
			// dropped.
			DateTime now = DateTime.Now;
			JObject json = new JObject
			{
				{ "type",       "snapshot" },
				{ "timestamp",  now.ToString ("o") },
				{ "epoch",      GetUnixEpochTime (now) }
			};

			// Each name is trimmed and lower-cased. Unknown names are skipped, a repeated name
			// rebuilds the same key, and an empty string leaves only the header. The snapshot
			// string must be non-null, because Split is called on it directly.
			foreach (string option in snapshot.Split (','))
			{
				switch (option.Trim().ToLower())
				{
					// Positions are not filtered by time; every position of every account in
					// Account.All is included.
					case "positions":    json ["positions"]   = new JArray (Account.All.SelectMany (a => a.Positions).Select (GetPositionJson)); break;
					case "orders":       json ["orders"]      = new JArray (Account.All.SelectMany (a => a.Orders).Where (o => (now - o.Time).TotalSeconds <= lookbackTime).Select (GetOrderJson)); break;
					case "executions":   json ["executions"]  = new JArray (Account.All.SelectMany (a => a.Executions).Where (x => (now - x.Time).TotalSeconds <= lookbackTime).Select (GetExecutionJson)); break;
					case "accounts":     json ["accounts"]    = new JArray (Account.All.Select (GetAccountJson)); break;
					// Strategies whose IsTerminal is true are left out, so only running strategies
					// appear.
					case "strategies":   json ["strategies"]  = new JArray (Account.All.SelectMany (a => a.Strategies).Where (s => !s.IsTerminal).Select (GetStrategyJson)); break;
					// Performance is whatever SessionPerformance returns when it is given a fresh
					// empty object.
					case "performance":  json ["performance"] = SessionPerformance (new JObject()); break;
				}
			}

			return json;
		}

		/// <summary>
		/// Only enqueues; nothing is sent until FlushHttpRequests next drains the queue.
		/// </summary>
		private void QueueHttpRequest (JObject content)
		{
			httpRequestQueue.Enqueue (content);
		}

		/// <summary>
		/// Has the signature of a timer Elapsed handler. The drain loop takes what it finds until
		/// TryDequeue fails, and items added after that wait for the next tick.
		/// </summary>
		private async void FlushHttpRequests (object source, ElapsedEventArgs e)
		{
			// Collect all items from the queue.
			List<JObject> items = new List<JObject>();

			while (httpRequestQueue.TryDequeue (out var item))
			{
				items.Add (item);
			}

			// When the queue was empty the tick does nothing, so no empty batch is ever sent.
			if (items.Count > 0)
			{
				List<Task> requests = new List<Task>();

				// Send the data in batches of 'maxBatchSize'
				for (int i = 0; i < items.Count; i += maxBatchSize)
				{
					// With 250 items and maxBatchSize 100, i takes the values 0, 100 and 200,
					// which gives batches of 100, 100 and 50 items.
					var batch = items.Skip (i).Take (maxBatchSize).ToList();

					// The route is chosen per batch: the WebSocket when it exists, is Open and
					// httpFlush is false, and HTTP otherwise. So a socket that closes partway
					// through sends the remaining batches by HTTP.
					if (webSocket != null && webSocket.State == WebSocketState.Open && !httpFlush)
					{
						// Over the socket, the batch travels inside an envelope with "api" set to
						// "websocket.receive" and the items under "data".
						requests.Add (SendMessageAsync (new JObject { { "api", "websocket.receive" }, { "data", new JArray (batch) } }));
					}
					else
					{
						requests.Add (SendHttpRequestAsync (batch));
					}
				}

				// Wait for all requests to complete
				await Task.WhenAll (requests);
			}
		}

		/// <summary>
		/// Wraps a batch with the caller's identity fields (uid, sid, channel), machineId, client
		/// and version. "user" is indexed directly here, so it must be set before any flush reaches
		/// HTTP.
		/// </summary>
		private async Task SendHttpRequestAsync (List<JObject> contentBatch)
		{
			JObject body = new JObject
			{
				{ "uid",       user["uid"]?    .ToString() },
				{ "sid",       user["sid"]?    .ToString() },
				{ "channel",   user["channel"]?.ToString() },
				{ "machineId", machineId },
				{ "client",    "addon" },
				{ "version",   version },
				{ "data",      new JArray (contentBatch) }
			};

			HttpResponseMessage response = null;

			try
			{
				// Extract token from user JSON
				var token = user?["token"]?.ToString();

				// The custom headers are added to the content, not to the request, because the
				// retry method copies the content headers onto every attempt.
				HttpContent httpContent = new StringContent (body.ToString(), Encoding.UTF8, "application/json");
				httpContent.Headers.Add ("x-origin",  "addon");
				httpContent.Headers.Add ("x-version", version);

				if (!string.IsNullOrEmpty (token))
				{
					// The bearer header is added only when the user JSON holds a non-empty token;
					// otherwise the post goes out without x-auth.
					httpContent.Headers.Add ("x-auth", "Bearer " + token);
				}

				response = await SendHttpRequestWithRetryAsync (httpContent);

				// A null response means every attempt returned a non-success status, so the status
				// code prints as empty.
				if (response == null || !response.IsSuccessStatusCode)
				{
				    LogMessage ($"Failed to send HTTP request. Status Code: {response?.StatusCode}", LogLevel.Error);
				}

			}
			catch (Exception ex)
			{
				// Exceptions reach this point only after the retry method rethrows on its final
				// attempt. The message is logged, then again with the stack trace.
				LogMessage ("Exception in SendHttpRequest: " + ex.Message, LogLevel.Error);
				LogMessage ("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}
			finally
			{
				response?.Dispose();
			}
		}

		/// <summary>
		/// Makes up to maxRetries attempts, 3 by default. After each non-success status it waits
		/// 2^retryCount seconds plus 0–999 ms: first 2 s, then 4 s, then 8 s, after which the loop
		/// ends and null is returned. After an exception it resets the client and retries at once.
		/// </summary>
		private async Task<HttpResponseMessage> SendHttpRequestWithRetryAsync (HttpContent httpContent, int maxRetries = 3)
		{
			int retryCount = 0;
			var jitter = new Random();

			// The client disposes the content that it sends: each try sends a copy
			var body    = await httpContent.ReadAsByteArrayAsync().ConfigureAwait (false);
			// A snapshot of the headers, including Content-Type and the x- headers, to reapply to
			// each copy.
			var headers = httpContent.Headers.ToList();

			while (retryCount < maxRetries)
			{
				HttpResponseMessage response = null;
				try
				{
					var content = new ByteArrayContent (body);
					// TryAddWithoutValidation copies each header as it stands, without parsing it
					// again.
					headers.ForEach (header => content.Headers.TryAddWithoutValidation (header.Key, header.Value));
					response = await httpClient.PostAsync (recvUrl, content).ConfigureAwait (false);
					if (response.IsSuccessStatusCode)
					{
						return response;
					}

					retryCount++;
					await Task.Delay (TimeSpan.FromSeconds (Math.Pow (2, retryCount)) + TimeSpan.FromMilliseconds (jitter.Next (0, 1000))).ConfigureAwait (false);
				}
				catch (Exception)
				{
					TryResetHttpClient();
					// With maxRetries 3, exceptions at retryCount 0 and 1 are counted and retried,
					// and an exception at retryCount 2 is rethrown to SendHttpRequestAsync.
					if (retryCount >= maxRetries - 1)
					{
						throw;
					}
					retryCount++;
				}
				finally
				{
					response?.Dispose();
				}
			}

			// Reached only when every attempt finished with a non-success status code.
			return null;
		}

		/// <summary>
		/// Sends messages to the local window and the remote log under separate rules. Locally,
		/// only Info and Warning are shown, unless uid is "devuser", which also shows Error.
		/// Remotely, only Error and Info are sent, so Warning never leaves the machine.
		/// </summary>
		private async void LogMessage (string message, LogLevel level = LogLevel.Info)
		{
			if (localLog)
			{
				if (level == LogLevel.Info || level == LogLevel.Warning || uid == "devuser")
				{
					// Update the local log.
					Application.Current.Dispatcher.BeginInvoke ((Action) (() =>
					{
						XTWindow.GetInstance()?.AppendLog ($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}");
					}), System.Windows.Threading.DispatcherPriority.Background);
				}
			}

			if (remoteLog)
			{
				if (level == LogLevel.Error || level == LogLevel.Info)
				{
					// uid and machineId fall back to empty strings, but "sid" reads user directly,
					// so remote logging needs user to be set.
					JObject logJson = new JObject
					{
						{ "type",      "log" },
						{ "timestamp", DateTime.Now.ToString ("o") },
						{ "epoch",     GetUnixEpochTime (DateTime.Now) },
						{ "uid",       uid ?? string.Empty },
						{ "sid",       user["sid"]?.ToString() },
						{ "machineId", machineId ?? string.Empty },
						{ "version",   version },
						{ "level",     level.ToString() },
						{ "message",   message }
					};

					// Fire-and-forget: LogMessage returns without waiting, and a failed send is
					// absorbed inside SendLogAsync.
					_ = Task.Run (() => SendLogAsync (logJson));
				}
			}
		}

		/// <summary>
		/// Makes one attempt with no retry, and the response status is not checked. On an exception
		/// the HTTP client is reset and the log entry is dropped.
		/// </summary>
		private async Task SendLogAsync (JObject logJson)
		{
			HttpResponseMessage response = null;

			try
			{
				// Extract token from user JSON
				var token = user?["token"]?.ToString();

				HttpContent httpContent = new StringContent (logJson.ToString(), Encoding.UTF8, "application/json");

				// Add authorization header if token exists
				httpContent.Headers.Add ("x-origin",  "addon");
				httpContent.Headers.Add ("x-version", version);

				if (!string.IsNullOrEmpty(token))
				{
					httpContent.Headers.Add("x-auth", "Bearer " + token);
				}

				response = await httpClient.PostAsync (logUrl, httpContent).ConfigureAwait (false);
			}
			catch (Exception)
			{
				TryResetHttpClient();
			}
			finally
			{
				response?.Dispose();
			}
		}

		/// <summary>
		/// Reads a comma list in which names are trimmed and case-insensitive and unknown names are
		/// ignored. Handlers are attached to the accounts present in Account.All at the time of the
		/// call. Calling it again attaches each handler again, so every event would then be handled
		/// twice.
		/// </summary>
		private void SubscribeToEvents (string subscriptions)
		{
			bool positions   = false;
			bool executions  = false;
			bool orders      = false;
			bool accounts    = false;

			if (!string.IsNullOrEmpty (subscriptions))
			{
				string[] optionsArray = subscriptions.Split (',');
				foreach (string option in optionsArray)
				{
					switch (option.Trim().ToLower())
					{
						case "positions":     positions   = true; break;
						case "executions":    executions  = true; break;
						case "orders":        orders      = true; break;
						case "accounts":      accounts    = true; break;
					}
				}
			}
			else
			{
				// A null or empty list leaves every flag false, so nothing is subscribed.
				positions   = false;
				executions  = false;
				orders      = false;
				accounts    = false;
			}

			foreach (var account in Account.All)
			{
				if (positions)     { account.PositionUpdate        += OnPositionUpdate; }
				if (executions)    { account.ExecutionUpdate       += OnExecutionUpdate; }
				if (orders)        { account.OrderUpdate           += OnOrderUpdate; }
				if (accounts)      { account.AccountItemUpdate     += OnAccountItemUpdate; }
			}

			// AccountStatusUpdate is a static event on Account, so it is attached once per call
			// rather than once per account, and only when "accounts" was requested.
			if (accounts)  { Account.AccountStatusUpdate          += OnAccountStatusUpdate; }
		}
	}
}
