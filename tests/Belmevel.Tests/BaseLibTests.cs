/*
 * Checks the pure instrument helpers in Utils and the price precision from ConfigCenter, and that
 * AccountCenter.Init refuses an enabled account id that has no trade account settings. It also
 * traces a T0Task's remain and traded volumes through an order's insert, fill and cancel. The
 * class joins the "server" collection, so it runs with ServerFixture's loaded settings and
 * logged-in singletons. Like every test in the assembly, it runs one at a time.
 */
using System;
using System.Collections.Generic;
using Belmevel.BaseLib;
using Belmevel.TradeClient;
using Xunit;

namespace Belmevel.Tests
{
    [Collection("server")]
    public class BaseLibTests
    {
        [Fact]
        public void InstrumentRules()
        {
            Assert.Equal("600000.SH", Utils.NormalizeShanghaiInstrumentId("600000"));
            Assert.Equal("000001.SZ", Utils.NormalizeShenzhenInstrumentId("000001"));
            Assert.True(Utils.IsShanghaiExchangeInstrument("600000.SH"));
            Assert.False(Utils.IsShanghaiExchangeInstrument("000001.SZ"));
            Assert.True(Utils.IsShenzhenExchangeInstrument("000001.SZ"));
            Assert.True(Utils.IsStarInstrument("688981.SH"));
            Assert.True(Utils.IsStarInstrument("689009.SH"));
            Assert.False(Utils.IsStarInstrument("600000.SH"));
            // Shanghai bond codes of several prefixes pass, while 159919.SZ below is not treated
            // as a bond.
            Assert.True(Utils.IsBondInstrument("019547.SH"));
            Assert.True(Utils.IsBondInstrument("113050.SH"));
            Assert.True(Utils.IsBondInstrument("204001.SH"));
            Assert.True(Utils.IsBondInstrument("128136.SZ"));
            Assert.False(Utils.IsBondInstrument("600000.SH"));
            Assert.False(Utils.IsBondInstrument("159919.SZ"));
            // The minimum order differs by board: the STAR code gives 200, the Shanghai bond gives
            // 10 and the Shenzhen stock gives 100.
            Assert.Equal(200, Utils.GetMinimumOrderVolume("688981.SH"));
            Assert.Equal(10, Utils.GetMinimumOrderVolume("113050.SH"));
            Assert.Equal(100, Utils.GetMinimumOrderVolume("000001.SZ"));
            // The lot base for a bond is 10 and for a stock is 100. FloorTo rounds down to a whole
            // base, so 999 becomes 900.
            Assert.Equal(10, Utils.GetVolumeBase("128136.SZ"));
            Assert.Equal(100, Utils.GetVolumeBase("600000.SH"));
            Assert.Equal(900, Utils.FloorTo(999, 100));
            // ConfigCenter gives 510300.SH three price decimals, against two for the ordinary
            // stock 600000.SH.
            Assert.Equal(3, ConfigCenter.Instance.GetInstrumentPriceFormat("510300.SH").Precision);
            Assert.Equal(2, ConfigCenter.Instance.GetInstrumentPriceFormat("600000.SH").Precision);
        }

        [Fact]
        public void StartRefusesAnEnabledAccountWithoutSettings()
        {
            var preference = ConfigCenter.Instance.PreferenceConfigSection;
            // Keeps the shared set so the finally block can put it back. ConfigCenter.Instance is
            // one object for every test in the collection.
            var enabledAccountIdSet = preference.EnabledAccountIdSet;
            TradingDataHandler.Instance.SaveTradingData(true);
            // demo_99999 is enabled here, yet it has no trade account config, as the next
            // assertion shows. Init must therefore throw an Exception whose message names that id.
            preference.EnabledAccountIdSet = new HashSet<string> { "demo_99999" };
            try
            {
                Assert.Null(ConfigCenter.Instance.GetTradeAccountConfig("demo_99999"));
                var ex = Assert.Throws<Exception>(() => AccountCenter.Instance.Init());
                Assert.Contains("demo_99999", ex.Message);
            }
            finally
            {
                // Restores the enabled set, so later tests that call AccountCenter or read the
                // settings see the fixture's accounts again.
                preference.EnabledAccountIdSet = enabledAccountIdSet;
            }
        }

        [Fact]
        public void TaskRemainVolumeThroughInsertFillAndCancel()
        {
            // Tracing a task of 1000: inserting 300 for order 7 leaves 700. A fill of 100 leaves
            // the remain at 700, because the insert already counted those shares, and it raises
            // the traded volume to 100.
            var task = new T0Task { Task = new T0TaskRecord { BrokerName = "demo", AccountNo = "1", InstrumentId = "600000.SH", Direction = "b", TaskVolume = 1000 } };
            task.RecordOrderForInsert(7, 300);
            Assert.Equal(700, task.RemainVolume);
            task.RecordOrderForTransaction(7, 100, 1000);
            Assert.Equal(700, task.RemainVolume);
            Assert.Equal(100, task.TradedVolume);
            // Cancelling 200 of order 7 gives those 200 back, 700 + 200 = 900. A second cancel of
            // the same 200 for the same order leaves 900, so a cancel is counted only once per
            // order.
            task.RecordOrderForCancelOrError(7, 200);
            Assert.Equal(900, task.RemainVolume);
            task.RecordOrderForCancelOrError(7, 200);
            Assert.Equal(900, task.RemainVolume);
        }
    }
}
