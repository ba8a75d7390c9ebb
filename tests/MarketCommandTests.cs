/*
 * Checks the market commands: finding the front-month future, reading a quote, and splitting
 * session profit into realized and unrealized parts, all priced from the fixture's ES contract and
 * its market data.
 */
using System;
using System.Linq;
using NinjaTrader.Cbi;
using Xunit;

namespace FenveTec.Tests
{
	public class MarketCommandTests : HostTests
	{
		[Fact]
		public void FrontMonthFuturesFollowsTheRollovers()
		{
			var today = DateTime.UtcNow.Date;
			var nq = new MasterInstrument { Name = "NQ", InstrumentType = InstrumentType.Future, PointValue = 20, TickSize = 0.25 };
			var near = new Instrument { FullName = "NQ 12-26", MasterInstrument = nq, Expiry = today.AddDays(10) };
			var far = new Instrument { FullName = "NQ 03-27", MasterInstrument = nq, Expiry = today.AddDays(100) };
			// Rollovers and instruments are both added far before near, so the expected answer
			// cannot come from the order they were added in.
			nq.RolloverCollection.Add(new Rollover { ContractMonth = far.Expiry, Offset = 30 });
			nq.RolloverCollection.Add(new Rollover { ContractMonth = near.Expiry, Offset = 30 });
			Instrument.All.Add(far);
			Instrument.All.Add(near);

			// The lower-case 'nq' matches the master name NQ; tick value is 0.25 * 20 = 5.
			var front = Assert.Single(client.FrontMonthFutures(Args(new { baseInstrument = "nq" }))["instruments"]);
			Assert.Equal("NQ 12-26", (string)front["fullName"]);
			Assert.Equal(5, (double)front["tickValue"]);
			Assert.Equal("NQ 03-27", (string)front["upcomingFrontMonth"]);
			Assert.InRange((int)front["daysUntilRoll"], 69, 70);

			// Without rollovers: the nearest contract not yet expired
			Assert.Equal(new[] { "ES 03-27", "NQ 12-26" }, client.FrontMonthFutures(Args(new { }))["instruments"].Select(i => (string)i["fullName"]));
			// A base name with no futures at all gives an error rather than an empty list.
			Assert.Equal("No futures found for the specified base instrument 'CL'", (string)client.FrontMonthFutures(Args(new { baseInstrument = "CL" }))["error"]);
		}

		[Fact]
		public void QuoteReadsTheInstrumentsMarketData()
		{
			var quote = client.GetQuote(Args(new { account = "Sim101", instrument = "ES 03-27" }));

			Assert.Equal(5010, (double)quote["last"]);
			Assert.Equal(5009.75, (double)quote["bid"]);
			Assert.Equal(5010.25, (double)quote["ask"]);
			// Tick value 12.5 is the ES tick size 0.25 times point value 50.
			Assert.Equal(12.5, (double)quote["tickValue"]);
		}

		[Fact]
		public void QuoteNeedsConnectionAndMarketData()
		{
			Assert.Equal("'instrument' is required", (string)client.GetQuote(Args(new { account = "Sim101" }))["error"]);
			// Sim102's account connection is down, so no quote is read for it.
			Assert.Equal("Account 'Sim102' is not connected to live data", (string)client.GetQuote(Args(new { account = "Sim102", instrument = "ES 03-27" }))["error"]);
			es.MarketData.Last = null;
			Assert.Equal("Market data unavailable for 'ES 03-27'", (string)client.GetQuote(Args(new { account = "Sim101", instrument = "ES 03-27" }))["error"]);
			// Last is still null when the price feed drops, so the price-feed error is expected to
			// win over the missing market data.
			sim101.Connection.PriceStatus = ConnectionStatus.Disconnected;
			Assert.Equal("Price feed is not connected", (string)client.GetQuote(Args(new { account = "Sim101", instrument = "ES 03-27" }))["error"]);
		}

		[Fact]
		public void SessionPerformanceSplitsRealizedAndUnrealized()
		{
			var start = DateTime.Now.AddHours(-1);
			sim101.Items[AccountItem.Commission] = 6;
			// The first fill is five minutes before the session start and is expected to stay out;
			// the other two form one trade, (5010 - 5000) * 50 = 500 before and 496 after their 2
			// + 2 commission.
			sim101.Executions.Add(new Execution { Account = sim101, Instrument = es, MarketPosition = MarketPosition.Long, Price = 4990, Quantity = 1, Commission = 2, Time = start.AddMinutes(-5) });
			sim101.Executions.Add(new Execution { Account = sim101, Instrument = es, MarketPosition = MarketPosition.Long, Price = 5000, Quantity = 1, Commission = 2, Time = start.AddMinutes(5) });
			sim101.Executions.Add(new Execution { Account = sim101, Instrument = es, MarketPosition = MarketPosition.Short, Price = 5010, Quantity = 1, Commission = 2, Time = start.AddMinutes(10) });
			// startTime is sent in Unix milliseconds and comes back unchanged as sessionStart.
			var startTime = new DateTimeOffset(start).ToUnixTimeMilliseconds();

			var result = client.SessionPerformance(Args(new { account = "Sim101", startTime }));

			var account = Assert.Single(result["accounts"]);
			var management = account["management"];
			Assert.Equal(496, (double)management["realizedProfitWithCommission"]);
			Assert.Equal(500, (double)management["realizedProfitNoCommission"]);
			// Unrealized 1000 is the fixture's long 2 at 5000 valued at last 5010.
			Assert.Equal(1000, (double)management["unrealizedProfitNoCommission"]);
			Assert.Equal(998, (double)management["unrealizedProfitWithCommission"]);
			Assert.Equal(1, (int)account["tradesCount"]);
			Assert.False((bool)account["isCleanSession"]);
			// The long 2 held from before the start shows as the position at session start, and
			// the session is not counted as clean.
			Assert.Equal(2, (double)Assert.Single(account["positionsSessionStart"])["quantity"]);
			Assert.Equal(startTime, (long)result["sessionStart"]);
		}
	}
}
