/*
 * Turns JSON command objects into trading actions on the platform's accounts: placing, flattening,
 * reversing, cancelling, cancel-replacing and changing orders. Each public handler returns a
 * JObject that carries "orderId" or "orderIds" on success and "error" on failure, and it catches
 * every exception into that "error" field rather than throwing. The handlers resolve names through
 * FindAccountByName, Instrument.GetInstrument and FindOrder. FlatPlace, ReversePosition and
 * CancelReplace first flatten or cancel, then pass their own args on to PlaceOrder, so each of
 * them accepts PlaceOrder's fields. Shared account collections are locked while they are read or
 * acted on.
 */
#region Using declarations
using System;
using System.Net.Http;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.Gui;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
	/// <summary>
	/// Represents a FenveTec client.
	/// </summary>
	/// <remarks>
	/// Not intended for public use.
	/// </remarks>
	internal partial class FenveTecClient
	{
		/// <summary>
		/// Removes this client's handlers from every account currently in Account.All, and from the
		/// static AccountStatusUpdate event. The -= operator does nothing for a handler that was
		/// never attached, so calling this twice does no harm.
		/// </summary>
		private void UnsubscribeFromEvents()
		{
			foreach (Account account in Account.All)
			{
				account.PositionUpdate -= OnPositionUpdate;
				account.ExecutionUpdate -= OnExecutionUpdate;
				account.OrderUpdate -= OnOrderUpdate;
				account.AccountItemUpdate -= OnAccountItemUpdate;
			}
			Account.AccountStatusUpdate -= OnAccountStatusUpdate;
		}

		/// <summary>
		/// Converts a date and time to Unix epoch time.
		/// </summary>
		/// <returns>Unix epoch time in milliseconds.</returns>
		private static long GetUnixEpochTime(DateTime dateTime)
		{
	        // For a DateTime of Local or Unspecified kind, the constructor applies the machine's
	        // local offset. For Utc kind it uses offset zero. The result is therefore only correct
	        // when the Kind matches what the caller means.
	        DateTimeOffset offset = new DateTimeOffset(dateTime);
	        return offset.ToUnixTimeMilliseconds();
		}
		/// <summary>
		/// Returns the most recent 18:00 US Eastern boundary as epoch milliseconds. For example, at
		/// 14:00 Eastern the result is 18:00 of the previous Eastern day, and at 19:30 it is 18:00
		/// of the same day.
		/// </summary>
		private long SessionStartEpochTime()
		{
	        DateTime nowUtc = DateTime.UtcNow;
	        // The Windows zone ID "Eastern Standard Time" covers both EST and EDT, so the 18:00
	        // boundary follows daylight saving time.
	        TimeZoneInfo easternTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
	        DateTime nowEastern = TimeZoneInfo.ConvertTimeFromUtc(nowUtc, easternTimeZone);
	        // This value is built with Unspecified kind, which ConvertTimeToUtc below reads as
	        // wall-clock time in easternTimeZone.
	        DateTime todayStartEastern = new DateTime(nowEastern.Year, nowEastern.Month, nowEastern.Day, 18, 0, 0);
	        DateTime yesterdayStartEastern = todayStartEastern.AddDays(-1);
	        DateTime selectedStartEastern = nowEastern >= todayStartEastern ?  todayStartEastern : yesterdayStartEastern;
	        // The result has Utc kind, so the DateTimeOffset below gets a zero offset and the
	        // epoch value does not depend on the machine's time zone.
	        DateTime selectedStartUtc = TimeZoneInfo.ConvertTimeToUtc(selectedStartEastern, easternTimeZone);
	        DateTimeOffset offset = new DateTimeOffset(selectedStartUtc);
	        return offset.ToUnixTimeMilliseconds();
		}

		/// <summary>
		/// Finds an account by name.
		/// </summary>
		/// <param name="accountName"></param>
		/// <returns>The <see cref="Account"/> if found, null otherwise.</returns>
		private Account FindAccountByName(string accountName)
		{
			// Holds the lock on Account.All so that the list is not modified while it is scanned.
			// The name match ignores case, and the first match wins.
			lock (Account.All)
			{
				return Account.All.FirstOrDefault(a => a.Name.Equals(accountName, StringComparison.OrdinalIgnoreCase));
			}
		}

		/// <summary>
		/// Finds the first order of any account that matches, each account's orders locked while searched.
		/// </summary>
		/// <returns>The <see cref="Order"/> if found, null otherwise.</returns>
		private Order FindOrder(Func<Order, bool> match)
		{
			// Account.All itself is not locked here. Only each account's Orders collection is
			// locked, and only for the duration of its own scan.
			foreach (Account account in Account.All)
			{
				lock (account.Orders)
				{
					Order order = account.Orders.FirstOrDefault(match);
					if (order != null)
					{
						return order;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Places an order.
		/// </summary>
		/// <param name="args">JSON-formatted order parameters.</param>
		/// <returns>A JSON-formatted response including order ID and any errors encountered.</returns>
		public JObject PlaceOrder(JObject args)
		{
			JObject response = new JObject();
			try
			{
				if (args == null)
				{
					response["error"] = "Cannot place order, args is null";
					return response;
				}
				// Check if file interface order
				if ((args.ContainsKey("orderId") || args.ContainsKey("strategyId")) && args.ContainsKey("command"))
				{
					WriteOrderInstructionFile(args);
					return response;
				}

				if (!args.ContainsKey("account") || !args.ContainsKey("instrument") ||
				!args.ContainsKey("action") || !args.ContainsKey("orderType") ||
				!args.ContainsKey("quantity") || !args.ContainsKey("timeInForce"))
				{
					response["error"] = "args missing one or more required fields";
					return response;
				}
				string accountName = args["account"].ToString();
				string instrumentName = args["instrument"].ToString();
				string actionString = args["action"].ToString();
				string orderTypeString = args["orderType"].ToString();
				// Convert throws on non-numeric text, and the catch block below turns that into an
				// "error" response.
				int quantity = Convert.ToInt32(args["quantity"]);
				string timeInForceString = args["timeInForce"].ToString();
				// An omitted stop or limit price is sent as 0. Order types that do not use that
				// price ignore it.
				double stopPrice = args.ContainsKey("stopPrice") ? Convert.ToDouble(args["stopPrice"]) : 0;
				double limitPrice = args.ContainsKey("limitPrice") ? Convert.ToDouble(args["limitPrice"]) : 0;
				string ocoId = args.ContainsKey("ocoId") ? args["ocoId"]?.ToString() : null;
				string strategy = args.ContainsKey("strategy") ? args["strategy"]?.ToString() : null;

				Account account = FindAccountByName(accountName);
				if (account == null)
				{
					response["error"] = $"Account '{accountName}' not found";
					return response;
				}
				// Checks run in this order: the account exists, the account connection is up, the
				// price feed is up, then the instrument and the three enum strings. The first
				// failing check decides the error message.
				if (account.Connection == null || account.Connection.Status != ConnectionStatus.Connected)
				{
					response["error"] = $"Account '{accountName}' is not connected";
					return response;
				}
				if (account.Connection.PriceStatus != ConnectionStatus.Connected)
				{
					response["error"] = $"Data feed for account '{accountName}' is not connected";
					return response;
				}
				Instrument instrument = Instrument.GetInstrument(instrumentName);
				if (instrument == null)
				{
					response["error"] = $"Instrument '{instrumentName}' not found";
					return response;
				}
				// Parsing ignores case, so "buy", "Buy" and "BUY" all produce OrderAction.Buy. The
				// same holds for the order type and the time in force.
				if (!Enum.TryParse(actionString, true, out OrderAction action))
				{
					response["error"] = $"Invalid order action: {actionString}";
					return response;
				}
				if (!Enum.TryParse(orderTypeString, true, out OrderType orderType))
				{
					response["error"] = $"Invalid order type: {orderTypeString}";
					return response;
				}
				if (!Enum.TryParse(timeInForceString, true, out TimeInForce timeInForce))
				{
					response["error"] = $"Invalid time in force: {timeInForceString}";
					return response;
				}

				// When a strategy name is given, the order is named "Entry" and is handed to that
				// ATM strategy instead of being submitted directly. Globals.MaxDate is passed as
				// the order's time argument.
				Order order = account.CreateOrder(instrument, action, orderType, OrderEntry.Automated, timeInForce, quantity,
					limitPrice, stopPrice, ocoId, strategy != null ? "Entry" : null, Globals.MaxDate, null);
				if (order == null)
				{
					response["error"] = "Failed to create order";
					return response;
				}
				// Account.Positions is locked around both kinds of submission, so position reads
				// elsewhere in this file that take the same lock do not interleave with it.
				lock (account.Positions)
				{
					if (strategy != null)
					{
						AtmStrategy.StartAtmStrategy(strategy, order);
					}
					else
					{
						account.Submit(new[] { order });
					}
				}
				// OrderId is read right after submission. Its value at that point comes from the
				// platform.
				response["orderId"] = order.OrderId;
			}
			catch (System.Exception ex)
			{
				response["error"] = ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}

			return response;
		}

		/// <summary>
		/// Flattens any existing position in the instrument, then places the order described by
		/// args. There are no up-front key checks here. If "account" or "instrument" is missing,
		/// the indexer returns null, ToString throws, and the catch block reports the error.
		/// </summary>
		public JObject FlatPlace(JObject args)
		{
			JObject response = new JObject();
			try
			{
				string accountName = args["account"].ToString();
				string instrumentName = args["instrument"].ToString();

				Account account = FindAccountByName(accountName);
				if (account == null)
				{
					response["error"] = "Account '" + accountName + "' not found";
					return response;
				}
				Instrument instrument = Instrument.GetInstrument(instrumentName);
				if (instrument == null)
				{
					response["error"] = "Instrument '" + instrumentName + "' not found";
					return response;
				}
				lock (account.Positions)
				{
					// Flatten is only called when the account lists a position entry for this
					// exact Instrument object. PlaceOrder then runs straight after the Flatten
					// call returns.
					if (account.Positions.FirstOrDefault(p => p.Instrument == instrument) != null)
					{
						account.Flatten(new[] { instrument });
					}
				}
				// The same args are passed on, so all of PlaceOrder's required fields and
				// validation apply unchanged.
				return PlaceOrder(args);
			}
			catch (System.Exception ex)
			{
				response["error"] = ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}

			return response;
		}

		/// <summary>
		/// Reverses a position.
		/// </summary>
		/// <param name="args"></param>
		/// <returns>
		/// JSON-formatted response, including the order ID for the entry order and any errors encountered.
		/// </returns>
		/// <remarks>
		/// Flattens the position, then reverses by entering a position in the opposite direction
		/// as the original position.
		/// </remarks>
		public JObject Reverse(JObject args)
		{
			JObject response = new JObject();
			try
			{
				if (args == null || !args.ContainsKey("account") || !args.ContainsKey("instrument"))
				{
					response["error"] = "'account' and 'instrument' are required";
					return response;
				}
				string accountName = args["account"].ToString();
				string instrumentName = args["instrument"].ToString();

				Account account = FindAccountByName(accountName);
				if (account == null)
				{
					response["error"] = "Account '" + accountName + "' not found";
					return response;
				}
				Instrument instrument = Instrument.GetInstrument(instrumentName);
				if (instrument == null)
				{
					response["error"] = "Instrument '" + instrumentName + "' not found";
					return response;
				}
				// The position is read under the lock, but its Quantity and MarketPosition are
				// read after the lock has been released.
				Position position;
				lock (account.Positions)
				{
					position = account.Positions.FirstOrDefault(p => p.Instrument == instrument);
				}
				if (position == null)
				{
					response["error"] = "No position found for instrument " + instrumentName + " in account '" + accountName + "'";
					return response;
				}
				if (position.Quantity == 0)
				{
					response["error"] = "Position quantity is 0 for instrument " + instrumentName + " in account '" + accountName + "'. Cannot reverse flat position.";
					return response;
				}
				// Picks the opposite side for the same quantity. For example, a position that is
				// long 3 becomes a Sell of 3 at market with DAY time in force. ReversePosition
				// flattens first, so the result is a new short of 3 rather than a plain close.
				OrderAction action = position.MarketPosition == MarketPosition.Long ? OrderAction.Sell : OrderAction.Buy;
				JObject revArgs = new JObject
				{
					{ "account", accountName },
					{ "instrument", instrumentName },
					{ "action", action.ToString() },
					{ "orderType", "MARKET" },
					{ "quantity", position.Quantity },
					{ "timeInForce", "DAY" },
				};
				return ReversePosition(revArgs);
			}
			catch (System.Exception ex)
			{
				response["error"] = ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}

			return response;
		}

		/// <summary>
		/// Flattens the instrument's position and then calls PlaceOrder with the same args. Unlike
		/// FlatPlace, it returns an error when the account has no position entry for the
		/// instrument.
		/// </summary>
		public JObject ReversePosition(JObject args)
		{
			JObject response = new JObject();
			try
			{
				string accountName = args["account"].ToString();
				string instrumentName = args["instrument"].ToString();

				Account account = FindAccountByName(accountName);
				if (account == null)
				{
					response["error"] = "Account '" + accountName + "' not found";
					return response;
				}
				Instrument instrument = Instrument.GetInstrument(instrumentName);
				if (instrument == null)
				{
					response["error"] = "Instrument '" + instrumentName + "' not found";
					return response;
				}
				lock (account.Positions)
				{
					if (account.Positions.FirstOrDefault(p => p.Instrument == instrument) == null)
					{
						response["error"] = "No position found for instrument " + instrumentName + " in account '" + accountName + "'";
						return response;
					}
					account.Flatten(new[] { instrument });
				}
				return PlaceOrder(args);
			}
			catch (System.Exception ex)
			{
				response["error"] = ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}

			return response;
		}

		/// <summary>
		/// Cancels an order.
		/// </summary>
		/// <param name="args">JSON-formatted order parameters.</param>
		/// <returns>A JSON-formatted response including order ID and any errors encountered.</returns>
		public JObject Cancel(JObject args)
		{
			JObject response = new JObject();
			try
			{
				if (args == null || !args.ContainsKey("orderId"))
				{
					response["error"] = "'orderId' is required";
					return response;
				}
				string orderId = args["orderId"].ToString();
				// Extract strategyId if provided
				string strategyId = args.ContainsKey("strategyId") ? args["strategyId"].ToString() : null;
				Order order = null;

				// If strategyId is provided, find the specific strategy
				if (!string.IsNullOrEmpty(strategyId))
				{
					foreach (Account account in Account.All)
					{
						lock (account.Strategies)
						{
							foreach (StrategyBase strategy in account.Strategies)
							{
								if (strategy.Id.ToString() == strategyId)
								{
									order = strategy.Orders.FirstOrDefault(o => o.Name == orderId || o.OrderId == orderId);
									// The inner break fires only on a non-terminal match. If the
									// match is terminal, the search goes on and a later match may
									// overwrite it. A terminal order left in `order` is rejected
									// by the check below.
									if (order != null && !Order.IsTerminalState(order.OrderState))
									{
										break;
									}
								}
							}
						}
						if (order != null && !Order.IsTerminalState(order.OrderState))
						{
							break;
						}
					}
				}
				else
				{
					// No strategyId provided, search all accounts
					order = FindOrder(o => o.OrderId == orderId && !Order.IsTerminalState(o.OrderState));
				}
				if (order != null && !Order.IsTerminalState(order.OrderState))
				{
					Account orderAccount = order.Account;
					// The order is cancelled under the lock of its own account's Orders, which may
					// not be the account the search started from.
					lock (orderAccount.Orders)
					{
						orderAccount.Cancel(new[] { order });
					}
					// This echoes the requested identifier back. When strategyId was used, that
					// identifier may be the order's Name rather than its OrderId.
					response["orderId"] = orderId;
				}
				else
				{
					response["error"] = $"Order {orderId} not found, in terminal state, or doesn't match strategy {strategyId}";
				}
			}
			catch (System.Exception ex)
			{
				response["error"] = ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}

			return response;
		}

		public JObject CancelOrders(JObject args)
		{
			JObject response = new JObject();
			JArray orderIds = new JArray();
			try
			{
				string accountName = args["account"].ToString();
				// Without "instrument", every order on the account is a candidate. With it, the
				// name must match Instrument.FullName exactly, including case.
				string instrumentName = args.ContainsKey("instrument") ? args["instrument"].ToString() : null;

				Account account = FindAccountByName(accountName);
				if (account == null)
				{
					response["error"] = $"Account '{accountName}' not found";
					return response;
				}
				lock (account.Orders)
				{
					List<Order> orders = string.IsNullOrEmpty(instrumentName) ? account.Orders.ToList() : account.Orders.Where(o => o.Instrument.FullName == instrumentName).ToList();
					if (orders.Any())
					{
						// Filled, cancelled and rejected orders are excluded. If none remain,
						// Cancel receives an empty array and the response has an empty "orderIds".
						List<Order> cancelableOrders = orders.Where(o => !Order.IsTerminalState(o.OrderState)).ToList();

						foreach (Order order in cancelableOrders)
						{
							orderIds.Add(order.OrderId);
						}
						account.Cancel(cancelableOrders.ToArray());
					}
				}
				// "orderIds" lists the orders Cancel was called for. It does not confirm that they
				// were actually cancelled.
				response["orderIds"] = orderIds;
			}
			catch (System.Exception ex)
			{
				response["error"] = ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}

			return response;
		}

		/// <summary>
		/// Cancels every non-terminal order on every account in Account.All, one account at a time,
		/// each under its own Orders lock. The returned IDs are collected across all accounts.
		/// </summary>
		public JObject CancelAllOrders(JObject args)
		{
			JObject response = new JObject();
			JArray orderIds = new JArray();
			try
			{
				foreach (Account account in Account.All)
				{
					lock (account.Orders)
					{
						List<Order> cancelableOrders = account.Orders.Where(o => !Order.IsTerminalState(o.OrderState)).ToList();

						if (cancelableOrders.Any())
						{
							foreach (Order order in cancelableOrders)
							{
								orderIds.Add(order.OrderId);
							}
							account.Cancel(cancelableOrders.ToArray());
						}
					}
				}
				response["orderIds"] = orderIds;
			}
			catch (System.Exception ex)
			{
				response["error"] = ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}

			return response;
		}

		/// <summary>
		/// Cancels and replaces an order.
		/// </summary>
		/// <param name="args">JSON-formatted order parameters.</param>
		/// <returns>A JSON-formatted response including order ID and any errors encountered.</returns>
		public JObject CancelReplace(JObject args)
		{
			JObject response = new JObject();
			try
			{
				if (args == null)
				{
					response["error"] = "Cannot cancel and replace order, args is null";
					return response;
				}
				// Requires "orderId" in addition to all of PlaceOrder's required fields, because
				// the same args later describe the replacement order.
				if (!args.ContainsKey("account") || !args.ContainsKey("instrument") ||
				!args.ContainsKey("action") || !args.ContainsKey("orderType") ||
				!args.ContainsKey("quantity") || !args.ContainsKey("timeInForce") ||
				!args.ContainsKey("orderId"))
				{
					response["error"] = "args is missing one or more required fields";
					return response;
				}
				string accountName = args["account"].ToString();
				string orderId = args["orderId"].ToString();

				Account account = FindAccountByName(accountName);
				if (account == null)
				{
					response["error"] = $"Account '{accountName}' not found";
					return response;
				}
				lock (account.Orders)
				{
					// Only the named account is searched. A terminal order with a matching ID
					// counts as not found.
					Order order = account.Orders.FirstOrDefault(o => o.OrderId == orderId && !Order.IsTerminalState(o.OrderState));
					if (order == null)
					{
						response["error"] = $"Order '{orderId}' not found";
						return response;
					}
					account.Cancel(new[] { order });
				}
				// The replacement is placed right after Cancel is called, and "orderId" in the
				// response is the new order's ID. Because args always holds "orderId" here, also
				// sending "command" sends PlaceOrder down the instruction-file path instead.
				return PlaceOrder(args);
			}
			catch (System.Exception ex)
			{
				response["error"] = ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}

			return response;
		}

		/// <summary>
		/// Edits the price or quantity of a live order and submits the change. It finds the order
		/// the same way Cancel does, but the terminal-state check happens only after the search is
		/// done.
		/// </summary>
		public JObject Change(JObject args)
		{
			JObject response = new JObject();
			try
			{
				if (args == null || !args.ContainsKey("orderId"))
				{
					response["error"] = "'orderId' is required";
					return response;
				}

				string orderId = args["orderId"].ToString();
				// Extract optional parameters
				double? limitPrice = args.ContainsKey("limitPrice") ? Convert.ToDouble(args["limitPrice"]) : (double?)null;
				double? stopPrice = args.ContainsKey("stopPrice") ? Convert.ToDouble(args["stopPrice"]) : (double?)null;
				int? quantity = args.ContainsKey("quantity") ? Convert.ToInt32(args["quantity"]) : (int?)null;
				// Extract strategyId if provided
				string strategyId = args.ContainsKey("strategyId") ? args["strategyId"].ToString() : null;

				Order order = null;

				// If strategyId is provided, find the specific strategy
				if (!string.IsNullOrEmpty(strategyId))
				{
					foreach (Account account in Account.All)
					{
						lock (account.Strategies)
						{
							foreach (StrategyBase strategy in account.Strategies)
							{
								if (strategy.Id.ToString() == strategyId)
								{
									// This search ignores order state. The first Name or OrderId
									// match within the strategy is kept, even if that order is
									// terminal.
									order = strategy.Orders.FirstOrDefault(o => o.Name == orderId || o.OrderId == orderId);
									if (order != null)
									{
										break;
									}
								}
							}
						}
						if (order != null)
						{
							break;
						}
					}
				}
				else
				{
					// No strategyId provided, search all accounts
					order = FindOrder(o => o.OrderId == orderId);
				}

				// Validate order exists and is in a changeable state
				if (order == null)
				{
					// The message checks strategyId for null, so an empty strategyId, which used
					// the plain search, still gets the message that names the strategy.
					response["error"] = strategyId != null ? $"Order with ID '{orderId}' and strategy ID '{strategyId}' not found" : $"Order with ID '{orderId}' not found";
					return response;
				}

				if (Order.IsTerminalState(order.OrderState))
				{
					response["error"] = $"Order with ID '{orderId}' is in a terminal state and cannot be changed";
					return response;
				}

				// Update properties only if provided and applicable to the order type
				if (limitPrice.HasValue)
				{
					// Only set LimitPrice for Limit or StopLimit orders
					if (order.OrderType == OrderType.Limit || order.OrderType == OrderType.StopLimit)
					{
						order.LimitPriceChanged = limitPrice.Value;
					}
				}

				if (stopPrice.HasValue)
				{
					// Only set StopPrice for StopMarket or StopLimit orders
					if (order.OrderType == OrderType.StopMarket || order.OrderType == OrderType.StopLimit)
					{
						order.StopPriceChanged = stopPrice.Value;
					}
				}

				// A quantity of 0 or less is ignored and the current quantity is kept.
				if (quantity.HasValue && quantity.Value > 0)
				{
					order.QuantityChanged = quantity.Value;
				}

				// Submit the change to NinjaTrader
				lock (order.Account.Orders)
				{
					// Change is called even when nothing was updated above. "orderId" reports the
					// order's platform ID, whatever identifier was sent.
					order.Account.Change(new[] { order });
					response["orderId"] = order.OrderId;
				}
			}
			catch (System.Exception ex)
			{
				response["error"] = ex.Message;
				LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
			}
			return response;
		}
	}
}
