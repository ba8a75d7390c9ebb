/*
 * Builds JSON snapshots of each account's trading performance for the current session, and offers
 * entry points that update configuration and start background monitoring or target evaluation.
 * SessionPerformance does the main work. It picks a session start time and keeps only the
 * executions since then. It rebuilds the positions held when the session began by undoing those
 * executions against the current positions. It then merges platform trade statistics with account
 * values. MonitorPerformance, UpdateConfiguration and EvaluateTargets first pass their arguments
 * to configManager; MonitorPerformance and EvaluateTargets then start background work and may
 * return a snapshot built with default arguments.
 */
namespace NinjaTrader.NinjaScript.AddOns
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using NinjaTrader.Cbi;
    using NinjaTrader.NinjaScript;
    using NinjaTrader.Core;
    using NinjaTrader.Gui;

    internal partial class FenveTecClient
    {
        /// <summary>
        /// Reads an optional "startTime" (Unix milliseconds) and an optional "account" from args.
        /// It returns the current epoch, the session start it used, and one entry per reported
        /// account; with no account filter, every account in Account.All is reported.
        /// </summary>
        public JObject SessionPerformance(JObject args)
        {
            // Determine session start (default to today at session open if not provided)
            long sessionStartEpoch;

            JArray accountsArray = new JArray();

            // The token is parsed from its string form, so a JSON number and a numeric string both
            // work; a missing or non-numeric value falls back to the computed session start.
            if (args.TryGetValue("startTime", out JToken startTimeToken) &&
                    long.TryParse(startTimeToken.ToString(), out var svStartEpoch))
                    {
                        sessionStartEpoch = svStartEpoch;
                    }
                else
                {
                    sessionStartEpoch = SessionStartEpochTime();
                }
            string accountName = null;

            // When "account" is absent, accountName stays null and the loop below reports every
            // account.
            if (args.TryGetValue("account", out JToken accountToken))
                accountName = accountToken.ToString();

            foreach (var account in Account.All)
            {
                // The name match ignores case, so "sim101" selects "Sim101". In the execution
                // filter, each time goes through DateTimeOffset, which gives local or unspecified
                // times the local offset, so it is compared on the same millisecond epoch scale as
                // sessionStartEpoch.
                if(accountName == null || account.Name.Equals(accountName, StringComparison.OrdinalIgnoreCase)){
                    // Get all executions matching the account and execution IDs
                    var executions = account.Executions                        
                        .Where(exec => new DateTimeOffset(exec.Time).ToUnixTimeMilliseconds() >= sessionStartEpoch)
                        .ToList();

                    //Getting Positions in the session
                    var instrumentSessionState = new Dictionary<string, double>();

                    JArray sessionStart = new JArray();

                    foreach (var position in account.Positions)
                    {
                        var instrumentKey = position.Instrument.FullName;
                        // Seeds each instrument with its signed current quantity, so long 2
                        // becomes 2 and short 3 becomes -3.
                        instrumentSessionState[instrumentKey] = position.Quantity * (position.MarketPosition == MarketPosition.Short ? -1 : 1);
                    }

                    // Reverse through executions to determine the direction of the build of each contract during the open instrument
                    foreach (var execution in executions.AsEnumerable().Reverse())
                    {
                        // Walking from newest to oldest undoes each execution: a Long (buy)
                        // quantity is subtracted and a Short (sell) quantity is added back. After
                        // the loop, each value is the net position before the first session
                        // execution. For example, now long 2 after a buy of 3 then a sell of 1:
                        // undoing the sell gives 3 and undoing the buy gives 0, so the instrument
                        // started flat.
                        var instrumentKey = execution.Instrument.FullName;

                        if (!instrumentSessionState.ContainsKey(instrumentKey))
                        {
                            // Instruments traded this session but flat now are not in Positions,
                            // so they start from zero before being undone.
                            instrumentSessionState[instrumentKey] = 0;
                        }
                    

                        // Update net position
                        var currentQty = instrumentSessionState[instrumentKey];
                        if (execution.MarketPosition == MarketPosition.Long)
                        {
                            currentQty -= execution.Quantity;
                            if(currentQty < 0)
                                currentQty = -Math.Abs(currentQty);
                        }
                        else if (execution.MarketPosition == MarketPosition.Short)
                        {
                            currentQty += execution.Quantity;
                            if(currentQty > 0)
                                currentQty = Math.Abs(currentQty);
                        }

                        instrumentSessionState[instrumentKey] = currentQty;
                    }

                    // Skip zero quantities
                    foreach(var m in instrumentSessionState){
                        var instrumentKey = m.Key;
                        var quantity = m.Value;
                        // Only instruments open at session start go into positionsSessionStart,
                        // and an empty list is what makes isCleanSession true.
                        if (quantity != 0)
                        {
                            // The instrument type comes from a current position if there is one,
                            // then from a session execution, and otherwise is "Unknown". The
                            // quantity is reported unsigned, with its sign turned into Long or
                            // Short.
                            sessionStart.Add(
                                new JObject
                                {
                                    ["account"] = account.Name,
                                    ["instrument"] = instrumentKey,
                                    ["instrumentType"] = (account.Positions
                                        .FirstOrDefault(pos => pos.Instrument.FullName == instrumentKey)?.Instrument
                                        ?? executions.FirstOrDefault(exec => exec.Instrument.FullName == instrumentKey)?.Instrument)?.MasterInstrument.InstrumentType.ToString() ?? "Unknown",
                                    ["marketPosition"] = quantity > 0 ? "Long" : "Short",
                                    ["quantity"] = Math.Abs(quantity),
                                }
                            );
                        }
                    }

                    // Access properties and values via TradesPerformance
                    var sp = SystemPerformance.Calculate(executions).AllTrades.TradesPerformance;

                    // Additional fields can be retrieved directly from the Account object
                    double netLiquidation = account.Get(AccountItem.NetLiquidation, Currency.UsDollar);
                    // Open profit or loss in currency, summed over all of the account's positions,
                    // not only those opened this session.
                    double unrealizedProfitLossPositions = account.Positions.Sum(position =>
                        position.GetUnrealizedProfitLoss(PerformanceUnit.Currency));

                    // Counts only positions with a non-zero quantity.
                    var openPositions = account.Positions.Count(position => position.Quantity != 0);

                    // The "item.commission" value in this object is read below as the account's
                    // total commission; a missing token counts as zero.
                    var additionalFields = GetAccountJson(account);

                    // unrealizedCommission is the account commission minus the commission realized
                    // by session trades, and unrealizedProfitWithCommission subtracts it from open
                    // profit. realizedProfitNoCommission adds commission back onto NetProfit.
                    // Example: NetProfit 100, TotalCommission 4, account commission 10 and open
                    // profit 50 give 104 realized without commission, 6 unrealized commission and
                    // 44 unrealized with commission. Rounding keeps two decimals away from zero,
                    // so 12.125 becomes 12.13.
                    accountsArray.Add(new JObject
                    {
                        ["accountId"] = account.Id,
                        ["name"] = account.Name,
                        ["isConnected"] = account.Connection != null && account.Connection.Status == ConnectionStatus.Connected,
                        ["isCleanSession"] = sessionStart.Count == 0,
                        ["management"] = new JObject
                        {
                            ["realizedProfitWithCommission"] = Math.Round(sp.NetProfit, 2, MidpointRounding.AwayFromZero),
                            ["realizedProfitNoCommission"] = Math.Round(sp.NetProfit + sp.TotalCommission, 2, MidpointRounding.AwayFromZero),
                            ["unrealizedProfitWithCommission"] = Math.Round(unrealizedProfitLossPositions - ((additionalFields.SelectToken("item.commission")?.Value<double>() ?? 0) - sp.TotalCommission), 2, MidpointRounding.AwayFromZero),
                            ["unrealizedProfitNoCommission"] = Math.Round(unrealizedProfitLossPositions, 2, MidpointRounding.AwayFromZero),
                            ["realizedCommission"] = Math.Round(sp.TotalCommission, 2, MidpointRounding.AwayFromZero),
                            ["unrealizedCommission"] = Math.Round((additionalFields.SelectToken("item.commission")?.Value<double>() ?? 0) - sp.TotalCommission, 2, MidpointRounding.AwayFromZero),
                        },
                        ["account"] = additionalFields,
                        ["unrealizedProfitLoss"] = unrealizedProfitLossPositions,
                        ["openPositions"] = openPositions,
                        ["grossProfit"] = sp.GrossProfit,
                        ["grossLoss"] = sp.GrossLoss,
                        ["netProfit"] = sp.NetProfit,
                        ["netLiquidation"] = netLiquidation,
                        ["averageBarsInTrade"] = sp.AverageBarsInTrade,
                        ["averageEntryEfficiency"] = sp.AverageEntryEfficiency,
                        ["averageExitEfficiency"] = sp.AverageExitEfficiency,
                        ["averageTimeInMarket"] = sp.AverageTimeInMarket,
                        ["averageTimeInMarketSerializable"] = sp.AverageTimeInMarketSerializable,
                        ["averageTotalEfficiency"] = sp.AverageTotalEfficiency,
                        ["longestFlatPeriod"] = sp.LongestFlatPeriod,
                        ["longestFlatPeriodSerializable"] = sp.LongestFlatPeriodSerializable,
                        ["maxConsecutiveLoser"] = sp.MaxConsecutiveLoser,
                        ["maxConsecutiveWinner"] = sp.MaxConsecutiveWinner,
                        ["maxDate"] = sp.MaxDate,
                        ["maxTimeToRecover"] = sp.MaxTimeToRecover,
                        ["maxTimeToRecoverSerializable"] = sp.MaxTime2RecoverSerializable,
                        ["minDate"] = sp.MinDate,
                        ["monthlyStdDev"] = sp.MonthlyStdDev,
                        ["monthlyUlcer"] = sp.MonthlyUlcer,
                        ["needsUpdate"] = sp.NeedsUpdate,
                        ["probability"] = sp.Probability,
                        ["profitFactor"] = sp.ProfitFactor,
                        ["riskFreeReturn"] = sp.RiskFreeReturn,
                        ["rSquared"] = sp.RSquared,
                        ["sharpeRatio"] = sp.SharpeRatio,
                        ["sortinoRatio"] = sp.SortinoRatio,
                        ["totalCommission"] = sp.TotalCommission,
                        ["totalQuantity"] = sp.TotalQuantity,
                        ["totalSlippage"] = sp.TotalSlippage,
                        ["tradesCount"] = sp.TradesCount,
                        ["tradesPerDay"] = sp.TradesPerDay,
                        ["currency"] = new JObject
                        {
                            ["averageEtd"] = sp.Currency.AverageEtd,
                            ["averageMae"] = sp.Currency.AverageMae,
                            ["averageMfe"] = sp.Currency.AverageMfe,
                            ["averageProfit"] = sp.Currency.AverageProfit,
                            ["cumProfit"] = sp.Currency.CumProfit,
                            ["drawdown"] = sp.Currency.Drawdown,
                            ["largestLoser"] = sp.Currency.LargestLoser,
                            ["largestWinner"] = sp.Currency.LargestWinner,
                            ["profitPerMonth"] = sp.Currency.ProfitPerMonth,
                            ["stdDev"] = sp.Currency.StdDev,
                            ["turnaround"] = sp.Currency.Turnaround,
                            ["ulcer"] = sp.Currency.Ulcer
                        },
                        ["percent"] = new JObject
                        {
                            ["averageEtd"] = sp.Percent.AverageEtd,
                            ["averageMae"] = sp.Percent.AverageMae,
                            ["averageMfe"] = sp.Percent.AverageMfe,
                            ["averageProfit"] = sp.Percent.AverageProfit,
                            ["cumProfit"] = sp.Percent.CumProfit,
                            ["drawdown"] = sp.Percent.Drawdown,
                            ["largestLoser"] = sp.Percent.LargestLoser,
                            ["largestWinner"] = sp.Percent.LargestWinner,
                            ["profitPerMonth"] = sp.Percent.ProfitPerMonth,
                            ["stdDev"] = sp.Percent.StdDev,
                            ["turnaround"] = sp.Percent.Turnaround,
                            ["ulcer"] = sp.Percent.Ulcer
                        },
                        ["positionsSessionStart"] = sessionStart,
                    });
                }
            }

            // "sessionStart" echoes the epoch actually used, whether it was passed in or computed.
            return new JObject
            {
                ["epoch"] = GetUnixEpochTime(DateTime.Now),
                ["sessionStart"] = sessionStartEpoch,
                ["accounts"] = accountsArray
            };
        }

        /// <summary>
        /// Only the configuration uses args; the returned snapshot always uses the default session
        /// start and all accounts.
        /// </summary>
        public JObject MonitorPerformance(JObject args)
        {
            configManager.UpdateConfig(args);
            // Starts after the configuration update, so AccountManagement sees the new settings;
            // it receives its cancellation token from the runner.
            runner.RunInBackground(ct => AccountManagement(ct));

            return SessionPerformance(new JObject());
        }

        public JObject UpdateConfiguration(JObject args)
        {
            configManager.UpdateConfig(args);
            // An empty object acknowledges the update.
            return new JObject();
        }

        public JObject EvaluateTargets(JObject args)
        {
            // Configuration changes only when a "config" key is present, and then the whole args
            // object is passed on, not just that key.
            if (args?.TryGetValue("config", out _) == true)
            {
                configManager.UpdateConfig(args);
            }
            // This call is not awaited. Evaluation keeps running on the thread pool after this
            // method returns, any exception stays in the discarded task, and it stops through the
            // shared cts token.
            Task.Run(() => EvaluateTargetsAsync(cts.Token));
            // Only a JSON boolean true asks for a snapshot; the string "true" or a missing key
            // returns an empty object.
            if (args?.TryGetValue("performance", out var val) == true && val.Type == JTokenType.Boolean && val.Value<bool>() == true)
            {
                return SessionPerformance(new JObject());
            }
            return new JObject();
        }
    }
}
