/*
 * Holds one account's position in one instrument, together with the orders placed against it, and
 * keeps its volumes in step with order reports. Reports come in through OnInsertNormalOrder,
 * OnInsertResult and OnNormalOrderTransaction. Each one finds the order by local id or market id,
 * lets the Order update itself, and then applies the resulting change to the total, sellable,
 * frozen and intraday volumes and to the account's T0 task. Orders are indexed in three concurrent
 * dictionaries that must stay consistent: by local id, by valid market id, and local orders still
 * waiting for a market id. The Calc* methods recompute profit and market value from these volumes
 * when called.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Belmevel.BaseLib;
using Belmevel.TradeApiProtocol;
using NLog;

#endregion

namespace Belmevel.TradeClient
{
    public class Position
    {
        protected TradeAccount boundAccount_;
        protected Logger logger_;

        /// <summary>
        /// boundAccount_ is dereferenced by InitIsOvernight, so the account must not be null here,
        /// even though other members allow for a null BoundAccount.
        /// </summary>
        public Position(string instrumentId, string instrumentName, TradeAccount account)
        {
            logger_ = LoggerManager.Instance.GetLogger("main");
            instrumentId_ = instrumentId;
            instrumentName_ = instrumentName;
            // A name that is given is registered with Utils for other users of the same instrument
            // id. Otherwise the name is looked up by id.
            if (string.IsNullOrEmpty(instrumentName_))
            {
                instrumentName_ = Utils.GetInstrumentName(instrumentId);
            }
            else
            {
                Utils.AddInstrumentName(instrumentId, instrumentName);
            }
            boundAccount_ = account;
            isBond_ = Utils.IsBondInstrument(instrumentId);
            // Must run after boundAccount_ and instrumentId_ are assigned, because it queries the
            // account's T0 tasks by instrument.
            InitIsOvernight();
        }

        /// <summary>持仓的所属账户
        public virtual TradeAccount BoundAccount
        {
            get { return boundAccount_; }
        }

        public bool IsInitVolumeSet
        {
            get;
            protected set;
        }

        /// <summary>持仓归属的交易账户
        public string AccountId
        {
            get { return (BoundAccount == null) ? "" : BoundAccount.AccountId; } 
        }

        public string InstrumentId
        {
            get { return instrumentId_; }
        }

        public virtual string InstrumentName
        {
            get { return instrumentName_; }
            // The name can be set only while empty. Later values are ignored once a non-empty name
            // exists.
            set
            {
                if (!string.IsNullOrEmpty(instrumentName_))
                {
                    return;
                }
                instrumentName_ = value;
                if (!string.IsNullOrEmpty(instrumentName_))
                {
                    Utils.AddInstrumentName(instrumentId_, instrumentName_);
                }
            }
        }

        public virtual bool IsOvernight
        {
            // True only while an overnight task exists and intraday volume has not reached its
            // target. For example, with a buy task of 500, a T0Volume of 500 gives false. For a
            // sell task the target is negative, e.g. -300, matching T0Volume's fall on sells.
            get { return isOvernight_ && (T0Volume != overnightVolume_); }
        }

        public bool IsBond
        {
            get { return isBond_; }
        }

        /// <summary>初始持仓数量
        public virtual int InitVolume
        {
            get { return initVolume_; }
        }

        /// <summary>持仓总数量
        public virtual int TotalVolume
        {
            get { return totalVolume_; }
        }

        /// <summary>日内交易持仓数量
        public virtual int T0Volume
        {
            get { return t0Volume_; }
        }

        /// <summary>日内交易盈亏
        public virtual double T0Profit
        {
            get { return t0Profit_; }
        }

        /// <summary>合约浮盈
        public virtual double FloatingProfit
        {
            get { return floatingProfit_; }
        }

        /// <summary>可平持仓数量
        public virtual int SellableVolume
        {
            get { return sellableVolume_; }
        }

        /// <summary>冻结的可平持仓数量
        public virtual int FrozenSellableVolume
        {
            get { return frozenSellableVolume_; }
        }

        /// <summary>合约市值 市值 = 总持仓数量 * 当前价
        public virtual double MarketCap
        {
            get { return marketCap_; }
        }

        /// <summary>检查风控之后的持仓数量
        public virtual int SellableVolumePreRisk
        {
            // Asks the account's risk check how much of this instrument can be sold. Without an
            // account it falls back to the plain sellable volume.
            get 
            {
                if (BoundAccount != null)
                {
                    // 委托数量
                    int availVolume;
                    BoundAccount.CheckPreRiskVolume(instrumentId_, OrderSideType.Sell, out availVolume, 0d, 0, this);
                    return availVolume;
                }
                return SellableVolume;
            }
        }

        protected int frozenSellableVolume_;

        /// <summary>
        /// Only a task whose strategy name is "overnight" counts. A buy task is checked first, and
        /// a sell task only if no overnight buy task was found. The sell task volume is negated to
        /// follow t0Volume_'s sign convention.
        /// </summary>
        private void InitIsOvernight()
        {
            // 检查是否有自动隔日买入交易任务
            T0Task t0Task = boundAccount_.GetT0TraderTask(instrumentId_, OrderSideType.Buy);
            if (t0Task != null && t0Task.Task.StrategyName == "overnight")
            {
                isOvernight_ = true;
                overnightVolume_ = t0Task.Task.TaskVolume;
            }

            // 检查是否有自动隔日卖出交易任务
            if (!isOvernight_)
            {
                t0Task = boundAccount_.GetT0TraderTask(instrumentId_, OrderSideType.Sell);
                if (t0Task != null && t0Task.Task.StrategyName == "overnight")
                {
                    isOvernight_ = true;
                    overnightVolume_ = -t0Task.Task.TaskVolume;
                }
            }
        }

        /// <summary>
        /// Only the first call takes effect and seeds total, initial and sellable volume with the
        /// same value. Later calls are ignored, even with a different value.
        /// </summary>
        public void SetupInitVolume(int initVolume)
        {
            // 只设置一次
            if (!IsInitVolumeSet)
            {
                totalVolume_ = initVolume;
                initVolume_ = initVolume;
                sellableVolume_ = initVolume;
                IsInitVolumeSet = true;
            }
        }

        /// <summary>按最新价重新计算日内交易盈亏
        public virtual double CalcT0Profit(double price)
        {
            // Open intraday volume is valued at the given price: a long excess counts as if sold,
            // a short excess as if bought back. Example with zero fees: bought 100 for 1000,
            // nothing sold, price 11, so sellAmount is 1100 and profit is 100.
            double buyAmount = t0BuyAmount_;
            double sellAmount = t0SellAmount_;
            int t0Volume = T0Volume;
            if (t0Volume < 0)
            {
                buyAmount += -t0Volume * price;
            }
            else if (t0Volume > 0)
            {
                sellAmount += t0Volume * price;
            }

            var tradeConfig = ConfigCenter.Instance.GlobalConfigSection;
            // Fee ratios come from global config. Sales are reduced by the sell fee and purchases
            // increased by the buy fee.
            t0Profit_ = sellAmount * (1 - tradeConfig.SellFeeRatio) - buyAmount * (1 + tradeConfig.BuyFeeRatio);
            return t0Profit_;
        }

        /// <summary>按合约最新价重新计算合约浮盈亏
        public virtual double CalcFloatingProfit(TickData tick)
        {
            // Profit is current value minus opening value at the previous close, minus net cash
            // spent on fills. Example with zero fees: init 100 at close 10, one open fill of 50 at
            // 11, total now 150 at 12. That gives 1800 - 1000 - 550 = 250.
            var tradeConfig = ConfigCenter.Instance.GlobalConfigSection;
            double totalAmount = totalVolume_ * tick.LastPrice;
            double initAmount = initVolume_ * tick.PreClosePrice;
            double tradeDelta = 0;
            // GetAllOrderList covers orders with a market id plus local orders still waiting for
            // one, so each order is counted once.
            foreach (var order in GetAllOrderList())
            {
                if (Order.CheckIsOpenSide(order.OrderSide))
                {
                    tradeDelta += order.TradedVolume * order.TradedPrice * (1 + tradeConfig.BuyFeeRatio);
                }
                else
                {
                    tradeDelta -= order.TradedVolume * order.TradedPrice * (1 - tradeConfig.SellFeeRatio);
                }
            }
            floatingProfit_ = totalAmount - initAmount - tradeDelta;
            return floatingProfit_;
        }

        public virtual double CalcMarketCap(double price)
        {
            // 市值 = 总持仓数量 * 当前价格
            marketCap_ = TotalVolume * price;
            return marketCap_;
        }

        public virtual Order GetLocalOrderByLocalId(int localId, string accountId = "")
        {
            Order localOrder;
            localOrderSet_.TryGetValue(localId, out localOrder);
            return localOrder;
        }

        public virtual Order GetOrderByMarketId(string marketId, string accountId = "")
        {
            Order marketOrder;
            marketOrderSet_.TryGetValue(marketId, out marketOrder);
            return marketOrder;
        }

        /// <summary>获取委托单(只从运行空间获取)
        public virtual Order GetOrder(int localId, string marketId, string accountId = "")
        {
            // The local id is used only when OrderIdDefinition accepts it. Otherwise, or when no
            // local order matches, the lookup falls back to the market id. That id must not be
            // null, because ConcurrentDictionary rejects null keys.
            Order order = null;
            if (OrderIdDefinition.IsValidLocalId(localId))
            {
                order = GetLocalOrderByLocalId(localId);
            }
            if (null == order)
            {
                order = GetOrderByMarketId(marketId, accountId);
            }
            return order;
        }

        /// <summary>获取委托单列表 (只返回本地委托列表)
        public virtual List<Order> GetAllLocalOrderList()
        {
            // Returns a new list, so callers can iterate it while reports keep changing the
            // dictionaries.
            return localOrderSet_.Values.ToList();
        }

        /// <summary>获取委托单列表 (返回所有委托列表, 包括柜台委托)
        public virtual List<Order> GetAllOrderList()
        {
            // Orders with a valid market id first, then local orders still lacking one.
            // OnInsertResult moves an order between these two sets, so it never appears in both
            // here.
            List<Order> list = marketOrderSet_.Values.ToList();
            list.AddRange(noMarketIdLocalOrderSet_.Values);            
            return list;
        }

        /// <summary>获取未结本地委托单列表
        public virtual List<Order> GetAllPendingLocalOrderList()
        {
            return localOrderSet_.Values.Where(order => order.IsPending).ToList();
        }

        /// <summary>获取未结委托单列表
        public virtual List<Order> GetAllPendingOrderList()
        {
            List<Order> list = marketOrderSet_.Values.Where(order => order.IsPending).ToList();
            list.AddRange(noMarketIdLocalOrderSet_.Values.Where(order => order.IsPending));
            return list;
        }

        #region 交易反馈

        /// <summary>通过单的委托成功回调 (仅支持正常委托步骤的报文)
        public virtual Order OnInsertNormalOrder(bool isLocalOrder, int localId, string marketId,
            OrderSideType side, int volume, double price)
        {
            // An order that is already known only has its status advanced. Its volume is not
            // frozen again, so a repeated insert notice does not freeze sell volume twice.
            Order order = GetOrder(localId, marketId);
            if (order != null)
            {
                order.OnInsertSucceed();
                return order;
            }

            // CreateOrder indexes the new order before the volume update, so later reports for it
            // can be found.
            order = CreateOrder(isLocalOrder, localId, marketId, OrderStatusType.Submitted, side, OrderPriceType.None, volume, price);
            order.OnInsertSucceed();

            // For a Sell, this moves the order volume from sellable to frozen and notifies the T0
            // task.
            UpdateVolumeForInsertNormalOrder(order.IsLocalOrder, localId, side, volume);

            return order;
        }

        /// <summary>OrderInsert报文的委托回报 (仅支持正常委托步骤的报文)
        public virtual bool OnInsertResult(InsertOrderResult insertResult)
        {
            Order order = GetOrder(insertResult.LocalId, insertResult.MarketId);
            if (null == order)
            {
                return false;
            }

            // Status is captured before and after the update, so the final-state release below
            // runs only on the report that causes the change.
            var prevStatus = order.Status;
            bool bRet = order.OnInsertResult(insertResult);
            var currStatus = order.Status;
            // Once the order has a valid market id, it is indexed by that id and dropped from the
            // waiting set. Either change counts as an update. TryAdd leaves any existing entry for
            // that id.
            if (order.HasValidMarketId)
            {
                if (marketOrderSet_.TryAdd(order.MarketId, order))
                {
                    bRet = true;
                }

                if (noMarketIdLocalOrderSet_.TryRemove(insertResult.LocalId, out _))
                {
                    bRet = true;
                }
            }

            // 可能到达最终状态，要更新持仓量
            if (prevStatus != currStatus)
            {
                // Unfilled volume is released on Rejected or ReceiveSucceed. For example, a sell
                // of 300 rejected with nothing filled returns 300 to sellable and removes 300 from
                // frozen.
                if (currStatus == OrderStatusType.Rejected
                    || currStatus == OrderStatusType.ReceiveSucceed)
                {
                    UpdateVolumeForCancelOrErrorOrder(order.IsLocalOrder, order.LocalId, order.OrderSide, order.RemainVolume);
                    bRet = true;
                }
            }

            return bRet;
        }

        public virtual bool OnNormalOrderTransaction(OrderData orderData)
        {
            Order order = GetOrder(orderData.LocalId, orderData.MarketId);
            if (null == order)
            {
                return false;
            }

            // Settled orders are skipped. Combined with the release below, this ensures remaining
            // volume is returned only once per order.
            if (order.IsSettled)
            {
                return false;
            }

            int prevTradedVolume = order.TradedVolume;
            // Cumulative figures are read before OnTransaction overwrites them. Example: a
            // previous 100 at 10 (1000) and a new 250 at 10.4 (2600) give a delta of 150 shares
            // and 1600 in amount.
            double prevTradedAmount = order.TradedPrice * order.TradedVolume;
            if (!order.OnTransaction(orderData))
            {
                return false;
            }

            bool bRet = true;
            int deltaTradedVolume = order.TradedVolume - prevTradedVolume;
            double deltaTradedAmount = Math.Abs(prevTradedAmount - (order.TradedPrice * order.TradedVolume));
            if (deltaTradedVolume > 0)
            {
                UpdateVolumeForTransaction(order.IsLocalOrder, order.LocalId, order.OrderSide, deltaTradedVolume, deltaTradedAmount);
            }

            // When this report settles the order, its unfilled remainder is released. For example,
            // a sell of 300 with 200 filled gives back 100.
            if (OrderStatusType.ReceiveSucceed == order.Status || OrderStatusType.Rejected == order.Status)
            {
                UpdateVolumeForCancelOrErrorOrder(order.IsLocalOrder, order.LocalId, order.OrderSide, order.RemainVolume);
            }

            return bRet;
        }

        #endregion

        #region Protected Methods
        /// <summary>
        /// Every order created here is bound to this position and registered in the indexes by
        /// AddNewOrder.
        /// </summary>
        protected virtual Order CreateOrder(bool isLocalOrder, int localId, string marketId,
            OrderStatusType status, OrderSideType side, OrderPriceType orderPriceType, int orderVolume, double orderPrice)
        {
            Order order = new Order(this, isLocalOrder, localId, marketId, status, side, orderPriceType, orderVolume, orderPrice);
            AddNewOrder(order);
            return order;
        }

        // 正常委托步骤委托
        protected virtual void UpdateVolumeForInsertNormalOrder(bool isLocalOrder, int localId, OrderSideType side, int volume)
        {
            logger_.Trace($"{nameof(Position)}|{nameof(UpdateVolumeForInsertNormalOrder)}|{AccountId}|{instrumentId_}"
                + $": called, localId => {localId}, side => {side}, volume => {volume}");

            // Only Sell freezes volume. Other sides leave sellable and frozen volume unchanged.
            if (OrderSideType.Sell == side)
            {
                sellableVolume_ -= volume;
                frozenSellableVolume_ += volume;
            }

            // T0 tasks are told only about local orders, and only when the account has tasks
            // enabled. A missing task for this side is skipped.
            if (isLocalOrder && boundAccount_.IsTaskEnabled)
            {
                T0Task task = boundAccount_.GetT0TraderTask(instrumentId_, side);
                task?.RecordOrderForInsert(localId, volume);
            }
        }

        protected virtual void UpdateVolumeForTransaction(bool isLocalOrder, int localId, OrderSideType side,
            int deltaTradedVolume, double deltaTradeAmount)
        {
            logger_.Trace($"{nameof(Position)}|{nameof(UpdateVolumeForTransaction)}|{AccountId}|{instrumentId_}"
                + $": called, localId => {localId}, side => {side}, deltaTradedVolume => {deltaTradedVolume}");

            // Both deltas are made non-negative. Direction comes from the side, not from the sign.
            deltaTradedVolume = Math.Abs(deltaTradedVolume);
            deltaTradeAmount = Math.Abs(deltaTradeAmount);

            // A buy raises total volume. The intraday figures used by CalcT0Profit change only for
            // local orders.
            if (OrderSideType.Buy == side)
            {
                totalVolume_ += deltaTradedVolume;
                if (isLocalOrder)
                {
                    t0Volume_ += deltaTradedVolume;
                    t0BuyAmount_ += deltaTradeAmount;
                }

                // 买入都是T1，可平持仓量不变
                if (isBond_)
                {
                    // 由于是国债逆回购，及时可以卖出，这个数量在收盘时就自动弹回来了，确保账面正确
                    sellableVolume_ += deltaTradedVolume;
                }
            }
            else if (OrderSideType.Sell == side)
            {
                // 卖相关的，可平持仓量有不同情况
                totalVolume_ -= deltaTradedVolume;
                // A sell lowers total volume. Frozen volume falls by the filled amount because
                // insertion already took it out of sellable.
                if (isLocalOrder)
                {
                    t0Volume_ -= deltaTradedVolume;
                    t0SellAmount_ += deltaTradeAmount;
                }
                frozenSellableVolume_ -= deltaTradedVolume;
            }

            // Sides other than Buy and Sell change no volume here. They only reach the T0 task
            // below.
            if (isLocalOrder && boundAccount_.IsTaskEnabled)
            {
                T0Task task = boundAccount_.GetT0TraderTask(instrumentId_, side);
                task?.RecordOrderForTransaction(localId, deltaTradedVolume, deltaTradeAmount);
            }
        }

        protected virtual void UpdateVolumeForCancelOrErrorOrder(bool isLocalOrder, int localId, OrderSideType side,
            int remainVolume)
        {
            logger_.Trace($"{nameof(Position)}|{nameof(UpdateVolumeForCancelOrErrorOrder)}|{AccountId}|{instrumentId_}"
                + $": called, localId => {localId}, side => {side}, remainVolume => {remainVolume}");

            // Mirrors the freeze done at insert, returning the unfilled volume to sellable.
            if (OrderSideType.Sell == side)
            {
                sellableVolume_ += remainVolume;
                frozenSellableVolume_ -= remainVolume;
            }

            if (isLocalOrder && boundAccount_.IsTaskEnabled)
            {
                T0Task task = boundAccount_.GetT0TraderTask(instrumentId_, side);
                task?.RecordOrderForCancelOrError(localId, remainVolume);
            }
        }

        protected virtual void AddNewOrder(Order order)
        {
            // Local orders are indexed by local id, overwriting any earlier entry. They also go
            // into the waiting set until a market id is known.
            if (order.IsLocalOrder)
            {
                localOrderSet_[order.LocalId] = order;
                if (!order.HasValidMarketId)
                {
                    noMarketIdLocalOrderSet_[order.LocalId] = order;
                }
            }
            // Any order with a valid market id is indexed by it. TryAdd keeps the first order
            // stored under an id.
            if (order.HasValidMarketId)
            {
                marketOrderSet_.TryAdd(order.MarketId, order);
            }
        }

        #endregion

        #region Protected Fields

        /// <summary>委托单合约编号
        protected string instrumentId_ = string.Empty;

        /// <summary>委托单合约名称
        protected string instrumentName_ = string.Empty;


        /// <summary>本地委托单字典  [委托单号 - 委托单对象]
        /// 该字典里的委托，一定有本地的委托单号
        ///         
        protected ConcurrentDictionary<int, Order> localOrderSet_ = new ConcurrentDictionary<int, Order>();

        /// <summary>市场委托单字典
        /// 注意，该集合只包含有效的MarketId
        protected ConcurrentDictionary<string, Order> marketOrderSet_ = new ConcurrentDictionary<string, Order>();

        /// <summary>无委托编号的本地委托单字典
        protected ConcurrentDictionary<int, Order> noMarketIdLocalOrderSet_ = new ConcurrentDictionary<int, Order>();

        // 日内交易相关
        protected int initVolume_;
        /// <summary>
        /// Set once from Utils at construction. For bonds, buys raise sellable volume immediately.
        /// </summary>
        protected bool isBond_;
        protected bool isOvernight_;
        protected int overnightVolume_;

        /// <summary>
        /// Starts at the initial volume. It falls when a sell is inserted and rises when unfilled
        /// sell volume is released.
        /// </summary>
        protected int sellableVolume_;

        /// <summary>
        /// Cumulative amount paid for local buy fills. Together with t0SellAmount_, it is the basis
        /// for CalcT0Profit.
        /// </summary>
        protected double t0BuyAmount_;

        protected double t0SellAmount_;

        /// <summary>
        /// Net intraday volume from local orders. It is positive after net buying and negative
        /// after net selling.
        /// </summary>
        protected int t0Volume_;

        protected double t0Profit_;

        protected double floatingProfit_;

        /// <summary>
        /// Initial volume plus filled buys minus filled sells, across all orders.
        /// CalcFloatingProfit and CalcMarketCap both read it.
        /// </summary>
        protected int totalVolume_;

        protected double marketCap_;

        #endregion
    }
}
