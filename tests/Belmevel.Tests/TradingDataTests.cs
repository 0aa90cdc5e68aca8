/*
 * Checks what TradingDataHandler persists on its shared singleton. Local ids and order records
 * survive a save and reload, task mode without a task file makes AccountCenter.Init return null,
 * and an unforced save right after another save is skipped.
 */
using System;
using System.IO;
using Belmevel.BaseLib;
using Belmevel.TradeClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Belmevel.Tests
{
    [Collection("server")]
    public class TradingDataTests
    {
        private readonly TradingDataHandler handler_ = TradingDataHandler.Instance;

        [Fact]
        public void ReloadKeepsLocalIdsAndOrders()
        {
            var localId = handler_.FetchLocalId();
            // The order is stored under broker demo and account 10001, so its later lookup key is
            // "demo_10001".
            handler_.UpdateOrderInformation(new OrderInformation { LocalId = localId, BrokerName = "demo", AccountNo = "10001", MarketId = "m-reload" });
            handler_.SaveTradingData(true);

            Assert.True(handler_.InitTraderEnv());
            // After the reload the id counter resumes above the saved id, so new ids cannot repeat
            // ones issued before.
            Assert.True(handler_.FetchLocalId() > localId);
            Assert.True(handler_.CheckIsLocal(localId));
            Assert.False(handler_.CheckIsLocal(-1));
            Assert.True(handler_.GetCorrespondingLocalId("demo_10001", "m-reload", out var foundLocalId));
            Assert.Equal(localId, foundLocalId);
            // The same market id under another account id is not found, because the lookup needs
            // both the account id and the market id.
            Assert.False(handler_.GetCorrespondingLocalId("demo_20001", "m-reload", out _));
        }

        [Fact]
        public void TaskModeWithoutTaskFileFailsTheStart()
        {
            handler_.SaveTradingData(true);
            ConfigCenter.Instance.IsTaskMode = true;
            try
            {
                Assert.False(File.Exists(ServerFixture.DataFilePath("task")));
                Assert.Null(AccountCenter.Instance.Init());
            }
            finally
            {
                ConfigCenter.Instance.IsTaskMode = false;
            }
        }

        [Fact]
        public void SaveRightAfterASaveIsSkippedUnlessForced()
        {
            handler_.SaveTradingData(true);
            var localId = handler_.FetchLocalId();
            // This unforced save comes right after the forced one and is skipped. The file
            // therefore keeps a LastLocalId below the id just fetched until the forced save writes
            // it.
            handler_.SaveTradingData(false);
            Assert.True((int)JObject.Parse(File.ReadAllText(ServerFixture.DataFilePath("trading")))["LastLocalId"] < localId);
            handler_.SaveTradingData(true);
            Assert.Equal(localId, (int)JObject.Parse(File.ReadAllText(ServerFixture.DataFilePath("trading")))["LastLocalId"]);
        }
    }
}
