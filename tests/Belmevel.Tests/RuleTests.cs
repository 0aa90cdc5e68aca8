/*
 * Exercises the rules underneath trading without the counter. Covered are error info and result
 * types, Order status transitions on insert results, reports and cancels, and Position sell
 * freezing, fills, release and profits. ComboPosition sums over sub positions are checked too.
 * Orders and positions are built directly, with a fixture account as owner, and fed hand-made
 * InsertOrderResult and OrderData. Only the capacity test reads live state, from account 40001
 * after a Refresh.
 */
using Belmevel.BaseLib;
using Belmevel.TradeApiProtocol;
using Belmevel.TradeClient;
using Xunit;

namespace Belmevel.Tests
{
    /// <summary>
    /// The first commit's own rules that the jobs rest on.
    /// </summary>
    [Collection("server")]
    public class RuleTests
    {
        /// <summary>
        /// Resolved through ServerFixture on every use, so it is always the AccountCenter instance
        /// of account 10001.
        /// </summary>
        private static TradeAccount Account => ServerFixture.Account("10001");

        /// <summary>
        /// A Submitted order of 300 on 600036.SH with market id "-1", the same value
        /// FromInsertOrderField gives when no market id is known.
        /// </summary>
        private static Order NewOrder(int localId, OrderSideType side = OrderSideType.Buy, double price = 10.0)
        {
            return new Order(new Position("600036.SH", "", Account), true, localId, "-1", OrderStatusType.Submitted, side, OrderPriceType.Fixed, 300, price);
        }

        /// <summary>
        /// A report for an order of 300 at 10.0. Only the market id, status, traded volume and
        /// price, and the local id where given, vary between calls.
        /// </summary>
        private static OrderData Report(string marketId, OrderStatusType status, int tradedVolume, double tradedPrice = 10.0, int localId = -1)
        {
            return new OrderData { LocalId = localId, MarketId = marketId, OrderVolume = 300, OrderPrice = 10.0, OrderStatus = status, TradedVolume = tradedVolume, TradedPrice = tradedPrice };
        }

        [Fact]
        public void ProtocolResults()
        {
            var info = new TransactionErrorInfo { ErrorCode = TransactionErrorCode.General, ErrorMsg = "a" };
            // An update with the same error code keeps the old message and returns false. A
            // different code replaces the message and returns true; a null update returns false.
            Assert.False(info.Update(new TransactionErrorInfo { ErrorCode = TransactionErrorCode.General, ErrorMsg = "b" }));
            Assert.Equal("a", info.ErrorMsg);
            Assert.True(info.Update(new TransactionErrorInfo { ErrorCode = TransactionErrorCode.NotEnoughCash, ErrorMsg = "c" }));
            Assert.Equal("c", info.ErrorMsg);
            Assert.False(info.Update(null));

            Assert.Null(InsertOrderResult.FromInsertOrderField(null));
            var result = InsertOrderResult.FromInsertOrderField(new InsertOrderField { BrokerName = "demo", AccountNo = "1", LocalId = 5 });
            Assert.True(result.IsOK);
            Assert.Equal(5, result.LocalId);
            // FromInsertOrderField copies the local id and sets MarketId to "-1".
            Assert.Equal("-1", result.MarketId);
            result.SetErrorInfo(TransactionErrorCode.NotEnoughCash);
            Assert.False(result.IsOK);

            var orderData = new OrderData { MarketId = "m", ErrorInfo = new TransactionErrorInfo { ErrorCode = TransactionErrorCode.General } };
            var copy = InsertOrderResult.FromSourceOrderData(orderData);
            copy.SetErrorInfo(TransactionErrorCode.OK);
            // FromSourceOrderData gives the result its own error info. Setting OK on the copy
            // leaves the source at General.
            Assert.Equal(TransactionErrorCode.General, orderData.ErrorInfo.ErrorCode);
            Assert.Equal("m", copy.MarketId);

            var cancelResult = new CancelOrderResult();
            cancelResult.InitFromField(new CancelOrderField { LocalId = 3, TargetLocalId = 2, TargetMarketId = "m", BrokerName = "demo", AccountNo = "1" });
            // A null field is ignored, so the values from the earlier call stay.
            cancelResult.InitFromField(null);
            Assert.Equal(2, cancelResult.TargetLocalId);
            Assert.Equal("m", cancelResult.TargetMarketId);
            Assert.Equal(3, cancelResult.LocalId);
        }

