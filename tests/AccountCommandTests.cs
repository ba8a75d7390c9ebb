/*
 * Runs the account commands against the HostTests fixture and checks both the JSON each command
 * returns and the host objects it changes, such as positions removed, orders cancelled and
 * strategies ended. Most tests also check the error text for a missing argument or an unknown
 * account, instrument, order, strategy or execution. Money values follow from the fixture's long 2
 * ES at 5000, last 5010, point value 50.
 */
using System;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;
using Xunit;

namespace FenveTec.Tests
{
	public class AccountCommandTests : HostTests
	{
		/// <summary>
		/// A one-contract ES fill on Sim101 with commission 2, so the tests below vary only side,
		/// price, time and execution id.
		/// </summary>
		private Execution Fill(MarketPosition side, double price, DateTime time, string id) =>
			new Execution { ExecutionId = id, Account = sim101, Instrument = es, MarketPosition = side, Price = price, Quantity = 1, Commission = 2, Time = time };

		[Fact]
		public void ClosePositionFlattensTheInstrument()
		{
			// The expected unrealized 1000 is (5010 - 5000) * 2 contracts * point value 50.
			var result = client.ClosePosition(Args(new { account = "Sim101", instrument = "ES 03-27" }));

			Assert.Equal("ES 03-27", (string)result["closedPositions"][0]["instrument"]);
			Assert.Equal(2, (int)result["closedPositions"][0]["quantity"]);
			Assert.Equal(1000, (double)result["closedPositions"][0]["unrealizedProfitLoss"]);
			// Closing removes the position, so the repeated call finds nothing to close; 'NQ'
			// alone matches no instrument's full name.
			Assert.Empty(sim101.Positions);
			Assert.Equal("No positions found for instrument 'ES 03-27'", (string)client.ClosePosition(Args(new { account = "Sim101", instrument = "ES 03-27" }))["error"]);
			Assert.Equal("Instrument 'NQ' not found", (string)client.ClosePosition(Args(new { account = "Sim101", instrument = "NQ" }))["error"]);
		}

		[Fact]
		public void CloseStrategyClosesTheStrategyWithThatId()
		{
			// The strategy is added straight to disconnected Sim102 without any order, and the
			// command is still expected to find it by id alone.
			var strategy = new StrategyBase { Name = "Swing" };
			sim102.Strategies.Add(strategy);

			// '-1' matches no strategy, and the failed call must leave this one running.
			Assert.Equal("Strategy '-1' not found", (string)client.CloseStrategy(Args(new { strategyId = "-1" }))["error"]);
			Assert.False(strategy.IsTerminal);
			Assert.Equal(strategy.Id.ToString(), (string)client.CloseStrategy(Args(new { strategyId = strategy.Id.ToString() }))["strategyId"]);
			Assert.True(strategy.IsTerminal);
		}

		[Fact]
		public void FlattenClosesTheAccountsPositions()
		{
			// NQ shares the ES master instrument and market data, so its short 1 at 5020 against
			// last 5010 is worth (5020 - 5010) * 1 * 50 = 500.
			var nq = new Instrument { FullName = "NQ 03-27", MasterInstrument = es.MasterInstrument, MarketData = es.MarketData };
			Instrument.All.Add(nq);
			sim101.Positions.Add(new Position { Account = sim101, Instrument = nq, MarketPosition = MarketPosition.Short, Quantity = 1, AveragePrice = 5020 });

			var one = client.Flatten(Args(new { account = "Sim101", instrument = "NQ 03-27" }));
			Assert.Equal("NQ 03-27", (string)Assert.Single(one["closedPositions"])["instrument"]);
			Assert.Equal(500, (double)one["closedPositions"][0]["unrealizedProfitLoss"]);
			Assert.Same(es, Assert.Single(sim101.Positions).Instrument);

			// With no instrument named, every remaining position of the account closes, here only
			// the ES one.
			var all = client.Flatten(Args(new { account = "Sim101" }));
			Assert.Equal("ES 03-27", (string)Assert.Single(all["closedPositions"])["instrument"]);
			Assert.Empty(sim101.Positions);
			Assert.Equal("'account' is required", (string)client.Flatten(Args(new { }))["error"]);
		}

