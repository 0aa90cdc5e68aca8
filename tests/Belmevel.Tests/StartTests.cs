/*
 * Tests the trade client against the accounts that ServerFixture serves: how a combo account
 * splits orders, how start-up fails, short selling on a credit account, and volume limits in task
 * mode. MakeCombo attaches sub-accounts to a fresh combo. ComboInsert sends one combo order and
 * takes a snapshot of local ids first, so that it reads back only the orders that combo order
 * created. The tests change settings on the ConfigCenter and TradingDataHandler singletons. That
 * is why several tests restore them in finally blocks, and why the "server" collection keeps these
 * tests from running in parallel with TradingDataTests.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Belmevel.BaseLib;
using Belmevel.TradeApiProtocol;
using Belmevel.TradeClient;
using Newtonsoft.Json;
using Xunit;

namespace Belmevel.Tests
{
    [Collection("server")]
    public class StartTests
    {
        private static ComboTradeAccount MakeCombo(params TradeAccount[] subAccountList)
        {
            var combo = new ComboTradeAccount();
            combo.Init(new AccountConfig { AccountId = "Combo_", AccountInformation = new AccountInformation { BrokerName = "Combo", AccountNo = "", ApiType = "combo" } });
            foreach (var subAccount in subAccountList)
            {
                // Refresh runs only when the position list is empty, so an account that already
                // holds positions from earlier use is attached as it is.
                if (subAccount.GetAllPositions().Count == 0)
                {
                    subAccount.Refresh();
                }
                combo.AttachSubAccount(subAccount);
            }
            return combo;
        }

        /// <summary>
        /// Inserts through the combo and returns the volumes of the new orders of each sub-account.
        /// </summary>
        private static List<List<int>> ComboInsert(OrderSideType side, string instrumentId, double price, int volume, int expectedOrderCount)
        {
            var subAccountList = new[] { ServerFixture.Account("50001"), ServerFixture.Account("50002") };
            var combo = MakeCombo(subAccountList);
            // One set of existing local ids per sub-account, indexed like subAccountList, so that
            // orders left by earlier tests are excluded from the result.
            var before = subAccountList.Select(account => account.GetAllLocalOrderList().Select(order => order.LocalId).ToHashSet()).ToList();
            Assert.True(combo.InsertOrder(new InsertOrderField { InstrumentId = instrumentId, OrderSide = side, Price = price, Volume = volume }).IsOK);
            // Each list is sorted by LocalId, so auto-split chunks come out in the order they were
            // created.
            List<List<int>> NewVolumes() => subAccountList.Select((account, i) => account.GetAllLocalOrderList()
                .Where(order => !before[i].Contains(order.LocalId)).OrderBy(order => order.LocalId).Select(order => order.InitVolume).ToList()).ToList();
            // The wait ends when both sub-accounts together show the expected number of new
            // orders. That is 2 for a plain split and 6 for two 700-share halves cut into 300, 300
            // and 100.
            ServerFixture.WaitFor(() => NewVolumes().Sum(list => list.Count) >= expectedOrderCount);
            // The resting orders are cancelled so that the broker's cash and volume serve the next test.
            foreach (var account in subAccountList)
            {
                // Only unsettled orders are cancelled, and each cancel targets both the order's
                // LocalId and its MarketId.
                account.BatchCancelOrders(account.GetAllLocalOrderList().Where(order => !order.IsSettled)
                    .Select(order => new CancelOrderField { AccountId = order.AccountId, TargetLocalId = order.LocalId, TargetMarketId = order.MarketId }).ToList());
            }
            return NewVolumes();
        }

        /// <summary>
        /// 100000 and 50000 cash at 9.00 with a 0.001 fee: capacities 11100 and 5500; custom weights 1:2.
        /// </summary>
        [Theory]
        [InlineData(ComboAccountOrderStrategy.WeightByAvailableCash, 2100, 900)]
        [InlineData(ComboAccountOrderStrategy.StraightAverage, 1500, 1500)]
        [InlineData(ComboAccountOrderStrategy.CustomConfigWeight, 1000, 2000)]
        [InlineData(ComboAccountOrderStrategy.WeightByTotalAsset, 2000, 1000)]
        public void ComboBuySplitsByStrategy(ComboAccountOrderStrategy strategy, int firstVolume, int secondVolume)
        {
            // The strategy is global and never reset, so each InlineData row sets its own. With
            // StraightAverage, 3000 becomes 1500 and 1500. With custom weights 1:2, it becomes
            // 1000 and 2000.
            ConfigCenter.Instance.PreferenceConfigSection.ChosenComboOrderStrategy = strategy;
            // The expected count is 2 because each sub-account gets one order.
            var volumes = ComboInsert(OrderSideType.Buy, "600000.SH", 9.0, 3000, 2);
            Assert.Equal(new List<int> { firstVolume }, volumes[0]);
            Assert.Equal(new List<int> { secondVolume }, volumes[1]);
        }

        [Fact]
        public void ComboAutoSplitSendsChunks()
        {
            var preference = ConfigCenter.Instance.PreferenceConfigSection;
            // The straight average gives each sub-account 700. A chunk size of 300 then cuts 700
            // into 300, 300 and 100.
            preference.ChosenComboOrderStrategy = ComboAccountOrderStrategy.StraightAverage;
            preference.EnableAutoSplitOrder = true;
            preference.AutoSplitOrderNumber = 300;
            try
            {
                var volumes = ComboInsert(OrderSideType.Buy, "600000.SH", 9.0, 1400, 6);
                Assert.Equal(new List<int> { 300, 300, 100 }, volumes[0]);
                Assert.Equal(new List<int> { 300, 300, 100 }, volumes[1]);
            }
            finally
            {
                // Only auto-split is switched back off here, and the StraightAverage strategy
                // stays set for later tests.
                preference.EnableAutoSplitOrder = false;
            }
        }

        /// <summary>
        /// A sell is weighted by sellable volume; an odd remainder under one lot is sold with the rest.
        /// </summary>
        [Fact]
        public void ComboSellKeepsNoOddRemainder()
        {
            // Of the 1550 shares, 1050 go to the first account and 500 to the second, so the
            // 50-share remainder travels with the first sub-order.
            var volumes = ComboInsert(OrderSideType.Sell, "000001.SZ", 13.0, 1550, 2);
            Assert.Equal(new List<int> { 1050 }, volumes[0]);
            Assert.Equal(new List<int> { 500 }, volumes[1]);

            // Every share rounds to nothing: no sub-order is sent and the combo order is refused.
            var combo = MakeCombo(ServerFixture.Account("50001"), ServerFixture.Account("50002"));
            // A 50-share sell is less than one 100-share lot in total, so no weighting can give
            // any sub-account a whole lot.
            var result = combo.InsertOrder(new InsertOrderField { InstrumentId = "000001.SZ", OrderSide = OrderSideType.Sell, Price = 13.0, Volume = 50 });
            Assert.Equal(TransactionErrorCode.InvalidOrderVolume, result.ErrorInfo.ErrorCode);
        }

        [Fact]
        public void UnreadableSettingsEndTheStart()
        {
            // The path does not exist, and Main reports the failed settings read by returning 1.
            Assert.Equal(1, Program.Main(new[] { "no-such.json" }));
        }

        /// <summary>
        /// The status host is reached through the tests' proxy, whose stand-in server answers 404.
        /// </summary>
        [Fact]
        public async Task StatusCheckPassesWhenTheHostFails()
        {
            Assert.True(await AccountCenter.NeverDie());
        }

        [Fact]
        public void ShortOnlyOnTheCreditAccount()
        {
            var credit = ServerFixture.Account("30001");
            // Account 30001 is served as a CreditTradeAccount, and only that type accepts the
            // Short side here.
            Assert.IsType<CreditTradeAccount>(credit);
            Assert.True(credit.IsCreditEnabled);
            var field = new InsertOrderField { InstrumentId = "600000.SH", OrderSide = OrderSideType.Short, Price = 10.0, Volume = 100 };
            var result = credit.InsertOrder(field);
            Assert.True(result.IsOK);
            // After the 100-share short is accepted, the pre-risk check still reports 1000000
            // shares available to short.
            Assert.True(credit.CheckPreRiskVolume("600000.SH", OrderSideType.Short, out var validVolume));
            Assert.Equal(1000000, validVolume);

            var normal = ServerFixture.Account("10001");
            // The same field sent to ordinary account 10001 is refused with NotSupportOrderSide,
            // not with a volume error.
            Assert.Equal(TransactionErrorCode.NotSupportOrderSide, normal.InsertOrder(field).ErrorInfo.ErrorCode);
        }

        [Fact]
        public void TaskBoundsCapacity()
        {
            var handler = TradingDataHandler.Instance;
            // A forced save first writes the current trading data, so InitTraderEnv below reloads
            // that data together with the new task file.
            handler.SaveTradingData(true);
            var task = new T0TaskRecord { BrokerName = "demo", AccountNo = "40001", InstrumentId = "600000.SH", Direction = "b", TaskVolume = 300, StrategyName = "overnight" };
            var redeemTask = new T0TaskRecord { BrokerName = "demo", AccountNo = "40001", InstrumentId = "510300.SH", Direction = "s", TaskVolume = 200, StrategyName = "overnight" };
            // The file holds a buy task of 300 shares of 600000.SH and an "s" task of 200 shares
            // of 510300.SH, both for demo/40001.
            File.WriteAllText(ServerFixture.DataFilePath("task"), JsonConvert.SerializeObject(new[] { task, redeemTask }));
            ConfigCenter.Instance.IsTaskMode = true;
            try
            {
                Assert.True(handler.InitTraderEnv());
                // Both tasks share one account, so the unique list has a single id, built as
                // BrokerName_AccountNo.
                Assert.Equal(new List<string> { "demo_40001" }, handler.GetUniqueAccountIdFromT0Task());
                var account = ServerFixture.NewAccount("40001");
                account.Refresh();
                // The buy is capped at the task's 300 shares. A sell against a "b" task is refused
                // with 0, and an ETF redeem of 200 passes under the "s" task.
                Assert.True(account.CheckPreRiskVolume("600000.SH", OrderSideType.Buy, out var validVolume, 10.0));
                Assert.Equal(300, validVolume);
                Assert.False(account.CheckPreRiskVolume("600000.SH", OrderSideType.Sell, out validVolume, 10.0, 100));
                Assert.Equal(0, validVolume);
                Assert.True(account.CheckPreRiskVolume("510300.SH", OrderSideType.ETFRedeem, out validVolume, 4.0, 200));
                Assert.True(account.GetPosition("600000.SH").IsOvernight);
            }
            finally
            {
                // Task mode is switched off, the file is removed, and a save and reload follow, so
                // later tests start without any tasks loaded.
                ConfigCenter.Instance.IsTaskMode = false;
                File.Delete(ServerFixture.DataFilePath("task"));
                handler.SaveTradingData(true);
                handler.InitTraderEnv();
            }
        }
    }
}