        [Fact]
        public void OrderInsertResultAndCancel()
        {
            var order = NewOrder(9001);
            // A Submitted result with no market id changes nothing and returns false.
            Assert.False(order.OnInsertResult(new InsertOrderResult { LocalId = 9001, OrderStatus = OrderStatusType.Submitted }));
            Assert.True(order.OnInsertResult(new InsertOrderResult { LocalId = 9001, MarketId = "m1", OrderStatus = OrderStatusType.Received }));
            Assert.Equal(OrderStatusType.Received, order.Status);
            // A later Queued result is applied as Accepted, yet the order keeps its first market
            // id, m1, rather than m2.
            Assert.True(order.OnInsertResult(new InsertOrderResult { LocalId = 9001, MarketId = "m2", OrderStatus = OrderStatusType.Queued }));
            Assert.Equal("m1", order.MarketId);
            Assert.Equal(OrderStatusType.Accepted, order.Status);
            // Once the order is accepted, an Error result without an error code is not applied.
            Assert.False(order.OnInsertResult(new InsertOrderResult { LocalId = 9001, OrderStatus = OrderStatusType.Error }));
            Assert.True(order.CheckCanCancel());
            // Only the first move to InCanceling succeeds. After it the order can no longer be
            // cancelled.
            Assert.True(order.OnInCanceling());
            Assert.False(order.OnInCanceling());
            Assert.False(order.CheckCanCancel());

            var rejected = NewOrder(9002);
            var result = new InsertOrderResult { LocalId = 9002, OrderStatus = OrderStatusType.Error };
            result.SetErrorInfo(TransactionErrorCode.NotEnoughCash, "no cash");
            // An Error result that carries NotEnoughCash settles the order as Rejected and keeps
            // the result's message.
            Assert.True(rejected.OnInsertResult(result));
            Assert.Equal(OrderStatusType.Rejected, rejected.Status);
            Assert.Equal("no cash", rejected.ErrorInfo.ErrorMsg);
            Assert.True(rejected.IsSettled);
        }

        [Fact]
        public void OrderTransactions()
        {
            var order = NewOrder(9003, price: 0);
            // A report with an empty market id and Submitted status; whether it is applied is not
            // asserted.
            order.OnTransaction(Report("", OrderStatusType.Submitted, 0));
            // The first fill sets market id m3 and, since the order was placed at price 0, takes
            // the report's 10.0 as the order price.
            Assert.True(order.OnTransaction(Report("m3", OrderStatusType.PartTraded, 200)));
            Assert.Equal(10.0, order.OrderPrice);
            Assert.Equal("m3", order.MarketId);
            // The traded volume only grows: a report of 100 after 200 is refused and 200 stays.
            Assert.False(order.OnTransaction(Report("m3", OrderStatusType.PartTraded, 100)));
            Assert.Equal(200, order.TradedVolume);
            // A report that would move the status back to Submitted is refused too.
            Assert.False(order.OnTransaction(Report("m3", OrderStatusType.Submitted, 200)));
            Assert.Equal(OrderStatusType.PartTraded, order.Status);

            // 撤单中: 之后的成交回报和撤单结果都被接受
            Assert.True(order.OnInCanceling());
            Assert.True(order.OnTransaction(Report("m3", OrderStatusType.PartTraded, 250)));
            Assert.Equal(OrderStatusType.PartTraded, order.Status);
            Assert.True(order.OnTransaction(Report("m3", OrderStatusType.Rejected, 250)));
            Assert.True(order.IsSettled);
            // Once settled, the order refuses further reports, so the traded volume stays at 250
            // rather than 300.
            Assert.False(order.OnTransaction(Report("m3", OrderStatusType.ReceiveSucceed, 300)));
            Assert.Equal(250, order.TradedVolume);

            // ReceiveSucceed and Error count as settled; InCanceling does not.
            Assert.True(Order.CheckIsSettled(OrderStatusType.ReceiveSucceed));
            Assert.True(Order.CheckIsSettled(OrderStatusType.Error));
            Assert.False(Order.CheckIsSettled(OrderStatusType.InCanceling));
            // Queued orders can be cancelled, Received ones cannot.
            Assert.True(Order.CheckCanCancel(OrderStatusType.Queued));
            Assert.False(Order.CheckCanCancel(OrderStatusType.Received));
        }

        [Fact]
        public void PositionSellVolumeFrozenFilledAndGivenBack()
        {
            var position = new Position("600036.SH", "", Account);
            position.SetupInitVolume(1000);
            // Only the first SetupInitVolume counts: 1000 stays and 5000 is ignored.
            position.SetupInitVolume(5000);
            Assert.Equal(1000, position.InitVolume);

            // A sell of 300 moves volume from sellable to frozen: 1000 → 700 sellable and 300
            // frozen.
            position.OnInsertNormalOrder(true, 9004, "-1", OrderSideType.Sell, 300, 10.0);
            Assert.Equal(700, position.SellableVolume);
            Assert.Equal(300, position.FrozenSellableVolume);
            Assert.True(position.OnInsertResult(new InsertOrderResult { LocalId = 9004, MarketId = "m4", OrderStatus = OrderStatusType.Accepted }));

            // A fill of 100 leaves 200 frozen and a total of 900. T0Volume becomes −100, today's
            // net sold.
            Assert.True(position.OnNormalOrderTransaction(Report("m4", OrderStatusType.PartTraded, 100, localId: 9004)));
            Assert.Equal(200, position.FrozenSellableVolume);
            Assert.Equal(900, position.TotalVolume);
            Assert.Equal(-100, position.T0Volume);

            // The Rejected end state returns the 200 still frozen: sellable becomes 700 + 200 =
            // 900 and frozen drops to 0.
            Assert.True(position.OnNormalOrderTransaction(Report("m4", OrderStatusType.Rejected, 100, localId: 9004)));
            Assert.Equal(900, position.SellableVolume);
            Assert.Equal(0, position.FrozenSellableVolume);
            // A repeated final report is refused, so the 200 is not returned twice and sellable
            // stays 900.
            Assert.False(position.OnNormalOrderTransaction(Report("m4", OrderStatusType.Rejected, 100, localId: 9004)));
            Assert.Equal(900, position.SellableVolume);
        }

