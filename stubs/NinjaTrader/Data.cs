// Stand-in for NinjaTrader 8 (the host program), NinjaTrader.Data: an instrument's market data as the host sets it.
using System;

namespace NinjaTrader.Data
{
	public class MarketData
	{
		// The host streams an instrument's data while a handler is subscribed here
		public event EventHandler<MarketDataEventArgs> Update;

		public MarketDataEventArgs Last { get; set; }
		public MarketDataEventArgs Bid { get; set; }
		public MarketDataEventArgs Ask { get; set; }
		public MarketDataEventArgs Opening { get; set; }
		public MarketDataEventArgs DailyHigh { get; set; }
		public MarketDataEventArgs DailyLow { get; set; }
		public MarketDataEventArgs LastClose { get; set; }
		public MarketDataEventArgs DailyVolume { get; set; }
	}

	public class MarketDataEventArgs : EventArgs
	{
		public double Price { get; set; }
		public DateTime Time { get; set; }
		public long Volume { get; set; }
	}

	public class TradingHours
	{
		public string Name { get; set; }
	}
}
