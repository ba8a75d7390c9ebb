// Stand-in for NinjaTrader 8 (the host program), NinjaTrader.NinjaScript: strategies and the add-on base class.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using NinjaTrader.Cbi;

namespace NinjaTrader.NinjaScript
{
	public class StrategyBase
	{
		private static long lastId;

		public long Id { get; } = Interlocked.Increment(ref lastId);
		public string Name { get; set; }
		public string DisplayName { get; set; }
		public List<Order> Orders { get; } = new List<Order>();
		public bool IsTerminal { get; private set; }

		// Ends the strategy: its working orders are cancelled
		public void CloseStrategy(string signalName)
		{
			foreach (Order order in Orders.Where(o => !Order.IsTerminalState(o.OrderState)).ToList())
				order.Account.Cancel(new[] { order });
			IsTerminal = true;
		}
	}

	public class AtmStrategy : StrategyBase
	{
		// Starts the named ATM template on the entry order's account and submits the entry order
		public static void StartAtmStrategy(string atmStrategyTemplateName, Order entryOrder)
		{
			var strategy = new AtmStrategy { Name = atmStrategyTemplateName, DisplayName = atmStrategyTemplateName };
			strategy.Orders.Add(entryOrder);
			entryOrder.Account.Strategies.Add(strategy);
			entryOrder.Account.Submit(new[] { entryOrder });
		}
	}

	// Compiled, not run: NinjaTrader calls these as its windows open and close
	public abstract class AddOnBase
	{
		protected virtual void OnWindowCreated(Window window) { }
		protected virtual void OnWindowDestroyed(Window window) { }
	}
}
