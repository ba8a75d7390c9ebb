// Stand-in for NinjaTrader 8 (the host program), NinjaTrader.Core: the host's global settings.
using System;
using System.IO;

namespace NinjaTrader.Core
{
	public static class Globals
	{
		// The user's NinjaTrader folder; order instruction files go to its incoming/ folder
		public static string UserDataDir { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NinjaTrader 8");
		public static readonly DateTime MaxDate = new DateTime(2099, 12, 1);
	}
}