		[Fact]
		public void FlattenEverythingCancelsAndClosesOnEveryAccount()
		{
			// A working order on Sim101 and a short on disconnected Sim102: the order is expected
			// to be cancelled and the positions on both accounts closed, listed in the order of
			// Account.All.
			var order = Place(MarketOrder());
			sim102.Positions.Add(new Position { Account = sim102, Instrument = es, MarketPosition = MarketPosition.Short, Quantity = 1, AveragePrice = 5000 });

			var result = client.FlattenEverything(Args(new { }));

			Assert.Equal(order.OrderId, (string)Assert.Single(result["orderIds"]));
			Assert.Equal(OrderState.Cancelled, order.OrderState);
			Assert.Equal(new[] { "Sim101", "Sim102" }, result["closedPositions"].Select(p => (string)p["account"]));
			Assert.Empty(sim101.Positions);
			Assert.Empty(sim102.Positions);
		}

		[Fact]
		public void PingAnswersPong()
		{
			var result = client.Ping(Args(new { }));

			Assert.True((bool)result["pong"]);
			Assert.Equal("v1.6.0", (string)result["version"]);
		}

		[Fact]
		public void AccountsAreListedAndDescribed()
		{
			// The net liquidation set here comes back under item.netLiquidation; the lower-case
			// 'sim101' below shows account names match regardless of case.
			sim101.Items[AccountItem.NetLiquidation] = 25000;

			var list = client.ListAccounts(Args(new { }))["accounts"];
			Assert.Equal(new[] { "Sim101", "Sim102" }, list.Select(a => (string)a["name"]));

			var account = client.GetAccount(Args(new { account = "sim101" }));
			Assert.Equal(1, (int)account["id"]);
			// Sim101 is not flat because of the fixture's long ES position, and 'Live' is the name
			// in its connection's options.
			Assert.False((bool)account["isAccountFlat"]);
			Assert.Equal("Live", (string)account["connection"]);
			Assert.Equal(25000, (double)account["item"]["netLiquidation"]);
			Assert.Equal("Account 'Nobody' not found", (string)client.GetAccount(Args(new { account = "Nobody" }))["error"]);
			Assert.Equal("Account name is required", (string)client.GetAccount(Args(new { }))["error"]);
		}

		[Fact]
		public void PositionsAndOpenPositions()
		{
			var nq = new Instrument { FullName = "NQ 03-27", MasterInstrument = es.MasterInstrument, MarketData = es.MarketData };
			// A flat NQ position: ListPositions is expected to count it, while GetOpenPositions
			// leaves it out.
			sim101.Positions.Add(new Position { Account = sim101, Instrument = nq, MarketPosition = MarketPosition.Flat });

			var position = client.GetPosition(Args(new { account = "Sim101", instrument = "ES 03-27" }));
			Assert.Equal("Long", (string)position["marketPosition"]);
			Assert.Equal(5010, (double)position["marketPrice"]);
			Assert.Equal(2, client.ListPositions(Args(new { account = "Sim101" }))["positions"].Count());
			Assert.Equal("ES 03-27", (string)Assert.Single(client.GetOpenPositions(Args(new { account = "Sim101" }))["positions"])["instrument"]);
			Assert.Equal("Position for instrument 'CL 03-27' not found in account 'Sim101'", (string)client.GetPosition(Args(new { account = "Sim101", instrument = "CL 03-27" }))["error"]);
			Assert.Equal("Account 'Nobody' not found", (string)client.GetOpenPositions(Args(new { account = "Nobody" }))["error"]);
		}

		[Fact]
		public void OrdersActiveOrdersAndOrderStatus()
		{
			// Three orders: one working, one cancelled through the client, and one working whose
			// time is set an hour back.
			var working = Place(MarketOrder());
			var cancelled = Place(MarketOrder());
			client.Cancel(Args(new { orderId = cancelled.OrderId }));
			var old = Place(MarketOrder());
			old.Time = DateTime.Now.AddHours(-1);

			Assert.Equal(working.OrderId, (string)client.GetOrder(Args(new { orderId = working.OrderId }))["id"]);
			Assert.Equal("Cancelled", (string)client.GetOrderStatus(Args(new { orderId = cancelled.OrderId }))["status"]);
			// By default only active orders list, the hour-old one included; with activeOnly false
			// and lookbackTime 60 the cancelled order appears and the hour-old one drops out.
			Assert.Equal(new[] { working.OrderId, old.OrderId }, client.ListOrders(Args(new { account = "Sim101" }))["orders"].Select(o => (string)o["id"]));
			Assert.Equal(new[] { working.OrderId, old.OrderId }, client.ListActiveOrders(Args(new { account = "Sim101" }))["orders"].Select(o => (string)o["id"]));
			Assert.Equal(new[] { working.OrderId, cancelled.OrderId }, client.ListOrders(Args(new { account = "Sim101", activeOnly = false, lookbackTime = 60 }))["orders"].Select(o => (string)o["id"]));
			Assert.Equal("Order 'X' not found", (string)client.GetOrderStatus(Args(new { orderId = "X" }))["error"]);
			Assert.Equal("'account' is required", (string)client.ListActiveOrders(Args(new { }))["error"]);
		}

