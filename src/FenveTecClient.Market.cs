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
    public JObject ListActiveOrders(JObject args)
    {
        JObject jObject = new JObject();
        try
        {
            if (!args.ContainsKey("account"))
            {
                jObject["error"] = "'account' is required";
                return jObject;
            }

            bool flag = !args.ContainsKey("activeOnly") || args["activeOnly"].Value<bool>();
            args["activeOnly"] = flag;
            jObject = ListOrders(args);
        }
        catch (Exception ex)
        {
            jObject["error"] = ex.Message;
            LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
        }

        return jObject;
    }

    public JObject GetOpenPositions(JObject args)
    {
        JObject jObject = new JObject();
        JArray jArray = new JArray();
        try
        {
            if (!args.ContainsKey("account"))
            {
                jObject["error"] = "'account' is required";
                return jObject;
            }

            string name = args["account"].ToString();
            Account account = FindAccountByName(name);
            if (account == null)
            {
                jObject["error"] = "Account '" + name + "' not found";
                return jObject;
            }

            {
                foreach (Position position in account.Positions)
                {
                    if (position.MarketPosition != MarketPosition.Flat)
                    {
                        jArray.Add(GetPositionJson(position));
                    }
                }

                jObject["positions"] = jArray;
                return jObject;
            }
        }
        catch (Exception ex)
        {
            jObject["error"] = ex.Message;
            LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
            return jObject;
        }
    }

    public JObject FrontMonthFutures(JObject args)
    {
        JObject jObject = new JObject();
        JArray jArray = new JArray();
        try
        {
            string text = (args.ContainsKey("baseInstrument") ? args["baseInstrument"].ToString().Trim() : null);
            DateTime utcNow = DateTime.UtcNow;
            Dictionary<string, List<Instrument>> instrumentGroups = Instrument.All.Where((Instrument i) =>
            {
                return i?.MasterInstrument != null && i.MasterInstrument.InstrumentType == InstrumentType.Future;
            }).ToList().GroupBy((Instrument i) => i.MasterInstrument.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary((IGrouping<string, Instrument> g) => g.Key, (IGrouping<string, Instrument> g) => g.ToList(), StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(text))
            {
                List<Instrument> instruments;
                if (instrumentGroups.TryGetValue(text, out instruments))
                {
                    Instrument currentFrontMonthInstrument = GetCurrentFrontMonthInstrument(instruments, utcNow);
                    if (currentFrontMonthInstrument != null)
                    {
                        jArray.Add(CreateInstrumentJObject(currentFrontMonthInstrument, utcNow));
                    }
                    else
                    {
                        LogMessage("No front-month instrument found for base instrument '" + text + "'",
                            LogLevel.Error);
                    }
                }
                else
                {
                    jObject["error"] = "No futures found for the specified base instrument '" + text + "'";
                    return jObject;
                }
            }
            else
            {
                foreach (KeyValuePair<string, List<Instrument>> instrumentGroup in instrumentGroups)
                {
                    Instrument currentFrontMonthInstrument2 = GetCurrentFrontMonthInstrument(instrumentGroup.Value, utcNow);
                    if (currentFrontMonthInstrument2 != null)
                    {
                        jArray.Add(CreateInstrumentJObject(currentFrontMonthInstrument2, utcNow));
                    }
                    else
                    {
                        LogMessage("No front-month instrument found for '" + instrumentGroup.Key + "'",
                            LogLevel.Error);
                    }
                }
            }

            jObject["instruments"] = jArray;
        }
        catch (Exception ex)
        {
            jObject["error"] = ex.Message;
            LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
        }

        return jObject;
    }

    private Instrument GetCurrentFrontMonthInstrument(List<Instrument> instruments, DateTime nowUtc)
    {
        if (instruments == null || instruments.Count == 0) return null;

        MasterInstrument masterInstrument = instruments.First().MasterInstrument;
        if (masterInstrument?.RolloverCollection == null || masterInstrument.RolloverCollection.Count == 0)
        {
            return (from i in instruments
                where i.Expiry >= nowUtc
                orderby i.Expiry
                select i).FirstOrDefault();
        }

        List<Rollover> list = masterInstrument.RolloverCollection.OrderBy((Rollover r) => r.ContractMonth)
            .ToList();
        Rollover currentRollover = null;
        foreach (Rollover item in list)
        {
            DateTime rolloverTime = item.ContractMonth;
            if (item.Offset > 0.0)
            {
                double totalDays = (rolloverTime - DateTime.MinValue).TotalDays;
                if (item.Offset > totalDays)
                {
                    LogMessage(string.Format("Skipping rollover due to large offset for {0}, ContractMonth={1}, Offset={2}", masterInstrument.Name, item.ContractMonth, item.Offset), LogLevel.Warning);
                    continue;
                }

                try
                {
                    rolloverTime = rolloverTime.AddDays(0.0 - item.Offset);
                }
                catch (ArgumentOutOfRangeException)
                {
                    LogMessage(string.Format("Out of range rollover calculation for {0}, ContractMonth={1}, Offset={2}", masterInstrument.Name, item.ContractMonth, item.Offset), LogLevel.Warning);
                    continue;
                }
            }

            if (rolloverTime < DateTime.MinValue) rolloverTime = DateTime.MinValue;
            if (rolloverTime > DateTime.MaxValue) rolloverTime = DateTime.MaxValue;
            if (rolloverTime > nowUtc) break;
            currentRollover = item;
        }

        if (currentRollover == null) currentRollover = list.FirstOrDefault();
        if (currentRollover == null) return null;
        return instruments.FirstOrDefault((Instrument i) => i.Expiry == currentRollover.ContractMonth);
    }

    private JObject CreateInstrumentJObject(Instrument instrument, DateTime nowUtc)
    {
        MasterInstrument masterInstrument = instrument.MasterInstrument;
        Exchange exchange = instrument.Exchange;
        string text = exchange.ToString();
        double num = masterInstrument?.PointValue ?? 0.0;
        double num2 = masterInstrument?.TickSize ?? 0.0;
        double num3 = ((num2 > 0.0 && num > 0.0) ? (num / (1.0 / num2)) : 0.0);
        string value;
        JObject jObject;
        {
            DateTime dateTime = instrument.Expiry;
            dateTime = dateTime.ToUniversalTime();
            value = dateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            jObject = new JObject
            {
                ["baseName"] = masterInstrument.Name,
                ["fullName"] = (instrument.FullName ?? "N/A"),
                ["type"] = masterInstrument.InstrumentType.ToString(),
                ["exchange"] = text,
                ["description"] = (masterInstrument.Description ?? "N/A"),
                ["tickSize"] = num2,
                ["tickValue"] = num3,
                ["pointValue"] = num,
                ["tradingHours"] = ((masterInstrument.TradingHours != null) ? masterInstrument.TradingHours.Name : "N/A"),
                ["expiry"] = value
            };
            if (masterInstrument?.RolloverCollection != null && masterInstrument.RolloverCollection.Count > 0)
            {
                List<Rollover> list = masterInstrument.RolloverCollection.OrderBy((Rollover r) => r.ContractMonth).ToList();
                Rollover nextRollover = null;
                foreach (Rollover item in list)
                {
                    DateTime contractMonth = item.ContractMonth;
                    if (item.Offset > 0.0)
                    {
                        if (item.Offset > (contractMonth - DateTime.MinValue).TotalDays)
                        {
                            continue;
                        }

                        try
                        {
                            contractMonth = contractMonth.AddDays(0.0 - item.Offset);
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            continue;
                        }
                    }

                    if (!(contractMonth <= nowUtc))
                    {
                        nextRollover = item;
                        break;
                    }
                }

                if (nextRollover != null)
                {
                    DateTime dateTime2 = nextRollover.ContractMonth;
                    if (nextRollover.Offset > 0.0)
                    {
                        try
                        {
                            dateTime2 = dateTime2.AddDays(0.0 - nextRollover.Offset);
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            LogMessage(string.Format("Out of range rollover calculation for next rollover of {0}, ContractMonth={1}, Offset={2}", masterInstrument.Name, nextRollover.ContractMonth, nextRollover.Offset), LogLevel.Warning);
                        }
                    }

                    TimeSpan timeSpan = dateTime2 - nowUtc;
                    jObject.Add("daysUntilRoll", (int)timeSpan.TotalDays);
                    Instrument value2 = Instrument.All.FirstOrDefault((Instrument i) => (object)i.MasterInstrument == (object)masterInstrument && i.Expiry.ToUniversalTime() == nextRollover.ContractMonth.ToUniversalTime());
                    jObject.Add("upcomingFrontMonth", value2?.FullName ?? "N/A");
                }
                else
                {
                    jObject.Add("daysUntilRoll", -1);
                    jObject.Add("upcomingFrontMonth", "N/A");
                }
            }
            else
            {
                jObject.Add("daysUntilRoll", -1);
                jObject.Add("upcomingFrontMonth", "N/A");
            }
        }

        return jObject;
    }

    public JObject GetQuote(JObject args)
    {
        JObject jObject = new JObject();
        try
        {
            if (!args.ContainsKey("account"))
            {
                jObject["error"] = "'account' is required";
                return jObject;
            }

            if (!args.ContainsKey("instrument"))
            {
                jObject["error"] = "'instrument' is required";
                return jObject;
            }

            string text = args["account"].ToString();
            string text2 = args["instrument"].ToString();
            Account account = FindAccountByName(text);
            if (account == null)
            {
                jObject["error"] = "Account '" + text + "' not found";
                return jObject;
            }

            if (account.Connection == null || account.Connection.Status != ConnectionStatus.Connected)
            {
                jObject["error"] = "Account '" + text + "' is not connected to live data";
                return jObject;
            }

            if (account.Connection.PriceStatus != ConnectionStatus.Connected)
            {
                jObject["error"] = "Price feed is not connected";
                return jObject;
            }

            Instrument instrument = Instrument.GetInstrument(text2, false);
            if (instrument == null)
            {
                jObject["error"] = "Instrument '" + text2 + "' not found";
                return jObject;
            }

            MarketData marketData = instrument.MarketData;
            MasterInstrument masterInstrument = instrument.MasterInstrument;
            if (marketData == null || masterInstrument == null)
            {
                jObject["error"] = "Market data or instrument master data is unavailable";
                return jObject;
            }

            instrument.MarketData.Update += OnMarketData;
            for (int i = 1; i <= 10; i++)
            {
                if (quoteDelay * i > 1000) break;
                Thread.Sleep(quoteDelay);
                if (marketData != null && (marketData.Last?.Time.ToString()) != null)
                {
                    string format = "MM/dd/yyyy hh:mm:ss tt";
                    string value = marketData.Last.Time.ToString(format, CultureInfo.InvariantCulture);
                    string newValue = instrument.Expiry.ToString(format, CultureInfo.InvariantCulture);
                    DateTime dateTime2 = marketData.Last.Time.ToUniversalTime();
                    string quoteTime = dateTime2.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

                    double num = 0.0;
                    double num2 = masterInstrument?.PointValue ?? 0.0;
                    double num3 = masterInstrument?.TickSize ?? 0.0;
                    if (num3 > 0.0 && num2 > 0.0) num = num2 / (1.0 / num3);
                    JObject jObject2 = new JObject
                    {
                        ["instrument"] = text2
                    };
                    jObject2.Add("description", masterInstrument?.Description ?? "N/A");
                    JObject jObject3 = jObject2;
                    string propertyName = "type";
                    JObject jObject4 = jObject3;
                    string propertyName2 = propertyName;
                    string value2;
                    if (masterInstrument == null)
                    {
                        value2 = null;
                    }
                    else
                    {
                        InstrumentType instrumentType = masterInstrument.InstrumentType;
                        value2 = instrumentType.ToString();
                    }

                    jObject4.Add(propertyName2, value2 ?? "N/A");
                    JObject obj = jObject3;
                    string propertyName3 = "bid";
                    obj.Add(propertyName3, marketData?.Bid?.Price ?? 0.0);
                    JObject obj2 = jObject3;
                    string propertyName4 = "ask";
                    obj2.Add(propertyName4, marketData?.Ask?.Price ?? 0.0);
                    JObject obj3 = jObject3;
                    string propertyName5 = "last";
                    obj3.Add(propertyName5, marketData?.Last?.Price ?? 0.0);
                    JObject obj4 = jObject3;
                    string propertyName6 = "open";
                    obj4.Add(propertyName6, marketData?.Opening?.Price ?? 0.0);
                    JObject obj5 = jObject3;
                    string propertyName7 = "high";
                    obj5.Add(propertyName7, marketData?.DailyHigh?.Price ?? 0.0);
                    JObject obj6 = jObject3;
                    string propertyName8 = "low";
                    obj6.Add(propertyName8, marketData?.DailyLow?.Price ?? 0.0);
                    JObject obj7 = jObject3;
                    string propertyName9 = "close";
                    obj7.Add(propertyName9, marketData?.LastClose?.Price ?? 0.0);
                    JObject obj8 = jObject3;
                    string propertyName10 = "volume";
                    long? volume = marketData?.DailyVolume?.Volume;
                    obj8.Add(propertyName10, volume ?? 0L);
                    jObject3.Add("tickSize", masterInstrument?.TickSize ?? 0.0);
                    jObject3.Add("tickValue", num);
                    jObject3.Add("pointValue", masterInstrument?.PointValue ?? 0.0);
                    jObject3.Add("exchange", instrument.Exchange.ToString());
                    jObject3.Add("expiration", newValue);
                    jObject3.Add("tradingHours", masterInstrument?.TradingHours?.Name ?? "N/A");
                    jObject3.Add("quoteTime", value);
                    jObject3.Add("quoteTimeUtc", quoteTime);
                    jObject3.Add("epoch", GetUnixEpochTime(DateTime.Now));
                    jObject = jObject3;
                    instrument.MarketData.Update -= new EventHandler<MarketDataEventArgs>(OnMarketData);
                    return jObject;
                }
            }

            instrument.MarketData.Update -= new EventHandler<MarketDataEventArgs>(OnMarketData);
            jObject["error"] = "Market data unavailable for '" + text2 + "'";
            return jObject;
        }
        catch (Exception ex)
        {
            jObject["error"] = ex.Message;
            LogMessage("Stack Trace: (" + ex.Message + ") " + ex.StackTrace, LogLevel.Error);
            return jObject;
        }
    }

    // GetQuote subscribes this so that NinjaTrader streams the instrument's market data; the quote reads instrument.MarketData
    private void OnMarketData(object sender, MarketDataEventArgs e)
    {
    }
}
