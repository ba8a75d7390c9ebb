/*
 * Checks the order commands against the fixture: placing, with or without an ATM strategy or as a
 * raw instruction file, flattening before placing, reversing, cancelling, replacing and changing.
 * Each test looks at the host's Order objects and positions as well as the JSON answer, and checks
 * that a refused command places nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using Xunit;

namespace FenveTec.Tests
{
	public class OrderCommandTests : HostTests
	{
		[Fact]
		public void PlaceOrderSubmitsTheOrderToTheAccount()
		{
			// Action, order type and time in force are given in lower case and still parse;
			// without a strategy name no strategy is started.
			var order = Place(Args(new { account = "Sim101", instrument = "ES 03-27", action = "sell", orderType = "limit", quantity = 3, timeInForce = "gtc", limitPrice = 5020.5 }));

			Assert.Same(sim101, order.Account);
			Assert.Equal(OrderState.Working, order.OrderState);
			Assert.Equal(OrderAction.Sell, order.OrderAction);
			Assert.Equal(OrderType.Limit, order.OrderType);
			Assert.Equal(TimeInForce.Gtc, order.TimeInForce);
			Assert.Equal(3, order.Quantity);
			Assert.Equal(5020.5, order.LimitPrice);
			Assert.Empty(sim101.Strategies);
		}

		[Fact]
		public void PlaceOrderWithAStrategyStartsTheAtmStrategy()
		{
			var args = MarketOrder();
			args["strategy"] = "Scalp";
			// With a strategy name the order goes through the ATM strategy, is named 'Entry' and
			// is that strategy's only order.
			var order = Place(args);

			var strategy = Assert.Single(sim101.Strategies);
			Assert.Equal("Scalp", strategy.Name);
			Assert.Same(order, Assert.Single(strategy.Orders));
			Assert.Equal("Entry", order.Name);
			Assert.Equal(OrderState.Working, order.OrderState);
		}

		[Fact]
		public void PlaceOrderWithACommandWritesAnOrderInstructionFile()
		{
			// A fresh temp folder as the user folder, with its incoming subfolder, so only this
			// test's file can match oif_*.txt.
			Globals.UserDataDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			var incoming = Directory.CreateDirectory(Path.Combine(Globals.UserDataDir, "incoming"));

			var result = client.PlaceOrder(Args(new { orderId = "A1", command = "PLACE;Sim101;ES 03-27;BUY;1;MARKET;;;DAY;;;;" }));

			// With a command the answer is an empty object and no Order is made; the command text
			// itself is what lands in the file.
			Assert.Empty(result);
			Assert.Empty(sim101.Orders);
			string written = null;
			// The file may appear after the call returns, so the test polls up to 100 times, 20 ms
			// apart, about two seconds in all.
			for (int i = 0; i < 100 && string.IsNullOrEmpty(written); i++, Thread.Sleep(20))
				written = incoming.GetFiles("oif_*.txt").Select(f => File.ReadAllText(f.FullName)).SingleOrDefault();
			Assert.Equal("PLACE;Sim101;ES 03-27;BUY;1;MARKET;;;DAY;;;;", written);
		}

		[Fact]
		public void PlaceOrderChecksItsArgsAccountAndInstrument()
		{
			// Each bad input gives its own error text, and none of them leaves an order on the
			// account.
			Assert.Equal("Cannot place order, args is null", (string)client.PlaceOrder(null)["error"]);
			Assert.Equal("args missing one or more required fields", (string)client.PlaceOrder(Args(new { account = "Sim101" }))["error"]);
			Assert.Equal("Account 'Nobody' not found", (string)client.PlaceOrder(MarketOrder("Nobody"))["error"]);
			Assert.Equal("Account 'Sim102' is not connected", (string)client.PlaceOrder(MarketOrder("Sim102"))["error"]);

			var args = MarketOrder();
			args["instrument"] = "NQ 03-27";
			Assert.Equal("Instrument 'NQ 03-27' not found", (string)client.PlaceOrder(args)["error"]);
			Assert.Equal("Invalid order action: Hold", (string)client.PlaceOrder(MarketOrder(action: "Hold"))["error"]);
			args = MarketOrder();
			args["orderType"] = "Iceberg";
			Assert.Equal("Invalid order type: Iceberg", (string)client.PlaceOrder(args)["error"]);

			// Sim101 stays connected but its price feed drops, an error of its own, separate from
			// Sim102's disconnected account.
			sim101.Connection.PriceStatus = ConnectionStatus.Disconnected;
			Assert.Equal("Data feed for account 'Sim101' is not connected", (string)client.PlaceOrder(MarketOrder())["error"]);
			Assert.Empty(sim101.Orders);
		}

		[Fact]
		public void FlatPlaceFlattensThenPlaces()
		{
			// The Sell 1 is placed only after the long 2 is closed, so no position is left and the
			// new order is working.
			var order = OrderOf(client.FlatPlace(MarketOrder(action: "Sell", quantity: 1)));

			Assert.Empty(sim101.Positions);
			Assert.Equal(OrderAction.Sell, order.OrderAction);
			Assert.Equal(OrderState.Working, order.OrderState);
		}

		[Fact]
		public void ReverseFlattensAndEntersTheOtherWay()
		{
			// Reversing the long 2 closes it and enters a market sell for the same quantity, 2.
			var order = OrderOf(client.Reverse(Args(new { account = "Sim101", instrument = "ES 03-27" })));

			Assert.Empty(sim101.Positions);
			Assert.Equal(OrderAction.Sell, order.OrderAction);
			Assert.Equal(OrderType.Market, order.OrderType);
			Assert.Equal(2, order.Quantity);
		}

		[Fact]
		public void ReverseNeedsAnOpenPosition()
		{
			Assert.Equal("'account' and 'instrument' are required", (string)client.Reverse(Args(new { account = "Sim101" }))["error"]);
			Assert.Equal("No position found for instrument ES 03-27 in account 'Sim102'", (string)client.Reverse(Args(new { account = "Sim102", instrument = "ES 03-27" }))["error"]);
			// ReversePosition takes full order args yet gives the same error for an account
			// without the position.
			Assert.Equal("No position found for instrument ES 03-27 in account 'Sim102'", (string)client.ReversePosition(MarketOrder("Sim102"))["error"]);
			// A position whose quantity is 0 is still refused, and none of these calls leaves an
			// order.
			sim101.Positions[0].Quantity = 0;
			Assert.StartsWith("Position quantity is 0", (string)client.Reverse(Args(new { account = "Sim101", instrument = "ES 03-27" }))["error"]);
			Assert.Empty(sim101.Orders);
		}

		[Fact]
		public void CancelCancelsOneWorkingOrder()
		{
			var order = Place(MarketOrder());
			var other = Place(MarketOrder());

			Assert.Equal(order.OrderId, (string)client.Cancel(Args(new { orderId = order.OrderId }))["orderId"]);
			Assert.Equal(OrderState.Cancelled, order.OrderState);
			Assert.Equal(OrderState.Working, other.OrderState);

			// Once cancelled, the order is no longer found for a second cancel.
			Assert.StartsWith($"Order {order.OrderId} not found", (string)client.Cancel(Args(new { orderId = order.OrderId }))["error"]);
			Assert.Equal("'orderId' is required", (string)client.Cancel(Args(new { }))["error"]);
		}

		[Fact]
		public void CancelFindsAnOrderOfAStrategyByName()
		{
			var args = MarketOrder();
			args["strategy"] = "Scalp";
			var order = Place(args);
			var strategyId = sim101.Strategies[0].Id.ToString();

			// With a strategyId the orderId is matched as an order name within that strategy; an
			// unknown strategy gives an error and cancels nothing.
			Assert.NotNull(client.Cancel(Args(new { orderId = "Entry", strategyId = "999" }))["error"]);
			Assert.Equal(OrderState.Working, order.OrderState);
			Assert.Equal("Entry", (string)client.Cancel(Args(new { orderId = "Entry", strategyId }))["orderId"]);
			Assert.Equal(OrderState.Cancelled, order.OrderState);
		}

		[Fact]
		public void CancelOrdersCancelsTheAccountsWorkingOrders()
		{
			var first = Place(MarketOrder());
			var second = Place(MarketOrder());
			// The second order is marked Filled by hand and Sim102 is connected so it can take an
			// order; only Sim101's first and third come back, in placement order.
			second.OrderState = OrderState.Filled;
			var third = Place(MarketOrder());
			sim102.Connection.Status = ConnectionStatus.Connected;
			sim102.Connection.PriceStatus = ConnectionStatus.Connected;
			var elsewhere = Place(MarketOrder("Sim102"));

			var ids = client.CancelOrders(Args(new { account = "Sim101" }))["orderIds"].ToObject<string[]>();

			Assert.Equal(new[] { first.OrderId, third.OrderId }, ids);
			Assert.Equal(OrderState.Filled, second.OrderState);
			Assert.Equal(OrderState.Cancelled, third.OrderState);
			Assert.Equal(OrderState.Working, elsewhere.OrderState);
			Assert.Equal("Account 'Nobody' not found", (string)client.CancelOrders(Args(new { account = "Nobody" }))["error"]);
		}

		[Fact]
		public void CancelAllOrdersCancelsEveryAccountsOrders()
		{
			var first = Place(MarketOrder());
			sim102.Connection.Status = ConnectionStatus.Connected;
			sim102.Connection.PriceStatus = ConnectionStatus.Connected;
			var second = Place(MarketOrder("Sim102"));

			// With no account named, working orders on every account are cancelled, here one on
			// each.
			var ids = client.CancelAllOrders(Args(new { }))["orderIds"].ToObject<string[]>();

			Assert.Equal(new[] { first.OrderId, second.OrderId }, ids);
			Assert.Equal(OrderState.Cancelled, first.OrderState);
			Assert.Equal(OrderState.Cancelled, second.OrderState);
		}

		[Fact]
		public void CancelReplaceCancelsAndPlacesANewOrder()
		{
			var old = Place(MarketOrder());
			var args = MarketOrder(quantity: 4);
			args["orderId"] = old.OrderId;

			// The old order is cancelled and a new one with its own id and quantity 4 is placed;
			// repeating with the same old id then fails, and args without orderId are refused.
			var replacement = OrderOf(client.CancelReplace(args));

			Assert.Equal(OrderState.Cancelled, old.OrderState);
			Assert.NotEqual(old.OrderId, replacement.OrderId);
			Assert.Equal(4, replacement.Quantity);
			Assert.Equal($"Order '{old.OrderId}' not found", (string)client.CancelReplace(args)["error"]);
			Assert.Equal("args is missing one or more required fields", (string)client.CancelReplace(MarketOrder())["error"]);
		}

		[Fact]
		public void ChangeAppliesWhatFitsTheOrderType()
		{
			var args = MarketOrder();
			args["orderType"] = "Limit";
			args["limitPrice"] = 4990;
			var order = Place(args);

			// On a limit order the new limit price and quantity apply while the stop price is
			// ignored and stays 0.
			var result = client.Change(Args(new { orderId = order.OrderId, limitPrice = 4995.5, stopPrice = 4980, quantity = 2 }));

			Assert.Equal(order.OrderId, (string)result["orderId"]);
			Assert.Equal(4995.5, order.LimitPrice);
			Assert.Equal(0, order.StopPrice);
			Assert.Equal(2, order.Quantity);

			// Once Filled the order is terminal and no change is accepted.
			order.OrderState = OrderState.Filled;
			Assert.Equal($"Order with ID '{order.OrderId}' is in a terminal state and cannot be changed", (string)client.Change(Args(new { orderId = order.OrderId, quantity = 1 }))["error"]);
			Assert.Equal("Order with ID 'X' not found", (string)client.Change(Args(new { orderId = "X" }))["error"]);
		}
	}
}