        /// <summary>
        /// The examples in the comments of CalcT0Profit and CalcFloatingProfit, with the tests' fee of 0.001.
        /// </summary>
        [Fact]
        public void PositionProfitsAndMarketCap()
        {
            var position = new Position("600036.SH", "", Account);
            position.SetupInitVolume(100);
            // One hundred held from yesterday, plus a buy of 100 at 11.0 today that fills in full
            // at 11.0.
            position.OnInsertNormalOrder(true, 9005, "m5", OrderSideType.Buy, 100, 11.0);
            Assert.True(position.OnNormalOrderTransaction(new OrderData { LocalId = 9005, MarketId = "m5", OrderVolume = 100, OrderPrice = 11.0, OrderStatus = OrderStatusType.ReceiveSucceed, TradedVolume = 100, TradedPrice = 11.0 }));

            // T0 profit prices today's 100 at 12.0 less the fee, against their cost plus the fee:
            // 1198.8 − 1101.1 = 97.7.
            Assert.Equal(1200 * 0.999 - 1100 * 1.001, position.CalcT0Profit(12.0), 6);
            // Floating profit is all 200 shares at 12.0 (2400), less yesterday's 100 at the
            // previous close of 10.0 (1000) and today's cost with fee (1101.1): 298.9.
            Assert.Equal(2400 - 1000 - 1100 * 1.001, position.CalcFloatingProfit(new TickData { LastPrice = 12.0, PreClosePrice = 10.0 }), 6);
            // Market cap is 200 × 12.0 = 2400, with no fee.
            Assert.Equal(2400, position.CalcMarketCap(12.0), 6);
        }

        [Fact]
        public void ComboPositionSums()
        {
            var combo = new ComboTradeAccount();
            combo.Init(new AccountConfig { AccountInformation = new AccountInformation { BrokerName = "Combo", AccountNo = "" } });
            var comboPosition = new ComboPosition("600036.SH", "", combo);
            var first = new Position("600036.SH", "", ServerFixture.Account("50001"));
            first.SetupInitVolume(300);
            var second = new Position("600036.SH", "", ServerFixture.Account("50002"));
            second.SetupInitVolume(200);
            // A second Position for account 50002's same instrument, with 1000 shares.
            var duplicate = new Position("600036.SH", "", ServerFixture.Account("50002"));
            duplicate.SetupInitVolume(1000);

            comboPosition.AttachSubPosition(first);
            comboPosition.AttachSubPosition(second);
            comboPosition.AttachSubPosition(duplicate);
            // The sum is 300 + 200 = 500, so the duplicate's 1000 neither adds nor replaces.
            // Sellable matches because no orders exist.
            Assert.Equal(500, comboPosition.InitVolume);
            Assert.Equal(500, comboPosition.SellableVolume);
            // Combo market cap is 500 × 10.0 = 5000.
            Assert.Equal(5000, comboPosition.CalcMarketCap(10.0), 6);
        }

        [Fact]
        public void CapacityByCashFeeLotsAndSellable()
        {
            var account = ServerFixture.Account("40001");
            account.Refresh();
            // Account 40001 can buy 900 at 10.0, a whole number of 100-share lots; asking for 1000
            // fails.
            Assert.True(account.CheckPreRiskVolume("600000.SH", OrderSideType.Buy, out var validVolume, 10.0));
            Assert.Equal(900, validVolume);
            Assert.False(account.CheckPreRiskVolume("600000.SH", OrderSideType.Buy, out validVolume, 10.0, 1000));
            account.CheckPreRiskVolume("688981.SH", OrderSideType.Buy, out validVolume, 40.0);
            // For the STAR code, 249 is not a multiple of 100, so its capacity is not rounded to
            // lots of 100. At 50.0 the result is 0.
            Assert.Equal(249, validVolume);
            account.CheckPreRiskVolume("688981.SH", OrderSideType.Buy, out validVolume, 50.0);
            Assert.Equal(0, validVolume);
            account.CheckPreRiskVolume("600000.SH", OrderSideType.Buy, out validVolume, 0.001);
            // A near-zero price gives 1000000.
            Assert.Equal(1000000, validVolume);
            // A sell with no price is limited by the position: 1000, the same as
            // SellableVolumePreRisk.
            account.CheckPreRiskVolume("600000.SH", OrderSideType.Sell, out validVolume);
            Assert.Equal(1000, validVolume);
            Assert.Equal(1000, account.GetPosition("600000.SH").SellableVolumePreRisk);
        }
    }
}