		[Fact]
		public void StrategiesAreListedUntilTheyEnd()
		{
			var args = MarketOrder();
			args["strategy"] = "Scalp";
			var order = Place(args);
			var strategy = sim101.Strategies[0];

			var found = client.GetStrategy(Args(new { strategyId = strategy.Id.ToString() }));
			Assert.Equal("Scalp", (string)found["name"]);
			Assert.Equal(order.OrderId, (string)Assert.Single(found["orders"]));
			Assert.Equal("Scalp", (string)client.GetOrder(Args(new { orderId = order.OrderId }))["ownerStrategy"]["name"]);
			Assert.Single(client.ListStrategies(Args(new { account = "Sim101" }))["strategies"]);

			// Once ended the strategy no longer lists, so listing skips ended strategies.
			strategy.CloseStrategy("Close");
			Assert.Empty(client.ListStrategies(Args(new { account = "Sim101" }))["strategies"]);
			Assert.Equal("Strategy '-1' not found", (string)client.GetStrategy(Args(new { strategyId = "-1" }))["error"]);
		}

		[Fact]
		public void ExecutionsWithinTheLookback()
		{
			// E1 is a minute old and E2 two hours old, so lookbackTime 300 keeps only E1; 'e2' in
			// lower case still finds E2, whose price comes back as the string '4990'.
			sim101.Executions.Add(Fill(MarketPosition.Long, 5000, DateTime.Now.AddMinutes(-1), "E1"));
			sim101.Executions.Add(Fill(MarketPosition.Short, 4990, DateTime.Now.AddHours(-2), "E2"));

			Assert.Equal("4990", (string)client.GetExecution(Args(new { executionId = "e2" }))["price"]);
			Assert.Equal("E1", (string)Assert.Single(client.ListExecutions(Args(new { account = "Sim101", lookbackTime = 300 }))["executions"])["id"]);
			Assert.Equal("Execution with ID 'E3' not found", (string)client.GetExecution(Args(new { executionId = "E3" }))["error"]);
			Assert.Equal("'lookbackTime' is required", (string)client.ListExecutions(Args(new { account = "Sim101" }))["error"]);
		}

		[Fact]
		public void AccountSummaryHoldsTheNamedParts()
		{
			// One order placed now, one with its time an hour back and an hour-old fill:
			// lookbackTime 300 keeps the new order and no execution.
			var recent = Place(MarketOrder());
			Place(MarketOrder()).Time = DateTime.Now.AddHours(-1);
			sim101.Executions.Add(Fill(MarketPosition.Long, 5000, DateTime.Now.AddHours(-1), "E1"));

			// Snapshot names are split on commas with spaces allowed; parts not named, such as
			// positions, are absent from the result.
			var summary = client.GetAccountSummary(Args(new { snapshot = "orders, executions,accounts", lookbackTime = 300 }));

			Assert.Equal("snapshot", (string)summary["type"]);
			Assert.Equal(recent.OrderId, (string)Assert.Single(summary["orders"])["id"]);
			Assert.Empty(summary["executions"]);
			Assert.Equal(2, summary["accounts"].Count());
			Assert.Null(summary["positions"]);

			var positions = client.GetAccountSummary(Args(new { snapshot = "positions,strategies", lookbackTime = 300 }));
			// Only Sim101 holds a position and no strategy was started, so strategies is an empty
			// list rather than absent.
			Assert.Equal("Sim101", (string)Assert.Single(positions["positions"])["account"]);
			Assert.Empty(positions["strategies"]);
			Assert.Equal("'snapshot' is required", (string)client.GetAccountSummary(Args(new { lookbackTime = 300 }))["error"]);
		}
	}
}
