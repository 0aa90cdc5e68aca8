using System.Collections.Generic;
using System.Linq;
using Belmevel.TradeApiProtocol;
using Belmevel.TradeClient;
using Xunit;

namespace Belmevel.Tests
{
    /// <summary>
    /// The trading jobs through TradeAccount against the stand-in counter.
    /// </summary>
    [Collection("server")]
    public class BrokerTests
    {
        /// <summary>
        /// Sends one order of the given side, price and volume. The InsertOrderResult carries IsOK,
        /// the error info and the local and market ids that GetOrder and CancelOrder need later.
        /// </summary>
        private static InsertOrderResult Insert(TradeAccount account, OrderSideType side, string instrumentId, double price, int volume)
        {
            return account.InsertOrder(new InsertOrderField { InstrumentId = instrumentId, OrderSide = side, Price = price, Volume = volume });
        }

        [Fact]
        public void BuyAtLastPriceFillsAndShowsAfterRefresh()
        {
            var account = ServerFixture.Account("10001");
            account.Refresh();
            // Baseline figures, because earlier tests may already have traded on this shared
            // account.
            var cash = account.AvailableCash;
            var totalVolume = account.GetPosition("600000.SH").TotalVolume;

            // A buy at 10.0 fills in full, in contrast to the 9.0 buy of the next test, which
            // stays Queued.
            var result = Insert(account, OrderSideType.Buy, "600000.SH", 10.0, 100);
            Assert.True(result.IsOK);
            account.Refresh();

            var order = account.GetOrder(result.LocalId, result.MarketId);
            Assert.Equal(OrderStatusType.ReceiveSucceed, order.Status);
            Assert.Equal(100, order.TradedVolume);
            Assert.Equal(totalVolume + 100, account.GetPosition("600000.SH").TotalVolume);
            // 100 shares at 10.0 take 1000 from available cash. Balance still equals available
            // plus frozen cash.
            Assert.Equal(cash - 1000, account.AvailableCash, 6);
            Assert.Equal(account.AvailableCash + account.FrozenCash, account.Balance, 6);
        }

        [Fact]
        public void RestingBuyIsCancelledAndFreesItsCash()
        {
            var account = ServerFixture.Account("10001");
            account.Refresh();
            var frozenCash = account.FrozenCash;
            var result = Insert(account, OrderSideType.Buy, "600000.SH", 9.0, 200);
            account.Refresh();
            // The resting buy freezes its full value, 9.0 × 200 = 1800, on top of the baseline.
            Assert.Equal(frozenCash + 1800, account.FrozenCash, 6);
            var order = account.GetOrder(result.LocalId, result.MarketId);
            Assert.Equal(OrderStatusType.Queued, order.Status);

            var cancelResult = account.CancelOrder(new CancelOrderField { TargetLocalId = result.LocalId, TargetMarketId = result.MarketId });
            Assert.True(cancelResult.IsOK);
            // CancelOrder moves the local order to InCanceling at once. The Rejected end state and
            // the release of the 1800 frozen cash show only after the next Refresh.
            Assert.Equal(OrderStatusType.InCanceling, order.Status);
            account.Refresh();
            Assert.Equal(OrderStatusType.Rejected, order.Status);
            Assert.Equal(frozenCash, account.FrozenCash, 6);

            var again = account.CancelOrder(new CancelOrderField { TargetLocalId = result.LocalId, TargetMarketId = result.MarketId });
            // A second cancel of an order already settled is answered with OrderSettled, not with
            // IsOK.
            Assert.Equal(TransactionErrorCode.OrderSettled, again.ErrorInfo.ErrorCode);
        }

        [Fact]
        public void BatchCancelEndsEveryPendingOrder()
        {
            var account = ServerFixture.Account("10001");
            account.Refresh();
            Insert(account, OrderSideType.Buy, "000001.SZ", 11.0, 100);
            Insert(account, OrderSideType.Sell, "000001.SZ", 13.0, 100);
            account.Refresh();
            var pendingOrderList = account.GetAllPendingOrderList();
            // At least the two new orders are pending; earlier tests may have left more.
            Assert.True(pendingOrderList.Count >= 2);

            // One CancelOrderField is built per pending order. The batch must return one result
            // per request, all of them OK.
            var resultList = account.BatchCancelOrders(pendingOrderList.Select(order => new CancelOrderField { TargetLocalId = order.LocalId, TargetMarketId = order.MarketId }).ToList());
            Assert.Equal(pendingOrderList.Count, resultList.Count);
            Assert.All(resultList, result => Assert.True(result.IsOK));
            account.Refresh();
            Assert.Empty(account.GetAllPendingOrderList());
            // The sell of 100 had frozen sellable volume. After the batch cancel, sellable reads
            // 5000 again, so no cancelled order still holds any.
            Assert.Equal(5000, account.GetPosition("000001.SZ").SellableVolume);
        }

        [Fact]
        public void SellBeyondSellableIsRefusedWithItsError()
        {
            var account = ServerFixture.Account("10001");
            account.Refresh();
            var sellableVolume = account.GetPosition("600000.SH").SellableVolume;
            // 100000 shares exceed what the position can sell. The insert fails with
            // NotEnoughVolume, but the order is still recorded locally as Rejected and freezes no
            // sellable volume.
            var result = Insert(account, OrderSideType.Sell, "600000.SH", 10.0, 100000);
            Assert.False(result.IsOK);
            Assert.Equal(TransactionErrorCode.NotEnoughVolume, result.ErrorInfo.ErrorCode);
            var order = account.GetOrder(result.LocalId, result.MarketId);
            Assert.Equal(OrderStatusType.Rejected, order.Status);
            Assert.Equal(sellableVolume, account.GetPosition("600000.SH").SellableVolume);
        }

        [Fact]
        public void RestartRebuildsInitialVolumeAndKnowsItsOrders()
        {
            // A separate TradeAccount built from the settings, not the AccountCenter one, so that
            // Release and a second instance can stand in for a program restart.
            var account = ServerFixture.NewAccount("60001");
            account.Refresh();
            var buy = Insert(account, OrderSideType.Buy, "600000.SH", 10.0, 1000);
            var sell = Insert(account, OrderSideType.Sell, "600000.SH", 10.0, 300);
            account.Release();

            var restarted = ServerFixture.NewAccount("60001");
            restarted.Refresh();
            var position = restarted.GetPosition("600000.SH");
            // Rebuilt from the counter: total 1500 includes the buy of 1000 and the sell of 300.
            // InitVolume is therefore 1500 − 1000 + 300 = 800.
            Assert.Equal(1500, position.TotalVolume);
            Assert.Equal(800, position.InitVolume);
            // Orders placed by the released instance are still recognised as local after the
            // restart.
            Assert.True(restarted.GetOrder(buy.LocalId, buy.MarketId).IsLocalOrder);
            Assert.True(restarted.GetOrder(sell.LocalId, sell.MarketId).IsLocalOrder);
        }
    }
}
