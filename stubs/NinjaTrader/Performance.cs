// Stand-in for NinjaTrader 8 (the host program), NinjaTrader.Cbi.SystemPerformance: pairs entry and exit
// executions per instrument into trades. Only the statistics that src/ reads; those not computed stay zero.
using System;
using System.Collections.Generic;
using System.Linq;

namespace NinjaTrader.Cbi
{
	/// <summary>
	/// Calculate sorts executions by time, groups them by instrument and matches each one
	/// first-in-first-out against open lots of the other side, adding one trade for each matched
	/// part; any quantity left over opens a new lot. A long at 5000 closed by a short at 5010, one
	/// contract, point value 50 and commission 2 on each fill, adds a trade of 500 - 4 = 496.
	/// </summary>
	public class SystemPerformance
	{
		public TradeCollection AllTrades { get; } = new TradeCollection();

		public static SystemPerformance Calculate(IEnumerable<Execution> executions)
		{
			var result = new SystemPerformance();
			var performance = result.AllTrades.TradesPerformance;
			foreach (var byInstrument in executions.OrderBy(e => e.Time).GroupBy(e => e.Instrument))
			{
				// Open lots: signed quantity left (long > 0) and the execution that opened them
				var open = new List<(int quantity, Execution entry)>();
				foreach (Execution exit in byInstrument)
				{
					int side = exit.MarketPosition == MarketPosition.Long ? 1 : -1;
					int left = exit.Quantity;
					while (left > 0 && open.Count > 0 && Math.Sign(open[0].quantity) == -side)
					{
						var (lot, entry) = open[0];
						int quantity = Math.Min(left, Math.Abs(lot));
						double commission = entry.Commission * quantity / entry.Quantity + exit.Commission * quantity / exit.Quantity;
						double profit = (exit.Price - entry.Price) * -side * quantity * exit.Instrument.MasterInstrument.PointValue - commission;
						performance.Add(profit, commission);
						left -= quantity;
						if (quantity == Math.Abs(lot)) open.RemoveAt(0);
						else open[0] = (lot + side * quantity, entry);
					}
					if (left > 0)
						open.Add((side * left, exit));
				}
			}
			return result;
		}
	}

	public class TradeCollection
	{
		public TradesPerformance TradesPerformance { get; } = new TradesPerformance();
	}

	public class TradesPerformance
	{
		public double NetProfit { get; private set; }
		public double GrossProfit { get; private set; }
		public double GrossLoss { get; private set; }
		public double TotalCommission { get; private set; }
		public int TradesCount { get; private set; }

		internal void Add(double profit, double commission)
		{
			NetProfit += profit;
			if (profit > 0) GrossProfit += profit; else GrossLoss += profit;
			TotalCommission += commission;
			TradesCount++;
		}

		public double AverageBarsInTrade { get; }
		public double AverageEntryEfficiency { get; }
		public double AverageExitEfficiency { get; }
		public TimeSpan AverageTimeInMarket { get; }
		public long AverageTimeInMarketSerializable { get; }
		public double AverageTotalEfficiency { get; }
		public TimeSpan LongestFlatPeriod { get; }
		public long LongestFlatPeriodSerializable { get; }
		public int MaxConsecutiveLoser { get; }
		public int MaxConsecutiveWinner { get; }
		public DateTime MaxDate { get; }
		public TimeSpan MaxTimeToRecover { get; }
		public long MaxTime2RecoverSerializable { get; }
		public DateTime MinDate { get; }
		public double MonthlyStdDev { get; }
		public double MonthlyUlcer { get; }
		public bool NeedsUpdate { get; }
		public double Probability { get; }
		public double ProfitFactor { get; }
		public double RiskFreeReturn { get; }
		public double RSquared { get; }
		public double SharpeRatio { get; }
		public double SortinoRatio { get; }
		public int TotalQuantity { get; }
		public double TotalSlippage { get; }
		public double TradesPerDay { get; }
		public TradesPerformanceValues Currency { get; } = new TradesPerformanceValues();
		public TradesPerformanceValues Percent { get; } = new TradesPerformanceValues();
	}

	public class TradesPerformanceValues
	{
		public double AverageEtd { get; }
		public double AverageMae { get; }
		public double AverageMfe { get; }
		public double AverageProfit { get; }
		public double CumProfit { get; }
		public double Drawdown { get; }
		public double LargestLoser { get; }
		public double LargestWinner { get; }
		public double ProfitPerMonth { get; }
		public double StdDev { get; }
		public double Turnaround { get; }
		public double Ulcer { get; }
	}
}
