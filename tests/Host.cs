/*
 * Builds the host state that every command test starts from, plus helpers that build command
 * arguments and find the order a command placed.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript.AddOns;
using Xunit;

// The host's accounts, instruments and connections are static: tests run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenveTec.Tests
{
	// What NinjaTrader holds when a command arrives: a connected account Sim101 long 2 ES at 5000 (last 5010),
	// a disconnected account Sim102, and the ES futures instrument
	public abstract class HostTests
	{
		internal readonly FenveTecClient client = FenveTecClient.GetInstance();
		protected readonly Instrument es;
		protected readonly Account sim101;
		protected readonly Account sim102;

		/// <summary>
		/// xUnit makes a new instance for each test, so clearing and refilling the static
		/// collections here gives each test the same accounts, instrument and connection.
		/// </summary>
		protected HostTests()
		{
			Account.All.Clear();
			Instrument.All.Clear();
			Connection.Connections.Clear();

			// Tick value is 0.25 * 50 = 12.5, and one point on one contract is worth 50.
			var master = new MasterInstrument { Name = "ES", InstrumentType = InstrumentType.Future, PointValue = 50, TickSize = 0.25 };
			es = new Instrument
			{
				FullName = "ES 03-27", MasterInstrument = master, Expiry = DateTime.UtcNow.AddDays(90),
				MarketData = new MarketData
				{
					Last = new MarketDataEventArgs { Price = 5010, Time = DateTime.Now },
					Bid = new MarketDataEventArgs { Price = 5009.75 },
					Ask = new MarketDataEventArgs { Price = 5010.25 }
				}
			};
			Instrument.All.Add(es);

			var live = new Connection { Status = ConnectionStatus.Connected, PriceStatus = ConnectionStatus.Connected };
			live.Options.Name = "Live";
			Connection.Connections.Add(live);
			sim101 = new Account { Id = 1, Name = "Sim101", Connection = live };
			// Long 2 at 5000 with last 5010 is worth (5010 - 5000) * 2 * 50 = 1000 unrealized.
			sim101.Positions.Add(new Position { Account = sim101, Instrument = es, MarketPosition = MarketPosition.Long, Quantity = 2, AveragePrice = 5000 });
			// Sim102's connection is disconnected, so commands that need a connected account fail
			// on it until a test connects it.
			sim102 = new Account { Id = 2, Name = "Sim102", Connection = new Connection { Status = ConnectionStatus.Disconnected } };
			Account.All.Add(sim101);
			Account.All.Add(sim102);
		}

		protected static JObject Args(object fields) => JObject.FromObject(fields);

		protected static JObject MarketOrder(string account = "Sim101", string action = "Buy", int quantity = 1) =>
			Args(new { account, instrument = "ES 03-27", action, orderType = "Market", quantity, timeInForce = "Day" });

		// The host's order that a command answered with
		protected static Order OrderOf(JObject result)
		{
			// A command that answered with an error fails the test here; otherwise Single finds
			// the one order with the returned orderId across all accounts.
			Assert.Null(result["error"]);
			return Account.All.SelectMany(a => a.Orders).Single(o => o.OrderId == (string)result["orderId"]);
		}

		protected Order Place(JObject args) => OrderOf(client.PlaceOrder(args));
	}
}
