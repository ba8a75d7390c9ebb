// Stand-in for NinjaTrader 8 (the host program), NinjaTrader.Cbi: accounts, connections, orders,
// positions, executions and instruments, filled by the host's part (a test). Only what src/ calls.
using System;
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.Cbi
{
	public enum ConnectionStatus { Connected, Disconnected }
	public enum MarketPosition { Flat, Long, Short }
	public enum OrderAction { Buy, BuyToCover, Sell, SellShort }
	public enum OrderType { Limit, Market, MIT, StopLimit, StopMarket }
	public enum OrderState { Initialized, Working, Filled, Cancelled, Rejected, Unknown }
	public enum OrderEntry { Automated }
	public enum TimeInForce { Day, Gtc }
	public enum InstrumentType { Future }
	public enum Exchange { Default }
	public enum Currency { UsDollar }
	public enum PerformanceUnit { Currency }
	public enum Provider { Simulator }
	public enum AccountStatus { Enabled }
	public enum AccountItem
	{
		BuyingPower, CashValue, Commission, DailyLossLimit, DailyProfitTrigger, ExcessInitialMargin, ExcessIntradayMargin,
		ExcessMaintenanceMargin, ExcessPositionMargin, Fee, GrossRealizedProfitLoss, InitialMargin, IntradayMargin,
		LongOptionValue, LongStockValue, LookAheadMaintenanceMargin, MaintenanceMargin, NetLiquidation, NetLiquidationByCurrency,
		PositionMargin, RealizedProfitLoss, ShortOptionValue, ShortStockValue, SodCashValue, SodLiquidatingValue,
		TotalCashBalance, TrailingMaxDrawdown, UnrealizedProfitLoss, WeeklyLossLimit, WeeklyProfitLoss, WeeklyProfitTrigger
	}

	public class ConnectionOptions
	{
		public string Name { get; set; }
	}

	public class Connection
	{
		public static List<Connection> Connections { get; } = new List<Connection>();
		public ConnectionOptions Options { get; } = new ConnectionOptions();
		public ConnectionStatus Status { get; set; }
		public ConnectionStatus PriceStatus { get; set; }
		public override string ToString() => Options.Name;
	}

	public class Account
	{
		public static List<Account> All { get; } = new List<Account>();
		public static event EventHandler<AccountStatusEventArgs> AccountStatusUpdate;

		public event EventHandler<PositionEventArgs> PositionUpdate;
		public event EventHandler<ExecutionEventArgs> ExecutionUpdate;
		public event EventHandler<OrderEventArgs> OrderUpdate;
		public event EventHandler<AccountItemEventArgs> AccountItemUpdate;

		public int Id { get; set; }
		public string Name { get; set; }
		public string DisplayName { get; set; }
		public string PrimaryUser { get; set; }
		public Provider Provider { get; set; }
		public Currency Denomination { get; set; }
		public AccountStatus AccountStatus { get; set; }
		public double DailyLossLimit { get; set; }
		public double MinimumCashValue { get; set; }
		public int MaxOrderSize { get; set; }
		public int MaxPositionSize { get; set; }
		public double LastTransactionsSum { get; set; }
		public Connection Connection { get; set; }
		public ConnectionStatus ConnectionStatus => Connection?.Status ?? ConnectionStatus.Disconnected;

		public List<Position> Positions { get; } = new List<Position>();
		public List<Order> Orders { get; } = new List<Order>();
		public List<Execution> Executions { get; } = new List<Execution>();
		public List<StrategyBase> Strategies { get; } = new List<StrategyBase>();
		public Dictionary<AccountItem, double> Items { get; } = new Dictionary<AccountItem, double>();

		/// <summary>
		/// The currency argument is ignored in this stub, and an item that was never set reads as
		/// 0; NinjaTrader returns the value for the currency that is asked for.
		/// </summary>
		public double Get(AccountItem item, Currency currency) => Items.TryGetValue(item, out var value) ? value : 0;

		public Order CreateOrder(Instrument instrument, OrderAction action, OrderType orderType, OrderEntry orderEntry, TimeInForce timeInForce,
			int quantity, double limitPrice, double stopPrice, string oco, string name, DateTime gtd, object customOrder)
		{
			return new Order
			{
				OrderId = Guid.NewGuid().ToString("N"), Time = DateTime.Now, Account = this, Instrument = instrument,
				OrderAction = action, OrderType = orderType, TimeInForce = timeInForce, Quantity = quantity, QuantityChanged = quantity,
				LimitPrice = limitPrice, LimitPriceChanged = limitPrice, StopPrice = stopPrice, StopPriceChanged = stopPrice,
				Oco = oco, Name = name, Gtd = gtd, OrderState = OrderState.Initialized
			};
		}

		/// <summary>
		/// Each order goes straight to Working and OrderUpdate fires synchronously, once per order,
		/// unlike NinjaTrader, which moves an order through Submitted and Accepted states as the
		/// connection reports them.
		/// </summary>
		public void Submit(IEnumerable<Order> orders)
		{
			foreach (Order order in orders)
			{
				order.OrderState = OrderState.Working;
				Orders.Add(order);
				OrderUpdate?.Invoke(this, new OrderEventArgs { Order = order });
			}
		}

		/// <summary>
		/// Every order given is set to Cancelled at once and stays in Orders, even one that is
		/// already filled; NinjaTrader first reports CancelPending and cancels only orders that are
		/// still working.
		/// </summary>
		public void Cancel(IEnumerable<Order> orders)
		{
			foreach (Order order in orders)
			{
				order.OrderState = OrderState.Cancelled;
				OrderUpdate?.Invoke(this, new OrderEventArgs { Order = order });
			}
		}

		/// <summary>
		/// The pending *Changed values are copied in at once, with no ChangePending state and no
		/// check of the order's state, unlike NinjaTrader, which applies a change only after the
		/// connection confirms it.
		/// </summary>
		public void Change(IEnumerable<Order> orders)
		{
			foreach (Order order in orders)
			{
				order.Quantity = order.QuantityChanged;
				order.LimitPrice = order.LimitPriceChanged;
				order.StopPrice = order.StopPriceChanged;
				OrderUpdate?.Invoke(this, new OrderEventArgs { Order = order });
			}
		}

		/// <summary>
		/// This stub only removes the matching positions and raises PositionUpdate, leaving working
		/// orders alone and creating no orders or executions; NinjaTrader cancels the working
		/// orders and submits orders that close the positions.
		/// </summary>
		public void Flatten(ICollection<Instrument> instruments)
		{
			foreach (Position position in Positions.Where(p => instruments.Contains(p.Instrument)).ToList())
			{
				Positions.Remove(position);
				PositionUpdate?.Invoke(this, new PositionEventArgs { Position = position });
			}
		}
	}

	public class Order
	{
		public string OrderId { get; set; }
		public DateTime Time { get; set; }
		public string Name { get; set; }
		public string Oco { get; set; }
		public string OnBehalfOf { get; set; }
		public string ClientId { get; set; }
		public Account Account { get; set; }
		public Instrument Instrument { get; set; }
		public OrderType OrderType { get; set; }
		public OrderState OrderState { get; set; }
		public OrderAction OrderAction { get; set; }
		public int Quantity { get; set; }
		public int QuantityChanged { get; set; }
		public double LimitPrice { get; set; }
		public double LimitPriceChanged { get; set; }
		public double StopPrice { get; set; }
		public double StopPriceChanged { get; set; }
		public double AverageFillPrice { get; set; }
		public int Filled { get; set; }
		public TimeInForce TimeInForce { get; set; }
		public DateTime Gtd { get; set; }
		public string FromEntrySignal { get; set; }
		public bool HasOverfill { get; set; }
		public bool IsBacktestOrder { get; set; }
		public bool IsSimulatedStop { get; set; }
		public bool IsTrackingConfigured { get; set; }
		public bool IsTrackingEnabled { get; set; }
		public object UserData { get; set; }
		public bool IsLimit => OrderType == OrderType.Limit;
		public bool IsMarket => OrderType == OrderType.Market;
		public bool IsMarketIfTouched => OrderType == OrderType.MIT;
		public bool IsStopLimit => OrderType == OrderType.StopLimit;
		public bool IsStopMarket => OrderType == OrderType.StopMarket;
		public bool IsLong => OrderAction == OrderAction.Buy || OrderAction == OrderAction.BuyToCover;
		public bool IsShort => !IsLong;
		public bool IsLiveUntilCancelled => TimeInForce == TimeInForce.Gtc;

		public static bool IsTerminalState(OrderState state) =>
			state == OrderState.Filled || state == OrderState.Cancelled || state == OrderState.Rejected || state == OrderState.Unknown;

		public StrategyBase GetOwnerStrategy() => Account?.Strategies.FirstOrDefault(s => s.Orders.Contains(this));
	}

	public class Position
	{
		public Account Account { get; set; }
		public Instrument Instrument { get; set; }
		public MarketPosition MarketPosition { get; set; }
		public int Quantity { get; set; }
		public double AveragePrice { get; set; }

		public double GetMarketPrice() => Instrument.MarketData?.Last?.Price ?? 0;

		/// <summary>
		/// The unit argument is ignored in this stub, so the result is always in currency: the
		/// price difference times the side (+1, -1, or 0 when flat), the quantity and the point
		/// value. NinjaTrader converts the result to the unit that is asked for.
		/// </summary>
		public double GetUnrealizedProfitLoss(PerformanceUnit unit, double marketPrice = double.MinValue)
		{
			double price = marketPrice == double.MinValue ? GetMarketPrice() : marketPrice;
			int side = MarketPosition == MarketPosition.Long ? 1 : MarketPosition == MarketPosition.Short ? -1 : 0;
			return (price - AveragePrice) * side * Quantity * Instrument.MasterInstrument.PointValue;
		}
	}

	public class Execution
	{
		public string ExecutionId { get; set; }
		public DateTime Time { get; set; }
		public string Name { get; set; }
		public string OrderId { get; set; }
		public Account Account { get; set; }
		public string ServerName { get; set; }
		public Instrument Instrument { get; set; }
		public int Position { get; set; }
		public MarketPosition MarketPosition { get; set; }
		public int PositionStrategy { get; set; }
		public double Price { get; set; }
		public int Quantity { get; set; }
		public double Rate { get; set; }
		public double Commission { get; set; }
		public double Slippage { get; set; }
		public int LotSize { get; set; }
		public bool IsEntry { get; set; }
		public bool IsEntryStrategy { get; set; }
		public bool IsExit { get; set; }
		public bool IsExitStrategy { get; set; }
		public bool IsInitialEntry { get; set; }
		public bool IsLastExit { get; set; }
		public bool IsSod { get; set; }
		public int BarsInProgress { get; set; }
		public Exchange Exchange { get; set; }
	}

	public class Instrument
	{
		public static List<Instrument> All { get; } = new List<Instrument>();

		// The flag is the host's own; the stand-in only looks the name up.
		public static Instrument GetInstrument(string name, bool flag = false) => All.FirstOrDefault(i => i.FullName == name);

		public string FullName { get; set; }
		public MasterInstrument MasterInstrument { get; set; }
		public DateTime Expiry { get; set; }
		public Exchange Exchange { get; set; }
		public MarketData MarketData { get; set; }
	}

	public class MasterInstrument
	{
		public string Name { get; set; }
		public string Description { get; set; }
		public InstrumentType InstrumentType { get; set; }
		public double PointValue { get; set; }
		public double TickSize { get; set; }
		public TradingHours TradingHours { get; set; }
		public List<Rollover> RolloverCollection { get; } = new List<Rollover>();
	}

	public class Rollover
	{
		public DateTime ContractMonth { get; set; }
		public double Offset { get; set; }
	}

	public class PositionEventArgs : EventArgs { public Position Position { get; set; } }
	public class OrderEventArgs : EventArgs { public Order Order { get; set; } }
	public class ExecutionEventArgs : EventArgs { public Execution Execution { get; set; } }
	public class AccountItemEventArgs : EventArgs
	{
		public Account Account { get; set; }
		public AccountItem AccountItem { get; set; }
		public double Value { get; set; }
	}
	public class AccountStatusEventArgs : EventArgs
	{
		public Account Account { get; set; }
		public AccountStatus Status { get; set; }
	}
}
