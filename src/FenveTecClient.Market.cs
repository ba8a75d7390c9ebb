/*
 * Answers market requests that arrive as JSON arguments: active orders, open positions,
 * front-month futures and live quotes. Each public method checks its required keys, returns a
 * JObject carrying either its data or an "error" string, and turns any exception into that error
 * plus a logged stack trace. FrontMonthFutures groups known futures by master instrument and picks
 * each group's current contract through GetCurrentFrontMonthInstrument; CreateInstrumentJObject
 * then adds details about the next roll. GetQuote attaches OnMarketData to the instrument's market
 * data, polls for a last trade at quoteDelay intervals, and detaches the handler on both of its
 * normal return paths.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript.AddOns;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NinjaTrader.NinjaScript.AddOns;

internal partial class FenveTecClient
{
    /// <summary>
    /// Defaults activeOnly to true and hands the rest to ListOrders. The default is written back
    /// into the caller's args object, so {"account":"X"} becomes {"account":"X","activeOnly":true}
    /// before ListOrders reads it.
    /// </summary>
    public JObject ListActiveOrders(JObject args)
    {
        JObject result = new JObject();
        try
        {
            if (!args.ContainsKey("account"))
            {
                result["error"] = "'account' is required";
                return result;
            }

            // If the key is missing the value is true; if it is present, its own boolean value is
            // used, so an explicit false is kept.
            bool activeOnly = !args.ContainsKey("activeOnly") || args["activeOnly"].Value<bool>();
            args["activeOnly"] = activeOnly;
            result = ListOrders(args);
        }
        catch (Exception ex)
        {
            // If ListOrders throws, result is still the empty object made at the start, so the
            // reply holds only this error.
            result["error"] = ex.Message;
            LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
        }

        return result;
    }

    /// <summary>
    /// Returns a "positions" array holding only the account's non-flat positions, each built by
    /// GetPositionJson; the array is empty when the account is flat everywhere.
    /// </summary>
    public JObject GetOpenPositions(JObject args)
    {
        JObject result = new JObject();
        JArray positions = new JArray();
        try
        {
            if (!args.ContainsKey("account"))
            {
                result["error"] = "'account' is required";
                return result;
            }

            string accountName = args["account"].ToString();
            Account account = FindAccountByName(accountName);
            if (account == null)
            {
                result["error"] = "Account '" + accountName + "' not found";
                return result;
            }

            foreach (Position position in account.Positions)
            {
                if (position.MarketPosition != MarketPosition.Flat)
                {
                    positions.Add(GetPositionJson(position));
                }
            }

            result["positions"] = positions;
            return result;
        }
        catch (Exception ex)
        {
            result["error"] = ex.Message;
            LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
            return result;
        }
    }

    /// <summary>
    /// With "baseInstrument" the reply holds at most that one product's front month; without it, it
    /// holds one entry for each futures product that has a resolvable front month.
    /// </summary>
    public JObject FrontMonthFutures(JObject args)
    {
        JObject result = new JObject();
        JArray instruments = new JArray();
        try
        {
            string baseInstrument = args.ContainsKey("baseInstrument") ? args["baseInstrument"].ToString().Trim() : null;
            DateTime utcNow = DateTime.UtcNow;
            // Instruments that are null or lack a master instrument are dropped. Keys compare
            // case-insensitively, so "es" and "ES" land in the same group and a lookup with either
            // spelling finds it.
            Dictionary<string, List<Instrument>> instrumentGroups = Instrument.All
                .Where(i => i?.MasterInstrument != null && i.MasterInstrument.InstrumentType == InstrumentType.Future)
                .ToList().GroupBy(i => i.MasterInstrument.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(baseInstrument))
            {
                List<Instrument> futures;
                // An unknown base name is an error with no "instruments" key. A known name with no
                // resolvable contract only logs, leaving an empty array and no error.
                if (instrumentGroups.TryGetValue(baseInstrument, out futures))
                {
                    Instrument currentFrontMonthInstrument = GetCurrentFrontMonthInstrument(futures, utcNow);
                    if (currentFrontMonthInstrument != null)
                    {
                        instruments.Add(CreateInstrumentJObject(currentFrontMonthInstrument, utcNow));
                    }
                    else
                    {
                        LogMessage("No front-month instrument found for base instrument '" + baseInstrument + "'",
                            LogLevel.Error);
                    }
                }
                else
                {
                    result["error"] = "No futures found for the specified base instrument '" + baseInstrument + "'";
                    return result;
                }
            }
            else
            {
                // A group that cannot be resolved is logged and skipped, so the remaining groups
                // are still reported.
                foreach (KeyValuePair<string, List<Instrument>> instrumentGroup in instrumentGroups)
                {
                    Instrument currentFrontMonthInstrument = GetCurrentFrontMonthInstrument(instrumentGroup.Value, utcNow);
                    if (currentFrontMonthInstrument != null)
                    {
                        instruments.Add(CreateInstrumentJObject(currentFrontMonthInstrument, utcNow));
                    }
                    else
                    {
                        LogMessage("No front-month instrument found for '" + instrumentGroup.Key + "'",
                            LogLevel.Error);
                    }
                }
            }

            result["instruments"] = instruments;
        }
        catch (Exception ex)
        {
            result["error"] = ex.Message;
            LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
        }

        return result;
    }

    /// <summary>
    /// Uses the first instrument's master for the whole list, so every list passed in must share
    /// one master instrument. Returns null for an empty list, or when nothing matches.
    /// </summary>
    private Instrument GetCurrentFrontMonthInstrument(List<Instrument> instruments, DateTime nowUtc)
    {
        if (instruments == null || instruments.Count == 0) return null;

        MasterInstrument masterInstrument = instruments.First().MasterInstrument;
        if (masterInstrument?.RolloverCollection == null || masterInstrument.RolloverCollection.Count == 0)
        {
            // Without rollover data, falls back to the unexpired contract with the nearest expiry;
            // returns null if every contract has expired.
            return (from i in instruments
                where i.Expiry >= nowUtc
                orderby i.Expiry
                select i).FirstOrDefault();
        }

        // Rollovers are walked in ascending contract-month order, and the last one whose roll time
        // (ContractMonth minus Offset days) is not after now is kept. Example: with offsets of 8
        // days, five days before the June contract month the June roll time is already past, so
        // June is chosen.
        List<Rollover> rollovers = masterInstrument.RolloverCollection.OrderBy(r => r.ContractMonth)
            .ToList();
        Rollover currentRollover = null;
        foreach (Rollover rollover in rollovers)
        {
            DateTime rolloverTime = rollover.ContractMonth;
            if (rollover.Offset > 0.0)
            {
                double totalDays = (rolloverTime - DateTime.MinValue).TotalDays;
                // Skips an offset larger than the days between DateTime.MinValue and the contract
                // month, because subtracting it would go below the earliest representable date.
                if (rollover.Offset > totalDays)
                {
                    LogMessage(string.Format("Skipping rollover due to large offset for {0}, ContractMonth={1}, Offset={2}", masterInstrument.Name, rollover.ContractMonth, rollover.Offset), LogLevel.Warning);
                    continue;
                }

                // AddDays can still throw at the range edges; that rollover is logged and skipped
                // rather than failing the whole request.
                try
                {
                    rolloverTime = rolloverTime.AddDays(-rollover.Offset);
                }
                catch (ArgumentOutOfRangeException)
                {
                    LogMessage(string.Format("Out of range rollover calculation for {0}, ContractMonth={1}, Offset={2}", masterInstrument.Name, rollover.ContractMonth, rollover.Offset), LogLevel.Warning);
                    continue;
                }
            }

            if (rolloverTime < DateTime.MinValue) rolloverTime = DateTime.MinValue;
            if (rolloverTime > DateTime.MaxValue) rolloverTime = DateTime.MaxValue;
            // Because the list is sorted, the first roll time that lies in the future ends the
            // search.
            if (rolloverTime > nowUtc) break;
            currentRollover = rollover;
        }

        // If no roll time has passed yet, the earliest rollover is used.
        if (currentRollover == null) currentRollover = rollovers.FirstOrDefault();
        if (currentRollover == null) return null;
        // Matches on exact equality between Expiry and ContractMonth; any mismatch in time of day
        // yields null.
        return instruments.FirstOrDefault(i => i.Expiry == currentRollover.ContractMonth);
    }

    /// <summary>
    /// Builds the description of one contract, adding "daysUntilRoll" and "upcomingFrontMonth" from
    /// the first rollover whose adjusted time is still in the future.
    /// </summary>
    private JObject CreateInstrumentJObject(Instrument instrument, DateTime nowUtc)
    {
        MasterInstrument masterInstrument = instrument.MasterInstrument;
        double pointValue = masterInstrument?.PointValue ?? 0.0;
        double tickSize = masterInstrument?.TickSize ?? 0.0;
        // Dividing pointValue by ticks per point equals pointValue times tickSize: pointValue 50
        // with tickSize 0.25 gives 50 / 4 = 12.5. The value is 0 when either input is not
        // positive.
        double tickValue = tickSize > 0.0 && pointValue > 0.0 ? pointValue / (1.0 / tickSize) : 0.0;
        JObject json = new JObject
        {
            ["baseName"] = masterInstrument.Name,
            ["fullName"] = instrument.FullName ?? "N/A",
            ["type"] = masterInstrument.InstrumentType.ToString(),
            ["exchange"] = instrument.Exchange.ToString(),
            ["description"] = masterInstrument.Description ?? "N/A",
            ["tickSize"] = tickSize,
            ["tickValue"] = tickValue,
            ["pointValue"] = pointValue,
            ["tradingHours"] = masterInstrument.TradingHours != null ? masterInstrument.TradingHours.Name : "N/A",
            ["expiry"] = instrument.Expiry.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
        };
        if (masterInstrument?.RolloverCollection != null && masterInstrument.RolloverCollection.Count > 0)
        {
            List<Rollover> rollovers = masterInstrument.RolloverCollection.OrderBy(r => r.ContractMonth).ToList();
            Rollover nextRollover = null;
            foreach (Rollover rollover in rollovers)
            {
                DateTime contractMonth = rollover.ContractMonth;
                if (rollover.Offset > 0.0)
                {
                    // Applies the same skip rules as GetCurrentFrontMonthInstrument, but without
                    // logging.
                    if (rollover.Offset > (contractMonth - DateTime.MinValue).TotalDays)
                    {
                        continue;
                    }

                    try
                    {
                        contractMonth = contractMonth.AddDays(-rollover.Offset);
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        continue;
                    }
                }

                // The first adjusted time after now marks the next roll; earlier ones have already
                // happened.
                if (contractMonth > nowUtc)
                {
                    nextRollover = rollover;
                    break;
                }
            }

            if (nextRollover != null)
            {
                DateTime rolloverTime = nextRollover.ContractMonth;
                if (nextRollover.Offset > 0.0)
                {
                    try
                    {
                        // If this throws, a warning is logged and the unadjusted contract month is
                        // used for the day count.
                        rolloverTime = rolloverTime.AddDays(-nextRollover.Offset);
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        LogMessage(string.Format("Out of range rollover calculation for next rollover of {0}, ContractMonth={1}, Offset={2}", masterInstrument.Name, nextRollover.ContractMonth, nextRollover.Offset), LogLevel.Warning);
                    }
                }

                // The cast truncates toward zero, so 3.9 days reports 3 and a roll 0.5 days away
                // reports 0.
                json.Add("daysUntilRoll", (int)(rolloverTime - nowUtc).TotalDays);
                // Looks for a contract with the same master instrument object whose expiry equals
                // the next rollover's contract month, both compared in UTC.
                Instrument upcomingFrontMonth = Instrument.All.FirstOrDefault(i => (object)i.MasterInstrument == (object)masterInstrument && i.Expiry.ToUniversalTime() == nextRollover.ContractMonth.ToUniversalTime());
                json.Add("upcomingFrontMonth", upcomingFrontMonth?.FullName ?? "N/A");
            }
            else
            {
                // -1 and "N/A" mean no future roll was found.
                json.Add("daysUntilRoll", -1);
                json.Add("upcomingFrontMonth", "N/A");
            }
        }
        else
        {
            // Same markers when the master instrument has no rollover data at all.
            json.Add("daysUntilRoll", -1);
            json.Add("upcomingFrontMonth", "N/A");
        }

        return json;
    }

    /// <summary>
    /// Requires "account" and "instrument". Refuses to quote unless the account's connection and
    /// its price feed both report Connected.
    /// </summary>
    public JObject GetQuote(JObject args)
    {
        JObject result = new JObject();
        try
        {
            if (!args.ContainsKey("account"))
            {
                result["error"] = "'account' is required";
                return result;
            }

            if (!args.ContainsKey("instrument"))
            {
                result["error"] = "'instrument' is required";
                return result;
            }

            string accountName = args["account"].ToString();
            string instrumentName = args["instrument"].ToString();
            Account account = FindAccountByName(accountName);
            if (account == null)
            {
                result["error"] = "Account '" + accountName + "' not found";
                return result;
            }

            if (account.Connection == null || account.Connection.Status != ConnectionStatus.Connected)
            {
                result["error"] = "Account '" + accountName + "' is not connected to live data";
                return result;
            }

            if (account.Connection.PriceStatus != ConnectionStatus.Connected)
            {
                result["error"] = "Price feed is not connected";
                return result;
            }

            Instrument instrument = Instrument.GetInstrument(instrumentName, false);
            if (instrument == null)
            {
                result["error"] = "Instrument '" + instrumentName + "' not found";
                return result;
            }

            MarketData marketData = instrument.MarketData;
            MasterInstrument masterInstrument = instrument.MasterInstrument;
            if (marketData == null || masterInstrument == null)
            {
                result["error"] = "Market data or instrument master data is unavailable";
                return result;
            }

            // The handler is attached before polling; both the success path and the timeout path
            // detach it again.
            instrument.MarketData.Update += OnMarketData;
            // Caps the total wait at about 1000 ms and at most 10 sleeps. With quoteDelay 250 the
            // loop sleeps four times (1000 ms) and stops at i = 5 because 1250 > 1000; with
            // quoteDelay 50 it runs all ten (500 ms).
            for (int i = 1; i <= 10; i++)
            {
                if (quoteDelay * i > 1000) break;
                Thread.Sleep(quoteDelay);
                // DateTime.ToString never returns null, so this test passes as soon as Last is
                // non-null.
                if (marketData != null && marketData.Last?.Time.ToString() != null)
                {
                    // 12-hour clock with AM/PM, culture-independent; the same format is used for
                    // the expiration.
                    string format = "MM/dd/yyyy hh:mm:ss tt";
                    string quoteTime = marketData.Last.Time.ToString(format, CultureInfo.InvariantCulture);
                    string expiration = instrument.Expiry.ToString(format, CultureInfo.InvariantCulture);
                    string quoteTimeUtc = marketData.Last.Time.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

                    double tickValue = 0.0;
                    double pointValue = masterInstrument?.PointValue ?? 0.0;
                    double tickSize = masterInstrument?.TickSize ?? 0.0;
                    if (tickSize > 0.0 && pointValue > 0.0) tickValue = pointValue / (1.0 / tickSize);
                    result = new JObject
                    {
                        ["instrument"] = instrumentName
                    };
                    result.Add("description", masterInstrument?.Description ?? "N/A");
                    result.Add("type", masterInstrument?.InstrumentType.ToString() ?? "N/A");
                    // Any missing price field is reported as 0 rather than left out of the reply.
                    result.Add("bid", marketData?.Bid?.Price ?? 0.0);
                    result.Add("ask", marketData?.Ask?.Price ?? 0.0);
                    result.Add("last", marketData?.Last?.Price ?? 0.0);
                    result.Add("open", marketData?.Opening?.Price ?? 0.0);
                    result.Add("high", marketData?.DailyHigh?.Price ?? 0.0);
                    result.Add("low", marketData?.DailyLow?.Price ?? 0.0);
                    result.Add("close", marketData?.LastClose?.Price ?? 0.0);
                    result.Add("volume", marketData?.DailyVolume?.Volume ?? 0L);
                    result.Add("tickSize", masterInstrument?.TickSize ?? 0.0);
                    result.Add("tickValue", tickValue);
                    result.Add("pointValue", masterInstrument?.PointValue ?? 0.0);
                    result.Add("exchange", instrument.Exchange.ToString());
                    result.Add("expiration", expiration);
                    result.Add("tradingHours", masterInstrument?.TradingHours?.Name ?? "N/A");
                    result.Add("quoteTime", quoteTime);
                    result.Add("quoteTimeUtc", quoteTimeUtc);
                    // The epoch comes from the local clock at reply time, not from the quote's
                    // timestamp.
                    result.Add("epoch", GetUnixEpochTime(DateTime.Now));
                    instrument.MarketData.Update -= OnMarketData;
                    return result;
                }
            }

            instrument.MarketData.Update -= OnMarketData;
            // Reached when no last trade appeared within the polling window.
            result["error"] = "Market data unavailable for '" + instrumentName + "'";
            return result;
        }
        catch (Exception ex)
        {
            result["error"] = ex.Message;
            LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
            return result;
        }
    }

    // GetQuote subscribes this so that NinjaTrader streams the instrument's market data; the quote reads instrument.MarketData
    private void OnMarketData(object sender, MarketDataEventArgs e)
    {
    }
}
