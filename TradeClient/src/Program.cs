/*
 * The console entry point. Main loads the settings from the path in the first argument, or from
 * config.json beside the program, then initialises the accounts, starts market data and attaches
 * printing handlers to each account. A timer then refreshes all accounts every GlobalTimerInterval
 * ms, while input lines are read until "quit" or end of input. Each line is split into words and
 * handed to RunCommand, which finds the account named by the second word and calls TradeAccount or
 * MarketDataHandler. On exit the timer is disposed first, then market data stops and the accounts
 * are released.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Belmevel.BaseLib;
using Belmevel.TradeApiProtocol;

namespace Belmevel.TradeClient
{
    /// <summary>
    /// The console start: loads the settings, logs the accounts in, starts the market data and the
    /// refresh timer, prints the account events and runs the typed commands.
    /// </summary>
    public static class Program
    {
        private const string Usage = "commands: accounts | positions ACCOUNT | orders ACCOUNT | order ACCOUNT SIDE INSTRUMENT PRICE VOLUME"
            + " | capacity ACCOUNT SIDE INSTRUMENT PRICE [VOLUME] | cancel ACCOUNT LOCALID [MARKETID] | cancelall ACCOUNT"
            + " | sub INSTRUMENT | unsub INSTRUMENT | quote INSTRUMENT | quit";

        public static int Main(string[] args)
        {
            // Adds the legacy code page encodings that .NET Core lacks otherwise; it must run
            // before anything asks for one.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            List<string> accountIdList;
            try
            {
                // An exception from loading or from account init is caught below and ends the
                // program with exit code 1.
                ConfigCenter.Instance.Load(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "config.json"));
                accountIdList = AccountCenter.Instance.Init();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"init failed: {ex.Message}");
                return 1;
            }
            // A null list from Init is the second failure path, reported apart from an exception
            // and also ending with code 1.
            if (accountIdList == null)
            {
                Console.WriteLine("init failed: trading data or task file could not be loaded");
                return 1;
            }

            var mdHandler = MarketDataHandler.Instance;
            mdHandler.Init();
            // A failed market data init is only printed; Start still runs and trading goes on.
            if (mdHandler.MdWorkingStatus != MarketDataHandler.MdStatus.kOK)
            {
                Console.WriteLine($"market data init failed: {mdHandler.InitErrorMessage}");
            }
            mdHandler.Start();
            // The handler is attached after Start, so ticks raised before this line are not
            // printed.
            mdHandler.TickDataUpdated += tick => Console.WriteLine($"tick {tick.InstrumentId} {tick.InstrumentName} last {tick.LastPrice}"
                + $" bid1 {tick.BidPrice1}x{tick.BidVolume1} ask1 {tick.AskPrice1}x{tick.AskVolume1} upper {tick.UpperLimitPrice} lower {tick.LowerLimitPrice}");

            // The list is taken once, so the handlers go onto the accounts that exist now, the
            // combo account included when it is present.
            var accountList = GetAccountList();
            foreach (var account in accountList)
            {
                account.AccountUpdated += (accountId, updatedDataDict) => Console.WriteLine($"event AccountUpdated {accountId}: {string.Join(", ", updatedDataDict.Keys)}");
                account.OrderResultUpdated += (accountId, orderList) => Console.WriteLine($"event OrderResultUpdated {accountId}: "
                    + string.Join(", ", orderList.Select(order => $"{order.LocalId}/{order.MarketId} {order.Status}")));
                account.BalanceUpdated += tradeAccount => Console.WriteLine($"event BalanceUpdated {tradeAccount.AccountId}: cash {tradeAccount.AvailableCash}");
                account.InstrumentNameUpdated += (instrumentIdList, instrumentNameList) => Console.WriteLine($"event InstrumentNameUpdated: "
                    + string.Join(", ", instrumentIdList.Zip(instrumentNameList, (id, name) => $"{id} {name}")));
            }
            Console.WriteLine($"logged in: {string.Join(", ", accountList.Select(account => account.AccountId))}");

            var interval = ConfigCenter.Instance.GlobalConfigSection.GlobalTimerInterval;
            // A due time of 0 fires the refresh at once, then every interval ms on thread-pool
            // threads, so refreshes run alongside the typed commands and may overlap each other.
            // The using disposes the timer when the loop ends, before Stop and Release.
            using (new Timer(_ => AccountCenter.Instance.RefreshAllAccounts(), null, 0, interval))
            {
                Console.WriteLine(Usage);
                string line;
                // Ends on end of input, where ReadLine gives null, or on "quit" with any
                // surrounding spaces.
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    // Parse errors print the usage instead of ending the program: a bad number
                    // throws FormatException, an unknown side name ArgumentException, and a
                    // missing word IndexOutOfRangeException.
                    try
                    {
                        // RemoveEmptyEntries drops the empty words left by repeated spaces, so
                        // "orders  A" gives ["orders", "A"].
                        if (!RunCommand(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
                        {
                            Console.WriteLine(Usage);
                        }
                    }
                    catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is IndexOutOfRangeException)
                    {
                        Console.WriteLine(Usage);
                    }
                }
            }

            MarketDataHandler.Instance.Stop();
            AccountCenter.Instance.Release();
            return 0;
        }

        /// <summary>
        /// Every account, the combo's included when combo mode is on.
        /// </summary>
        private static List<TradeAccount> GetAccountList()
        {
            // Appends the combo account and drops it again when GetComboTradeAccount gives null.
            return AccountCenter.Instance.GetAllTradeAccounts().Append(AccountCenter.Instance.GetComboTradeAccount()).Where(account => account != null).ToList();
        }

        private static TradeAccount FindAccount(string accountId)
        {
            // The combo id is checked first; every other id goes to GetTradeAccount, and a null
            // result makes RunCommand treat the account as not found.
            return accountId == AccountCenter.Instance.GetComboAccountId() ? AccountCenter.Instance.GetComboTradeAccount() : AccountCenter.Instance.GetTradeAccount(accountId);
        }

        /// <summary>
        /// The combo account keeps its orders in its sub-accounts' positions.
        /// </summary>
        private static List<Order> GetOrderList(TradeAccount account, bool pendingOnly)
        {
            if (account.IsComboAccount)
            {
                // Flattens the order lists of all positions into one list.
                return account.GetAllPositions().SelectMany(position => pendingOnly ? position.GetAllPendingOrderList() : position.GetAllOrderList()).ToList();
            }
            return pendingOnly ? account.GetAllPendingOrderList() : account.GetAllOrderList();
        }

        /// <summary>
        /// The invariant culture makes "10.5" parse the same under every locale; "10,5" throws
        /// FormatException.
        /// </summary>
        private static double ParseDouble(string text) => double.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>
        /// False for a wrong command or argument.
        /// </summary>
        private static bool RunCommand(string[] words)
        {
            // A blank line does nothing and prints no usage.
            if (words.Length == 0)
            {
                return true;
            }
            var mdHandler = MarketDataHandler.Instance;
            // Looked up for any command with a second word; for sub, unsub and quote that word is
            // an instrument and the result goes unused.
            var account = words.Length > 1 ? FindAccount(words[1]) : null;
            // A case whose guard fails, such as "positions X" for an unknown account or a wrong
            // word count, falls to default and prints the usage.
            switch (words[0])
            {
                case "accounts":
                    foreach (var item in GetAccountList())
                    {
                        Console.WriteLine($"{item.AccountId} {item.Desc} cash {item.AvailableCash:F2} frozen {item.FrozenCash:F2} balance {item.Balance:F2}"
                            + $" marketcap {item.MarketCap:F2} t0profit {item.T0Profit:F2} floating {item.FloatingProfit:F2} total {item.TotalAsset:F2}");
                    }
                    return true;
                case "positions" when account != null:
                    foreach (var position in account.GetAllPositions())
                    {
                        Console.WriteLine($"{position.InstrumentId} {position.InstrumentName} total {position.TotalVolume} sellable {position.SellableVolume}"
                            + $" sellable-after-risk {position.SellableVolumePreRisk} frozen {position.FrozenSellableVolume} t0 {position.T0Volume}"
                            + $" t0profit {position.T0Profit:F2} floating {position.FloatingProfit:F2} marketcap {position.MarketCap:F2}");
                    }
                    return true;
                case "orders" when account != null:
                    foreach (var order in GetOrderList(account, false))
                    {
                        Console.WriteLine($"{order.AccountId} {order.LocalId}/{order.MarketId} {order.OrderTime} {order.InstrumentId} {order.InstrumentName} {order.OrderSide}"
                            + $" {order.OrderPrice} x {order.InitVolume} traded {order.TradedVolume} @ {order.TradedPrice} {order.Status}"
                            + $" {(order.IsLocalOrder ? "local" : "counter")} {order.ErrorInfo?.ErrorCode} {order.ErrorInfo?.ErrorMsg}");
                    }
                    return true;
                // The words are order ACCOUNT SIDE INSTRUMENT PRICE VOLUME; SIDE must name an
                // OrderSideType member exactly, since this Enum.Parse overload is case-sensitive.
                case "order" when account != null && words.Length == 6:
                    var result = account.InsertOrder(new InsertOrderField
                    {
                        InstrumentId = words[3],
                        OrderSide = Enum.Parse<OrderSideType>(words[2]),
                        Price = ParseDouble(words[4]),
                        Volume = int.Parse(words[5]),
                    });
                    Console.WriteLine($"order {(result.IsOK ? "accepted" : "refused")}: local id {result.LocalId}, market id {result.MarketId}, {result.OrderStatus}"
                        + $" {result.ErrorInfo?.ErrorCode} {result.ErrorInfo?.ErrorMsg}");
                    return true;
                case "capacity" when account != null && (words.Length == 5 || words.Length == 6):
                    // VOLUME is optional and 0 is passed when it is left out; the capacity the
                    // account allows comes back in validVolume.
                    var pass = account.CheckPreRiskVolume(words[3], Enum.Parse<OrderSideType>(words[2]), out var validVolume, ParseDouble(words[4]), words.Length == 6 ? int.Parse(words[5]) : 0);
                    Console.WriteLine($"capacity {validVolume}, {(pass ? "passes" : "refused")}");
                    return true;
                case "cancel" when account != null && (words.Length == 3 || words.Length == 4):
                    var localId = int.Parse(words[2]);
                    // "-1" stands for no market id, the same marker OrderIdDefinition treats as
                    // unassigned.
                    var marketId = words.Length == 4 ? words[3] : "-1";
                    // Takes the first order with the local id, or with the market id when one is
                    // given. When none matches, the cancel is still sent with a null AccountId.
                    var target = GetOrderList(account, false).FirstOrDefault(order => order.LocalId == localId || (marketId != "-1" && order.MarketId == marketId));
                    var cancelResult = account.CancelOrder(new CancelOrderField { AccountId = target?.AccountId, TargetLocalId = localId, TargetMarketId = marketId });
                    Console.WriteLine($"cancel {(cancelResult.IsOK ? "sent" : "refused")}: {cancelResult.ErrorInfo?.ErrorCode} {cancelResult.ErrorInfo?.ErrorMsg}");
                    return true;
                case "cancelall" when account != null:
                    // Takes only pending orders; each field carries the order's own AccountId,
                    // which for the combo account comes from its sub-accounts' orders.
                    var fieldList = GetOrderList(account, true).Select(order => new CancelOrderField { AccountId = order.AccountId, TargetLocalId = order.LocalId, TargetMarketId = order.MarketId }).ToList();
                    foreach (var item in account.BatchCancelOrders(fieldList))
                    {
                        Console.WriteLine($"cancel {item.TargetLocalId}/{item.TargetMarketId} {(item.IsOK ? "sent" : "refused")}: {item.ErrorInfo?.ErrorCode} {item.ErrorInfo?.ErrorMsg}");
                    }
                    return true;
                case "sub" when words.Length == 2:
                    mdHandler.SubscribeMarketData(words[1]);
                    return true;
                case "unsub" when words.Length == 2:
                    mdHandler.UnSubscribeMarketData(words[1]);
                    return true;
                case "quote" when words.Length == 2:
                    var tick = mdHandler.GetLastTickData(words[1]);
                    // Prints a fallback line when MarketDataHandler has no tick stored for the
                    // instrument.
                    Console.WriteLine(tick == null ? $"no tick for {words[1]}" : $"{tick.InstrumentId} {tick.InstrumentName} last {tick.LastPrice} open {tick.OpenPrice}"
                        + $" preclose {tick.PreClosePrice} bid1 {tick.BidPrice1}x{tick.BidVolume1} ask1 {tick.AskPrice1}x{tick.AskVolume1}");
                    return true;
                default:
                    return false;
            }
        }
    }
}
