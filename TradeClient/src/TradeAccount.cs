/*
 * Keeps one broker account's cash, positions and orders in step with the broker, and places and
 * cancels orders through a synchronous broker adapter. Init builds the adapter from the account
 * config, reads the ban flags, logs in and, in task mode, loads the T0 tasks that limit both the
 * instruments queried and the volumes allowed. InsertOrder, CancelOrder and BatchCancelOrders call
 * the adapter, then record the order in its Position and in three order indexes. Refresh polls the
 * adapter for balance, initial positions and order data, applies them to Position objects and
 * Order objects, and reports the changed instruments through AccountUpdated. The settled-id sets
 * are handed to the adapter in Init and grow as orders finish, so later order queries receive
 * them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Belmevel.BrokerApiAdapter;
using Belmevel.BaseLib;
using Belmevel.TradeApiProtocol;
using NLog;
using Formatting = Newtonsoft.Json.Formatting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Belmevel.TradeClient
{
    /// <summary>
    /// 单个交易帐户（资金、持仓、订单）
    /// </summary>
    public class TradeAccount
    {
        /// <summary>
        /// Holds only orders whose IsLocalOrder is true, keyed by their local id; AddNewOrder is
        /// the only place that fills it.
        /// </summary>
        protected ConcurrentDictionary<int, Order> localOrderSet_ = new ConcurrentDictionary<int, Order>(); // localId@Order
        /// <summary>
        /// Filled by OnOrderMarketIdUpdated with TryAdd, so the first order registered under a
        /// market id keeps that key.
        /// </summary>
        protected ConcurrentDictionary<string, Order> marketOrderSet_ = new ConcurrentDictionary<string, Order>(); // marketId@Order
        /// <summary>
        /// Subset of the local orders that have no valid market id yet; an entry is removed once a
        /// market id arrives, and the keys that remain decide which insert results
        /// RefreshOrderResult asks the broker for.
        /// </summary>
        protected ConcurrentDictionary<int, Order> noMarketIdLocalOrderSet_ = new ConcurrentDictionary<int, Order>(); // 没有marketId的LocalOrder（需要跟踪）
        protected ConcurrentDictionary<string, Position> positionSet_ = new ConcurrentDictionary<string, Position>(); // instrumentId@Position
        /// <summary>
        /// These two sets are passed by reference to the adapter in Init, and settledMarketIdSet_
        /// also goes to every RequestOrders call; ids are added only when they pass the
        /// OrderIdDefinition validity checks.
        /// </summary>
        protected HashSet<string> settledMarketIdSet_ = new HashSet<string>();
        protected HashSet<int> settledLocalIdSet_ = new HashSet<int>();

        protected string accountId_;
        protected string brokerName_;
        protected string accountNo_;
        protected string desc_;
        /// <summary>
        /// Both ban flags stay false unless Init finds the matching keys in the DetailInfo JSON.
        /// </summary>
        protected bool banSTInstrument_ = false;
        protected bool banBondInstrument_ = false;
        protected bool isComboAccount_ = false;
        /// <summary>
        /// Set to true by Login.
        /// </summary>
        public bool IsLogin { get; protected set; } = false;
        public string AccountId { get { return accountId_; } }
        public string Desc { get { return desc_; } }
        public bool BanStInstrument { get { return banSTInstrument_; } }
        public bool BanBondInstrument { get { return banBondInstrument_; } }

        protected NLog.Logger logger_;

        protected BrokerApiAdapter.SyncBrokerApiAdapter brokerApiAdapter_;
        protected MarketDataHandler mdCenterInstance_;

        /// <summary>
        /// The three cash fields change only in RefreshBalance, which copies them from the broker's
        /// account data.
        /// </summary>
        protected double availableCash_;
        protected double balance_;
        protected double frozenCash_;

        /// <summary>
        /// Recomputed from all positions and last tick prices by CalcPositionStatics at the end of
        /// each successful Refresh.
        /// </summary>
        protected double t0Profit_;

        protected double floatingProfit_;

        protected double marketCap_;

        protected double totalAsset_;


        public string BrokerName { get { return brokerName_; } }
        /// <summary>
        /// Reports None until Init has assigned an adapter.
        /// </summary>
        public BrokerApiType ApiType { get { return brokerApiAdapter_ != null ? brokerApiAdapter_.ApiType : BrokerApiType.None; } }
        public string AccountNo { get { return accountNo_; } }

        public virtual double Balance { get { return balance_; } }
        public virtual double AvailableCash { get { return availableCash_; } }

        /// <summary>
        /// Returns the full AvailableCash only for instruments in the task set; outside task mode
        /// the set is null, so the result is always 0.
        /// </summary>
        public virtual double GetTaskAvailableCash(string instrumentId = null)
        {
            return taskInstrumentSet_ != null && taskInstrumentSet_.Contains(instrumentId) ? this.AvailableCash : 0;
        }

        public virtual double FrozenCash { get { return frozenCash_; } }
        public virtual double T0Profit { get { return t0Profit_; } }
        public virtual double FloatingProfit { get { return floatingProfit_; } }
        public virtual double MarketCap { get { return marketCap_; } }
        /// <summary>
        /// Sums the three virtual properties, not balance_, so a subclass that overrides one of
        /// them changes the total: for example 1000 available + 200 frozen + 5000 market cap gives
        /// 6200.
        /// </summary>
        public virtual double TotalAsset { get { return AvailableCash + FrozenCash + MarketCap; } }

        /// <summary>
        /// Upper bound for the volume CalcCapacityVolume returns; it is also the result for a buy
        /// with no positive price and for the ETF sides.
        /// </summary>
        protected const int MaxCapacityVolume = 1000000;

        /// <summary>
        /// Sums over a snapshot of the positions so that concurrent additions do not disturb the
        /// loop. A position whose instrument has no last tick adds nothing. The totals go into the
        /// fields only after the loop, so readers never see a partial sum.
        /// </summary>
        protected virtual void CalcPositionStatics()
        {
            var mdCenter = MarketDataHandler.Instance;
            double t0Profit = 0;
            double floatingProfit = 0;
            double marketCap = 0;
            foreach (var position in positionSet_.Values.ToList())
            {
                var td = mdCenter.GetLastTickData(position.InstrumentId);
                if (null != td)
                {
                    t0Profit += position.CalcT0Profit(td.LastPrice);
                    floatingProfit += position.CalcFloatingProfit(td);
                    marketCap += position.CalcMarketCap(td.LastPrice);
                }
            }
            t0Profit_ = t0Profit;
            floatingProfit_ = floatingProfit;
            marketCap_ = marketCap;
        }

        #region 交易任务模式属性

        /// <summary>
        /// isRefreshing_ keeps Refresh from running a second pass while one is under way.
        /// isInitRefresh_ stays true until a Refresh collects some broker source data.
        /// </summary>
        protected bool isRefreshing_ = false;
        protected bool isInitRefresh_ = true;

        /// <summary>
        /// Null outside task mode; InitT0Task fills it with keys built from the account id,
        /// instrument id and the "b" or "s" direction from GetT0TaskDirection.
        /// </summary>
        protected Dictionary<string, T0Task> t0TaskMap_ = null;// uniqueId(参见T0Task.MakeUniqueId())@T0Task
        /// <summary>
        /// Null outside task mode; otherwise it is passed as the instrument filter to the position
        /// and order queries.
        /// </summary>
        protected HashSet<string> taskInstrumentSet_ = null; // 标的

        protected TradingDataHandler TradingDataHandler;

        /// <summary>
        /// Needs Init to have assigned TradingDataHandler before it is read.
        /// </summary>
        public bool IsTaskEnabled => TradingDataHandler.IsTaskMode;

        public virtual bool IsCreditEnabled => false;

        #endregion

        public bool IsComboAccount => isComboAccount_;

        /// <summary>
        /// Returns a new list, so callers may change it without affecting the account.
        /// </summary>
        public virtual List<Position> GetAllPositions()
        {
            return positionSet_.Values.ToList();
        }

        public virtual Position GetPosition(string instrumentId)
        {
            return positionSet_.TryGetValue(instrumentId, out var position) ? position : null;
        }

        public bool CheckHasPosition(string instrumentId)
        {
            return positionSet_.ContainsKey(instrumentId);
        }

        public virtual bool CheckContainOrder(int localId)
        {
            return localOrderSet_.ContainsKey(localId);
        }

        public virtual bool CheckContainOrder(string marketId)
        {
            return marketOrderSet_.ContainsKey(marketId);
        }

        public virtual Order GetLocalOrderByLocalId(int localId)
        {
            localOrderSet_.TryGetValue(localId, out var order);
            return order;
        }

        public virtual Order GetOrderByMarketId(string marketId)
        {
            marketOrderSet_.TryGetValue(marketId, out var order);
            return order;
        }

        /// <summary>
        /// Looks up by local id first, and only when that id is valid; if that finds nothing, it
        /// falls back to the market id index.
        /// </summary>
        public virtual Order GetOrder(int localId, string marketId)
        {
            Order order = null;
            if (OrderIdDefinition.IsValidLocalId(localId))
            {
                order = GetLocalOrderByLocalId(localId);
            }
            return order ?? GetOrderByMarketId(marketId);
        }

        public virtual List<Order> GetAllLocalOrderList()
        {
            return localOrderSet_.Values.ToList();
        }

        /// <summary>
        /// Joins the market-keyed orders with the local orders still waiting for a market id. A
        /// local order that has a market id appears once, through the market index. A non-local
        /// order without a valid market id is in neither index.
        /// </summary>
        public virtual List<Order> GetAllOrderList()
        {
            var orderList = marketOrderSet_.Values.ToList();
            orderList.AddRange(noMarketIdLocalOrderSet_.Values);
            return orderList;
        }

        /// <summary>
        /// Filters only by local id; GetAllPendingOrderList below also covers orders known only by
        /// market id.
        /// </summary>
        public virtual List<Order> GetAllPendingLocalOrderList()
        {
            return localOrderSet_.Values.Where(order => order.IsPending).ToList();
        }

        public virtual List<Order> GetAllPendingOrderList()
        {
            var orderList = marketOrderSet_.Values.Where(order => order.IsPending).ToList();
            orderList.AddRange(noMarketIdLocalOrderSet_.Values.Where(order => order.IsPending));
            return orderList;
        }

        /// <summary>
        /// Each id is recorded only if it is valid, so an order with a local id but no market id
        /// yet adds just the local id.
        /// </summary>
        public virtual void AddSettledOrder(Order order)
        {
            if (OrderIdDefinition.IsValidLocalId(order.LocalId))
            {
                settledLocalIdSet_.Add(order.LocalId);
            }
            if (OrderIdDefinition.IsValidMarketId(order.MarketId))
            {
                settledMarketIdSet_.Add(order.MarketId);
            }
        }

        public virtual void AddSettledOrder(int localId, string marketId)
        {
            if (OrderIdDefinition.IsValidLocalId(localId))
            {
                settledLocalIdSet_.Add(localId);
            }
            if (OrderIdDefinition.IsValidMarketId(marketId))
            {
                settledMarketIdSet_.Add(marketId);
            }
        }

        /// <summary>
        /// The logger is fetched first so that the catch block can log any later failure;
        /// accountId_ may still be null in that log if the failure happens before it is built. A
        /// null adapter from the factory means the broker is unsupported. Malformed DetailInfo
        /// JSON, or a ban value that bool.Parse cannot read (it accepts only true or false, in any
        /// case), throws and is rethrown after logging. Task setup runs only after Login.
        /// </summary>
        public virtual void Init(AccountConfig accountConfig)
        {
            try
            {
                logger_ = LoggerManager.Instance.GetLogger("main");
                mdCenterInstance_ = MarketDataHandler.Instance;
                TradingDataHandler = TradingDataHandler.Instance;
                this.brokerApiAdapter_ = BrokerApiAdapter.BrokerApiAdapterFactory.Instance.GetSyncBrokerApiAdapter(accountConfig);
                if (null == this.brokerApiAdapter_)
                {
                    throw new Exception("不支持该券商 => " + accountConfig.AccountInformation.BrokerName);
                }
                // Registered before any query, so the adapter holds the same set instances that
                // later grow during Refresh.
                this.brokerApiAdapter_.RegisterSettledOrderInfoSource(settledLocalIdSet_, settledMarketIdSet_);
                brokerName_ = accountConfig.AccountInformation.BrokerName;
                accountNo_ = accountConfig.AccountInformation.AccountNo;
                accountId_ = Utils.MakeAccountId(this.brokerName_, this.accountNo_);
                desc_ = accountConfig.AccountInformation.Desc;

                if (accountConfig.AccountInformation.DetailInfo != null)
                {
                    var jsonObject = JObject.Parse(accountConfig.AccountInformation.DetailInfo);
                    var jToken = jsonObject.SelectToken("ban_bond_instrument");
                    if (null != jToken)
                    {
                        banBondInstrument_ = bool.Parse(jToken.ToString());
                    }

                    jToken = jsonObject.SelectToken("ban_st_instrument");
                    if (null != jToken)
                    {
                        banSTInstrument_ = bool.Parse(jToken.ToString());
                    }
                }
                Login();

                if (TradingDataHandler.IsTaskMode)
                {
                    InitT0Task();
                }
            }
            catch (Exception ex)
            {
                logger_.Error(ex, "[TradeAccount][Init][" + accountId_ + "] 初始化失败 ");
                throw;
            }
        }

        public virtual void Release()
        {
            brokerApiAdapter_?.Release();
        }

        /// <summary>
        /// Only marks the account as logged in. Any exception is logged and rethrown wrapped with
        /// the account id in its message.
        /// </summary>
        public virtual void Login()
        {
            try
            {
                this.IsLogin = true;
            }
            catch (Exception ex)
            {
                logger_.Error(ex, "[TradeAccount][Login][" + accountId_ + "] 登录失败 ");
                throw new Exception($"[{accountId_}] 登录失败 => {ex}");
            }
        }

        #region 买卖交易相关

        /// <summary>
        /// Only these four sides can be ordered. BuyCover, SellShort, ETFPurchase and OTCRedeem are
        /// counted during refresh but rejected here, both by the pre-risk check and by InsertOrder.
        /// </summary>
        protected HashSet<OrderSideType> supportedSideSet_
            = new HashSet<OrderSideType>
            {
                OrderSideType.Buy,
                OrderSideType.Sell,
                OrderSideType.ETFSubscribe,
                OrderSideType.ETFRedeem,
            };

        public virtual bool CheckIsSupportedSideOperation(OrderSideType side)
        {
            return supportedSideSet_.Contains(side);
        }

        /// <summary>
        /// For a buy, it divides availableCash_ by the price plus the configured fee ratio,
        /// truncates the result and caps it at MaxCapacityVolume. For example, cash 10000, price
        /// 9.99 and fee ratio 0.001 give 10000 / 9.99999, which is about 1000.001, so 1000.
        /// Instruments that are not STAR then pass through Utils.FloorTo with the minimum order
        /// volume. STAR instruments keep the exact count unless it is below the minimum, in which
        /// case it becomes 0. A sell is bounded by the position's SellableVolume, or 0 with no
        /// position. The field is read directly, so overriding AvailableCash has no effect here.
        /// </summary>
        protected virtual int CalcCapacityVolume(OrderSideType side, double price, string instrumentId, Position position)
        {
            var volume = 0;

            var isStarInstrument = Utils.IsStarInstrument(instrumentId);
            var minimumOrderVolume = Utils.GetMinimumOrderVolume(instrumentId);
            if (side == OrderSideType.Buy)
            {
                if (price > 0)
                {
                    var newPrice = price * (1 + ConfigCenter.Instance.GlobalConfigSection.BuyFeeRatio);
                    var capacityVolume = (availableCash_ / newPrice);
                    if (capacityVolume > MaxCapacityVolume)
                    {
                        volume = MaxCapacityVolume;
                    }
                    else
                    {
                        volume = (int)capacityVolume;
                    }
                }
                else
                {
                    // A non-positive price gives no cash bound, so the cap is used and the lot
                    // rounding below still applies.
                    volume = MaxCapacityVolume;
                }
                if (!isStarInstrument)
                {
                    volume = Utils.FloorTo(volume, minimumOrderVolume);
                }
                else
                {
                    if (volume < minimumOrderVolume)
                    {
                        volume = 0;
                    }
                }
            }
            else if (side == OrderSideType.Sell)
            {
                if (null != position)
                {
                    volume = position.SellableVolume;
                }
            }
            else
            {
                //申购和赎回均按现金来
                volume = MaxCapacityVolume;
            }
            return volume;
        }

        /// <summary>
        /// Returns false at once for an unsupported side. Otherwise validVolume becomes the
        /// capacity, and in task mode it is further limited by the task's remaining volume, with a
        /// negative remainder counted as 0. With no matching task it is 0. For example, capacity
        /// 1000, remaining 300 and a request of 500 give validVolume 300 and false. With the
        /// default volume of 0, any supported side passes.
        /// </summary>
        public virtual bool CheckPreRiskVolume(string instrumentId, OrderSideType side, out int validVolume, double price = 0, int volume = 0, Position position = null)
        {
            validVolume = 0;

            if (!CheckIsSupportedSideOperation(side))
            {
                return false;
            }

            if (null == position)
            {
                position = GetPosition(instrumentId);
            }
            var capacity = CalcCapacityVolume(side, price, instrumentId, position);
            if (IsTaskEnabled)
            {
                var taskObj = GetT0TraderTask(instrumentId, side);
                if (null != taskObj)
                {
                    var remainVolume = taskObj.RemainVolume;
                    if (remainVolume < 0)
                    {
                        remainVolume = 0;
                    }
                    validVolume = Math.Min(capacity, remainVolume);
                }
                else
                {
                    validVolume = 0;
                }
            }
            else
            {
                validVolume = capacity;
            }
            return validVolume >= volume;
        }

        /// <summary>
        /// Creates an empty position only if none exists; CreatePosition has already stored it
        /// under the instrument id.
        /// </summary>
        public virtual void OpenNewPosition(string instrumentId)
        {
            if (!CheckHasPosition(instrumentId))
            {
                var position = CreatePosition(instrumentId);
                positionSet_[instrumentId] = position;
            }
        }

        /// <summary>
        /// A get-or-create step; instrumentName is used only when a new Position is built.
        /// </summary>
        protected virtual Position CreatePosition(string instrumentId, string instrumentName = "")
        {
            var position = GetPosition(instrumentId);
            if (null == position)
            {
                position = new Position(instrumentId, instrumentName, this);
                positionSet_.TryAdd(instrumentId, position);
            }
            return position;
        }

        /// <summary>
        /// Validation failure returns before any state changes. After the adapter call, which fills
        /// the result by ref, the order is recorded even if submission failed: the result then
        /// carries SubmitOrderFail and is passed to position.OnInsertResult like any other result.
        /// The order is always marked as local, so it enters localOrderSet_. If the broker already
        /// returned a market id, the order also enters the market index through AddNewOrder.
        /// Listeners get a single-order OrderResultUpdated event.
        /// </summary>
        public virtual InsertOrderResult InsertOrder(InsertOrderField param)
        {
            var insertOrderResult = BuildInputOrderField(param.InstrumentId, param.OrderSide, param.Price, param.Volume, out var insertField);
            if (!insertOrderResult.IsOK)
            {
                return insertOrderResult;
            }

            var result = brokerApiAdapter_.InsertOrder(insertField, ref insertOrderResult);
            if (!result)
            {
                insertOrderResult.SetErrorInfo(TransactionErrorCode.SubmitOrderFail);
            }

            // A position is created even for an instrument not held, because every order belongs
            // to a Position.
            var position = CreatePosition(insertField.InstrumentId);
            var order = position.OnInsertNormalOrder(true, insertField.LocalId, insertOrderResult.MarketId, insertField.OrderSide, insertField.Volume, insertField.Price);
            AddNewOrder(order);
            position.OnInsertResult(insertOrderResult);

            if (order.HasValidMarketId)
            {
                UpdateMarketIdInfoForTradingData(order.LocalId, order.MarketId);
            }

            RaiseOrderResultUpdated(accountId_, new List<Order> { order });
            return insertOrderResult;
        }

        /// <summary>
        /// The local id is taken only after the side check passes, so a rejected side uses no id.
        /// Prices are always sent as Fixed. Any instrument that Utils does not identify as Shanghai
        /// is routed to Shenzhen.
        /// </summary>
        protected InsertOrderResult BuildInputOrderField(string instrumentId, OrderSideType side, double price, int volume, out InsertOrderField insertField)
        {
            var insertResult = new InsertOrderResult();
            insertField = new InsertOrderField();
            if (!CheckIsSupportedSideOperation(side))
            {
                insertResult.SetErrorInfo(TransactionErrorCode.NotSupportOrderSide);
                return insertResult;
            }
            insertField.AccountNo = AccountNo;
            insertField.BrokerName = BrokerName;
            insertField.InstrumentId = instrumentId;
            insertField.LocalId = TradingDataHandler.FetchLocalId();
            insertField.OrderSide = side;
            insertField.PriceType = OrderPriceType.Fixed;
            if (Utils.IsShanghaiExchangeInstrument(instrumentId))
            {
                insertField.ExchangeId = ExchangeType.Shanghai;
            }
            else
            {
                insertField.ExchangeId = ExchangeType.Shenzhen;
            }
            insertField.Volume = volume;
            insertField.Price = price;
            insertField.ValidPrecision = ConfigCenter.Instance.GetInstrumentPriceFormat(instrumentId).Precision;
            insertResult.SetErrorInfo(TransactionErrorCode.OK);
            return insertResult;
        }

        /// <summary>
        /// The order is moved into the canceling state only when both the adapter call and the
        /// returned result are OK. It is found again through the result's target ids, and the event
        /// fires only if OnInCanceling reports a change.
        /// </summary>
        public virtual CancelOrderResult CancelOrder(CancelOrderField param)
        {
            var cancelOrderResult = BuildCancelOrderField(param.TargetLocalId, param.TargetMarketId, out var cancelField);
            if (!cancelOrderResult.IsOK)
            {
                return cancelOrderResult;
            }
            var result = brokerApiAdapter_.CancelOrder(cancelField, ref cancelOrderResult);
            if (!result)
            {
                cancelOrderResult.SetErrorInfo(TransactionErrorCode.CancelOrderFail);
                return cancelOrderResult;
            }

            if (cancelOrderResult.IsOK)
            {
                var order = GetOrder(cancelOrderResult.TargetLocalId, cancelOrderResult.TargetMarketId);
                if (null != order && order.OnInCanceling())
                {
                    RaiseOrderResultUpdated(accountId_, new List<Order> { order });
                }
            }

            return cancelOrderResult;
        }

        /// <summary>
        /// Results are not in the order of paramList. Requests that fail to build come first, then
        /// the broker's results. If the whole broker call fails, a CancelOrderFail result is built
        /// for each field sent. An empty list returns an empty list without calling the broker.
        /// Every order that enters the canceling state goes out in one OrderResultUpdated event.
        /// </summary>
        public virtual List<CancelOrderResult> BatchCancelOrders(List<CancelOrderField> paramList)
        {
            var outResult = new List<CancelOrderResult>();

            var cancelFieldList = new List<CancelOrderField>();
            foreach (var param in paramList)
            {
                var targetLocalId = param.TargetLocalId;
                var targetMarketId = param.TargetMarketId;
                var cancelOrderResult = BuildCancelOrderField(targetLocalId, targetMarketId, out var cancelField);
                if (cancelOrderResult.IsOK)
                {
                    cancelFieldList.Add(cancelField);
                }
                else
                {
                    outResult.Add(cancelOrderResult);
                }
            }

            if (cancelFieldList.Count != 0)
            {
                var result = brokerApiAdapter_.BatchCancelOrders(cancelFieldList, out var brokerResultList);
                if (result)
                {
                    outResult.AddRange(brokerResultList);
                }
                else
                {
                    foreach (var cancelField in cancelFieldList)
                    {
                        var cancelResult = new CancelOrderResult();
                        cancelResult.InitFromField(cancelField);
                        cancelResult.ErrorInfo = new TransactionErrorInfo { ErrorCode = TransactionErrorCode.CancelOrderFail };
                        outResult.Add(cancelResult);
                    }
                }
            }

            var updatedOrderList = new List<Order>();
            foreach (var cancelOrderResult in outResult)
            {

                if (cancelOrderResult.IsOK)
                {
                    var order = GetOrder(cancelOrderResult.TargetLocalId, cancelOrderResult.TargetMarketId);
                    if (null != order && order.OnInCanceling())
                    {
                        updatedOrderList.Add(order);
                    }
                }
            }

            if (updatedOrderList.Count > 0)
            {
                RaiseOrderResultUpdated(accountId_, updatedOrderList);
            }
            return outResult;
        }

        /// <summary>
        /// When no order is found, the error depends only on the local id: an invalid local id
        /// gives InvalidLocalId even if a market id was supplied, and a valid one gives
        /// OrderNotExists. A found order that cannot be canceled gives OrderSettled.
        /// </summary>
        protected CancelOrderResult BuildCancelOrderField(int localId, string marketId, out CancelOrderField cancelField)
        {
            var cancelResult = new CancelOrderResult();
            cancelField = new CancelOrderField();

            var order = GetOrder(localId, marketId);
            if (null == order)
            {
                if (!OrderIdDefinition.IsValidLocalId(localId))
                {
                    cancelResult.SetErrorInfo(TransactionErrorCode.InvalidLocalId);
                }
                else
                {
                    cancelResult.SetErrorInfo(TransactionErrorCode.OrderNotExists);
                }
                return cancelResult;
            }
            if (!order.CheckCanCancel())
            {
                cancelResult.SetErrorInfo(TransactionErrorCode.OrderSettled);
                return cancelResult;
            }

            cancelField.AccountNo = AccountNo;
            cancelField.BrokerName = BrokerName;
            // The cancel request takes its own fresh local id; the order being canceled is named
            // by the Target fields.
            cancelField.LocalId = TradingDataHandler.FetchLocalId();
            cancelField.TargetLocalId = order.LocalId;
            cancelField.TargetMarketId = order.MarketId;
            cancelField.InstrumentId = order.InstrumentId;
            if (Utils.IsShanghaiExchangeInstrument(order.InstrumentId))
            {
                cancelField.ExchangeId = ExchangeType.Shanghai;
            }
            else
            {
                cancelField.ExchangeId = ExchangeType.Shenzhen;
            }
            cancelResult.SetErrorInfo(TransactionErrorCode.OK);
            return cancelResult;
        }

        #endregion 买卖交易相关

        #region 刷新相关

        public bool IsRefreshing => isRefreshing_;

        public event OnAccountUpdated AccountUpdated;

        protected void RaiseAccountUpdated(string accountId, Dictionary<string, PositionOrderUnit> updatedDataDict)
        {
            AccountUpdated?.Invoke(accountId, updatedDataDict);
        }

        public event OnInstrumentNameUpdated InstrumentNameUpdated;
        protected void RaiseInstrumentNameUpdated(List<string> instrumentIdList, List<string> instrumentNameList)
        {
            InstrumentNameUpdated?.Invoke(instrumentIdList, instrumentNameList);
        }

        public event OnOrderResultUpdated OrderResultUpdated;

        protected void RaiseOrderResultUpdated(string accountId, List<Order> orderList)
        {
            OrderResultUpdated?.Invoke(accountId, orderList);
        }

        public event OnBalanceUpdated BalanceUpdated;

        protected void RaiseBalanceUpdated(TradeAccount account)
        {
            BalanceUpdated?.Invoke(account);
        }

        /// <summary>
        /// Steps run in this order: balance, then initial positions (first pass only), then order
        /// results and orders, then instrument names, then position statistics. The init pass and
        /// RefreshOrder share sourceDataDict, so orders are fetched once per pass. An exception is
        /// logged and the adapter's request state is recovered; the exception is not rethrown. The
        /// finally block clears the busy flag on every path.
        /// </summary>
        public virtual void Refresh()
        {
            if (isRefreshing_)
            {
                logger_.Info($"TradeAccount|Refresh|{accountId_}: in refreshing, exit");
                return;
            }
            isRefreshing_ = true;

            var beginTime = DateTime.Now;
            try
            {
                //1  更新资金帐户
                var balanceRefreshed = RefreshBalance();
                if (balanceRefreshed)
                {
                    RaiseBalanceUpdated(this);
                }

                var sourceDataDict = new Dictionary<string, SourcePositionOrderUnit>();
                var updatedDataDict = new Dictionary<string, PositionOrderUnit>();
                // 查询初始化数据
                if (isInitRefresh_)
                {
                    RefreshInitPosition(sourceDataDict, updatedDataDict);
                }

                RefreshOrder(sourceDataDict, updatedDataDict);

                // If the broker returns nothing at all, for example for an empty account, the flag
                // stays set and the next Refresh repeats the full initial query.
                if (sourceDataDict.Count != 0)
                {
                    isInitRefresh_ = false;
                }


                ComplementEmptyInstrumentName(updatedDataDict);

                CalcPositionStatics();

                var endTime = DateTime.Now;
                logger_.Info($"{nameof(TradeAccount)}|{nameof(Refresh)}|{accountId_}: refreshing cost time => {(endTime - beginTime).TotalMilliseconds}ms, updatedDataDict.Count => {updatedDataDict.Count}");

                // AccountUpdated fires only when some instrument changed; balance changes have
                // their own BalanceUpdated event above.
                if (updatedDataDict.Count > 0)
                {
                    RaiseAccountUpdated(accountId_, updatedDataDict);
                }
            }
            catch (Exception ex)
            {
                var endTime = DateTime.Now;
                logger_.Error(ex, $"{nameof(TradeAccount)}|{nameof(Refresh)}|{accountId_}: refreshing failed cost time => {(endTime - beginTime).TotalMilliseconds}ms ");
                brokerApiAdapter_.RecoverRequestDataStatus();
            }
            finally
            {
                isRefreshing_ = false;
            }
        }

        /// <summary>
        /// For each position without a name, it first tries the Utils name cache, then the last
        /// tick's name (which is also cached). Only positions named in one of these two ways are
        /// added to updatedDataDict. The rest are looked up asynchronously, and their names reach
        /// listeners later through InstrumentNameUpdated.
        /// </summary>
        protected void ComplementEmptyInstrumentName(Dictionary<string, PositionOrderUnit> updatedDataDict)
        {
            var instrumentIdNeedNameSet = new HashSet<string>();
            foreach (var pair in positionSet_)
            {
                var position = pair.Value;
                if (string.IsNullOrEmpty(position.InstrumentName))
                {
                    position.InstrumentName = Utils.GetInstrumentName(position.InstrumentId);
                    if (!string.IsNullOrEmpty(position.InstrumentName))
                    {
                        AddUpdatedData(updatedDataDict, position);
                    }
                    else
                    {
                        var td = MarketDataHandler.Instance.GetLastTickData(position.InstrumentId);
                        if (null != td && !string.IsNullOrEmpty(td.InstrumentName))
                        {
                            position.InstrumentName = td.InstrumentName;
                            Utils.AddInstrumentName(position.InstrumentId, position.InstrumentName);
                            AddUpdatedData(updatedDataDict, position);
                        }
                        else
                        {
                            instrumentIdNeedNameSet.Add(position.InstrumentId);
                        }
                    }
                }
            }

            if (instrumentIdNeedNameSet.Count != 0)
            {
                this.RefreshInstrumentName(instrumentIdNeedNameSet);
            }
        }

        /// <summary>
        /// The lookup runs on the thread pool and is not awaited, so Refresh returns before the
        /// names arrive, and errors inside the task are not caught by Refresh. The position and
        /// each of its orders are renamed. Instruments that have no position are still cached and
        /// reported.
        /// </summary>
        protected void RefreshInstrumentName(HashSet<string> instrumentIdNeedNameSet)
        {
            if (instrumentIdNeedNameSet.Any())
            {
                Task.Run(async () =>
                    {
                        var tickInfoList = await MarketDataHandler.Instance.QqQuoteHandler.GetHttpQuotesAsync(
                            instrumentIdNeedNameSet.ToList());
                        var instrumentIdList = new List<string>();
                        var instrumentNameList = new List<string>();
                        foreach (var tickInfo in tickInfoList)
                        {
                            var instrumentId = tickInfo.InstrumentId;
                            var position = GetPosition(instrumentId);
                            if (null != position)
                            {
                                position.InstrumentName = tickInfo.InstrumentName;
                                foreach (var order in position.GetAllOrderList())
                                {
                                    order.InstrumentName = tickInfo.InstrumentName;
                                }
                            }
                            instrumentIdList.Add(instrumentId);
                            instrumentNameList.Add(tickInfo.InstrumentName);
                            Utils.AddInstrumentName(instrumentId, tickInfo.InstrumentName);
                        }

                        // 通知GUI刷新
                        RaiseInstrumentNameUpdated(instrumentIdList, instrumentNameList);
                    }
                );
            }
        }

        /// <summary>
        /// A null reply leaves all three cash fields unchanged and returns false, so no
        /// BalanceUpdated event is raised.
        /// </summary>
        protected bool RefreshBalance()
        {
            var accountInfo = brokerApiAdapter_.RequestTradingAccountData();
            if (null != accountInfo)
            {
                availableCash_ = accountInfo.AvailableCash;
                frozenCash_ = accountInfo.FrozenCash;
                balance_ = accountInfo.Balance;
                logger_.Trace($"{nameof(TradeAccount)}|{nameof(RefreshBalance)}|{accountId_}: update cash => {availableCash_}");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Raw broker data for one instrument in one refresh pass; Position stays null when only
        /// orders came back for that instrument.
        /// </summary>
        protected class SourcePositionOrderUnit
        {
            public PositionData Position;
            public string InstrumentId = string.Empty;
            public List<OrderData> OrderList = new List<OrderData>();
        }

        /// <summary>
        /// A second position record for the same instrument replaces the first.
        /// </summary>
        protected void AddSourceData(Dictionary<string, SourcePositionOrderUnit> sourceDataDict, PositionData positionData)
        {
            if (!sourceDataDict.TryGetValue(positionData.InstrumentId, out var sourceObj))
            {
                sourceObj = new SourcePositionOrderUnit
                {
                    InstrumentId = positionData.InstrumentId,
                };
                sourceDataDict[sourceObj.InstrumentId] = sourceObj;
            }
            sourceObj.Position = positionData;
        }

        /// <summary>
        /// Orders that stay invalid after CheckIsValidMetaOrder, or that still have no instrument
        /// id, are dropped from the pass.
        /// </summary>
        protected void AddSourceData(Dictionary<string, SourcePositionOrderUnit> sourceDataDict, OrderData orderData)
        {
            if (!CheckIsValidMetaOrder(orderData))
            {
                return;
            }

            if (!string.IsNullOrEmpty(orderData.InstrumentId))
            {
                if (!sourceDataDict.TryGetValue(orderData.InstrumentId, out var sourceObj))
                {
                    sourceObj = new SourcePositionOrderUnit
                    {
                        InstrumentId = orderData.InstrumentId,
                    };
                    sourceDataDict[sourceObj.InstrumentId] = sourceObj;
                }
                sourceObj.OrderList.Add(orderData);
            }
        }

        /// <summary>
        /// An order is invalid if it lacks an instrument id, a side or a volume. It is rescued only
        /// when its local id matches a known local order. In that case the instrument, side,
        /// initial volume and price are copied into orderData in place, so the caller sees the
        /// filled-in record.
        /// </summary>
        protected bool CheckIsValidMetaOrder(OrderData orderData)
        {
            var isValidOrder = true;
            if (string.IsNullOrEmpty(orderData.InstrumentId) || orderData.Side == OrderSideType.None ||
                orderData.OrderVolume == 0)
            {
                isValidOrder = false;
                // 期权成交回报里没有标的ID，需要补充标的ID
                if (OrderIdDefinition.IsValidLocalId(orderData.LocalId))
                {
                    var order = GetLocalOrderByLocalId(orderData.LocalId);
                    if (null != order)
                    {
                        orderData.InstrumentId = order.InstrumentId;
                        orderData.Side = order.OrderSide;
                        orderData.OrderVolume = order.InitVolume;
                        orderData.OrderPrice = order.OrderPrice;
                        isValidOrder = true;
                    }
                }
            }

            return isValidOrder;
        }

        protected void AddUpdatedData(Dictionary<string, PositionOrderUnit> updatedDataDict, Position position)
        {
            if (!updatedDataDict.TryGetValue(position.InstrumentId, out var dataObj))
            {
                dataObj = new PositionOrderUnit
                {
                    InstrumentId = position.InstrumentId,
                };
                updatedDataDict[dataObj.InstrumentId] = dataObj;
            }
            dataObj.BoundPosition = position;
        }

        /// <summary>
        /// In task mode, orders that are not local are never reported to listeners.
        /// </summary>
        protected void AddUpdatedData(Dictionary<string, PositionOrderUnit> updatedDataDict, Order order)
        {
            if (IsTaskEnabled && !order.IsLocalOrder)
            {
                return;
            }
            if (!updatedDataDict.TryGetValue(order.InstrumentId, out var dataObj))
            {
                dataObj = new PositionOrderUnit
                {
                    InstrumentId = order.InstrumentId,
                };
                updatedDataDict[dataObj.InstrumentId] = dataObj;
            }
            dataObj.AddOrder(order);
        }

        /// <summary>
        /// Returns at once if the dict already holds data, so on the init pass the order query is
        /// not repeated by RefreshOrder. orderOnly skips the position query.
        /// </summary>
        protected void CollectSourceData(Dictionary<string, SourcePositionOrderUnit> sourceDataDict, bool orderOnly)
        {
            if (sourceDataDict.Count != 0)
            {
                return;
            }

            if (!orderOnly)
            {
                // taskInstrumentSet_ is null outside task mode; in task mode it holds the task
                // instruments.
                var positionList = brokerApiAdapter_.RequestPositions(taskInstrumentSet_);
                if (null != positionList)
                {
                    foreach (var positionData in positionList)
                    {
                        AddSourceData(sourceDataDict, positionData);
                    }
                }
            }

            var orderList = brokerApiAdapter_.RequestOrders(taskInstrumentSet_, settledMarketIdSet_);
            if (null != orderList)
            {
                foreach (var orderData in orderList)
                {
                    AddSourceData(sourceDataDict, orderData);
                }
            }

            foreach (var item in sourceDataDict)
            {
                if (Utils.CheckEmpty(item.Value.OrderList))
                {
                    continue;
                }
                // Sorting by Time with an ordinal string comparison gives chronological order only
                // for time strings of the same fixed-width format; RefreshOrder then applies fills
                // in this order.
                item.Value.OrderList.Sort((l, r) =>
                {
                    return string.CompareOrdinal(l.Time, r.Time);
                });
            }
        }

        /// <summary>
        /// 账户刚初始化时的数据
        /// </summary>
        protected void RefreshInitPosition(Dictionary<string, SourcePositionOrderUnit> sourceDataDict, Dictionary<string, PositionOrderUnit> updatedDataDict)
        {
            // Instruments that came back with orders but no position record are skipped here and
            // handled by RefreshOrder.
            CollectSourceData(sourceDataDict, false);

            var taskInstrumentSet = taskInstrumentSet_;
            foreach (var sourceObj in sourceDataDict.Values)
            {
                var positionData = sourceObj.Position;
                if (null == positionData)
                {
                    continue;
                }
                var instrumentId = sourceObj.InstrumentId;

                var position = GetPosition(instrumentId);
                if (null == position)
                {
                    position = CreatePosition(instrumentId, positionData.InstrumentName);
                    positionSet_.TryAdd(instrumentId, position);
                    AddUpdatedData(updatedDataDict, position);
                }

                // The initial volume is set at most once per position. The broker's own value is
                // used when it supplies one; otherwise it is derived from the day's traded
                // volumes.
                if (!position.IsInitVolumeSet)
                {
                    if (null != positionData)
                    {
                        if (positionData.InitVolumeCalculated)
                        {
                            position.SetupInitVolume(positionData.InitVolume);
                        }
                        else
                        {
                            var totalVolume = positionData.TotalVolume;
                            var buyAmount = 0;
                            var sellAmount = 0;
                            foreach (var metaOrder in sourceObj.OrderList)
                            {
                                switch (metaOrder.Side)
                                {
                                    case OrderSideType.Buy:
                                    case OrderSideType.BuyCover:
                                    case OrderSideType.ETFSubscribe:
                                    case OrderSideType.ETFPurchase:
                                        buyAmount += metaOrder.TradedVolume;
                                        break;

                                    case OrderSideType.Sell:
                                    case OrderSideType.SellShort:
                                    case OrderSideType.ETFRedeem:
                                    case OrderSideType.OTCRedeem:
                                        sellAmount += metaOrder.TradedVolume;
                                        break;

                                    default:
                                        break;
                                }
                            }

                            // Works back from the current holding: a total of 1500, with 800
                            // bought and 300 sold today, gives 1500 - 800 + 300 = 1000. A negative
                            // result leaves the initial volume unset, but the position is still
                            // reported below.
                            var initVolume = totalVolume - buyAmount + sellAmount;
                            if (initVolume >= 0)
                            {
                                position.SetupInitVolume(initVolume);
                            }
                        }

                        AddUpdatedData(updatedDataDict, position);
                    }
                }
            }

            // In task mode, every task instrument gets a position, even one with no holding, so
            // that it appears to listeners.
            if (!Utils.CheckEmpty(taskInstrumentSet))
            {
                foreach (var instrumentId in taskInstrumentSet_)
                {
                    if (!positionSet_.ContainsKey(instrumentId))
                    {
                        //证明没有持仓
                        var position = CreatePosition(instrumentId);
                        positionSet_.TryAdd(instrumentId, position);
                        AddUpdatedData(updatedDataDict, position);
                    }
                }
            }

            ComplementEmptyInstrumentName(updatedDataDict);
        }

        /// <summary>
        /// A local order is indexed by local id and, until a market id arrives, also as waiting for
        /// one. Any order with a valid market id is then indexed by it. A non-local order without a
        /// market id is not indexed at all.
        /// </summary>
        protected virtual void AddNewOrder(Order order)
        {
            if (order.IsLocalOrder)
            {
                localOrderSet_[order.LocalId] = order;
                if (!order.HasValidMarketId)
                {
                    noMarketIdLocalOrderSet_[order.LocalId] = order;
                }
            }

            if (order.HasValidMarketId)
            {
                OnOrderMarketIdUpdated(order);
            }
        }


        /// <summary>
        /// Calling this again is harmless: TryAdd leaves an existing market id entry in place and
        /// TryRemove does nothing when the local id is already gone. TradingDataHandler hears about
        /// the mapping only when this call adds the entry.
        /// </summary>
        protected virtual void OnOrderMarketIdUpdated(Order order)
        {
            if (order.HasValidMarketId)
            {
                if (marketOrderSet_.TryAdd(order.MarketId, order))
                {

                    UpdateMarketIdInfoForTradingData(order.LocalId, order.MarketId);
                }
                if (order.IsLocalOrder)
                {
                    noMarketIdLocalOrderSet_.TryRemove(order.LocalId, out var orderObj);
                }
            }
        }

        /// <summary>
        /// RefreshOrderResult runs first, so that local orders which gain market ids can be matched
        /// by market id in the later steps. CollectSourceData does nothing on the init pass because
        /// the dict is already full. After the result steps, each instrument's orders are applied
        /// to its position in time order.
        /// </summary>
        protected void RefreshOrder(Dictionary<string, SourcePositionOrderUnit> sourceDataDict, Dictionary<string, PositionOrderUnit> updatedDataDict)
        {
            RefreshOrderResult(updatedDataDict);

            CollectSourceData(sourceDataDict, true);

            RefreshOrderResultBySourceOrder(sourceDataDict, updatedDataDict);

            foreach (var keyValue in sourceDataDict)
            {
                var hasUpdated = false;
                var instrumentId = keyValue.Key;
                var sourceObj = keyValue.Value;
                var position = GetPosition(instrumentId);
                if (null == position)
                {
                    // A missing position is named from the broker's position record or, failing
                    // that, from the first order.
                    var instrumentName = sourceObj.Position?.InstrumentName;
                    if (string.IsNullOrEmpty(instrumentName) && sourceObj.OrderList.Count > 0)
                    {
                        instrumentName = sourceObj.OrderList[0].InstrumentName;
                    }
                    position = CreatePosition(instrumentId, instrumentName);
                    hasUpdated = true;
                }

                if (null == position)
                {
                    logger_.Error($"{nameof(TradeAccount)}|{nameof(RefreshOrder)}|{accountId_}: create position failed => {instrumentId}");
                    continue;
                }

                if (sourceObj.OrderList.Count != 0)
                {
                    // Only instruments with orders are reported from here; a position created for
                    // an instrument that has no orders is not added to updatedDataDict in this
                    // loop.
                    foreach (var srcOrderData in sourceObj.OrderList)
                    {
                        var hasUpdatedForOrder = false;
                        var localId = srcOrderData.LocalId;
                        var marketId = srcOrderData.MarketId;
                        var order = GetOrder(localId, marketId);
                        if (null == order)
                        {
                            // An unknown broker order is treated as local only if
                            // TradingDataHandler recognises its local id. When the local id is
                            // invalid, the market id is mapped back to a local id, which also
                            // replaces localId.
                            var isLocalOrder = false;
                            // 优先使用localId
                            if (OrderIdDefinition.IsValidLocalId(localId))
                            {
                                isLocalOrder = CheckIsLocalOrder(localId);
                            }
                            else
                            {
                                // localId无效时，使用marketId查找localId
                                isLocalOrder = GetCorrespondingLocalId(marketId, out localId);
                            }

                            // 区分是否挂单中的只用localId确定，marketId不起作用
                            order = position.OnInsertNormalOrder(isLocalOrder, localId, marketId, srcOrderData.Side, srcOrderData.OrderVolume, srcOrderData.OrderPrice);
                            // A null order from the position means the record could not be
                            // applied; it is logged and skipped without counting as an update.
                            if (null != order)
                            {
                                AddNewOrder(order);
                                position.OnInsertResult(InsertOrderResult.FromSourceOrderData(srcOrderData));
                                hasUpdatedForOrder = true;
                            }
                            else
                            {
                                logger_.Error($"{nameof(TradeAccount)}|{nameof(RefreshOrder)}|{accountId_}: {nameof(position.OnInsertNormalOrder)} failed => {JsonConvert.SerializeObject(srcOrderData, Formatting.Indented)}");
                                continue;
                            }
                        }

                        // Fills are applied for new and existing orders alike; an order that ends
                        // settled has its ids recorded so that later RequestOrders calls receive
                        // them.
                        if (position.OnNormalOrderTransaction(srcOrderData))
                        {
                            if (order.IsSettled)
                            {
                                AddSettledOrder(order);
                            }

                            hasUpdatedForOrder = true;
                        }

                        if (hasUpdatedForOrder)
                        {
                            hasUpdated = true;
                            AddUpdatedData(updatedDataDict, order);
                        }
                    }

                    if (hasUpdated)
                    {
                        AddUpdatedData(updatedDataDict, position);
                    }
                }
            }
        }

        /// <summary>
        /// 针对没有marketId的已存在的localOrder作处理
        /// </summary>
        protected void RefreshOrderResult(Dictionary<string, PositionOrderUnit> updatedDataDict)
        {
            // Runs on the init pass, asking for all insert results with a null filter, or when
            // local orders are still waiting for market ids, asking only for those local ids.
            // Otherwise it returns without a broker call.
            if (!isInitRefresh_ && noMarketIdLocalOrderSet_.Count == 0)
            {
                return;
            }

            List<InsertOrderResult> orderResults;
            if (isInitRefresh_)
            {
                orderResults = brokerApiAdapter_.RequestInsertOrderResults(null);
            }
            else
            {
                var idSet = new HashSet<int>();
                foreach (var localId in noMarketIdLocalOrderSet_.Keys)
                {
                    idSet.Add(localId);
                }
                orderResults = brokerApiAdapter_.RequestInsertOrderResults(idSet);
            }
            if (Utils.CheckEmpty(orderResults))
            {
                logger_.Trace($"{nameof(TradeAccount)}|{nameof(RefreshOrderResult)}|{accountId_}: orderResults size => 0");
                return;
            }

            logger_.Trace($"{nameof(TradeAccount)}|{nameof(RefreshOrderResult)}|{accountId_}: orderResults size => {orderResults.Count}");

            var orderList = new List<Order>();
            foreach (var orderResult in orderResults)
            {
                // A matched order is updated only if its position accepts the result. A result for
                // an order this account does not hold still records its settled ids and forwards
                // its market id mapping.
                var order = GetOrder(orderResult.LocalId, orderResult.MarketId);
                if (null != order)
                {
                    var position = order.BoundPosition;
                    if (position.OnInsertResult(orderResult))
                    {
                        if (order.IsSettled)
                        {
                            AddSettledOrder(order);
                        }
                        OnOrderMarketIdUpdated(order);
                        orderList.Add(order);

                        AddUpdatedData(updatedDataDict, order);
                        AddUpdatedData(updatedDataDict, position);
                    }
                    else
                    {
                        logger_.Warn($"{nameof(TradeAccount)}|{nameof(RefreshOrderResult)}|{accountId_}: order result not handled by position => {JsonConvert.SerializeObject(orderResults, Formatting.Indented)}");
                    }
                }
                else
                {
                    if (Order.CheckIsSettled(orderResult.OrderStatus))
                    {
                        AddSettledOrder(orderResult.LocalId, orderResult.MarketId);
                    }
                    UpdateMarketIdInfoForTradingData(orderResult.LocalId, orderResult.MarketId);
                }
            }

            logger_.Trace($"{nameof(TradeAccount)}|{nameof(RefreshOrderResult)}|{accountId_}: updated order count => {orderList.Count}");

            if (orderList.Count != 0)
            {

                // Changed orders are also raised here on their own, apart from the AccountUpdated
                // event that Refresh raises later.
                RaiseOrderResultUpdated(accountId_, orderList);
            }
        }

        /// <summary>
        /// Uses the same gate as RefreshOrderResult, but takes insert results from the collected
        /// source orders, so local orders whose results were not returned separately still get
        /// their market ids.
        /// </summary>
        protected void RefreshOrderResultBySourceOrder(Dictionary<string, SourcePositionOrderUnit> sourceDataDict, Dictionary<string, PositionOrderUnit> updatedDataDict)
        {
            if (noMarketIdLocalOrderSet_.Count == 0 && !isInitRefresh_)
            {
                return;
            }
            if (sourceDataDict.Count == 0)
            {
                return;
            }
            logger_.Trace($"{nameof(TradeAccount)}|{nameof(RefreshOrderResultBySourceOrder)}|{accountId_}: source position count => {sourceDataDict.Count}");

            foreach (var sourceObj in sourceDataDict.Values)
            {
                logger_.Trace($"{nameof(TradeAccount)}|{nameof(RefreshOrderResultBySourceOrder)}|{accountId_}: position => {sourceObj.InstrumentId}, order count => {sourceObj.OrderList.Count}");
                if (sourceObj.OrderList.Count != 0)
                {
                    var updatedOrderList = new List<Order>();
                    foreach (var orderData in sourceObj.OrderList)
                    {
                        var order = GetOrder(orderData.LocalId, orderData.MarketId);
                        if (null == order)
                        {
                            if (Order.CheckIsSettled(orderData.OrderStatus))
                            {
                                AddSettledOrder(orderData.LocalId, orderData.MarketId);
                            }
                            UpdateMarketIdInfoForTradingData(orderData.LocalId, orderData.MarketId);
                        }
                        else if (order.Status <= OrderStatusType.PartTraded)
                        {
                            // Reached only for orders whose Status is at or below PartTraded in
                            // the enum's order; later-status orders are left to the fill handling
                            // in RefreshOrder. The settled check here reads the broker's status,
                            // not the Order's.
                            var position = order.BoundPosition;
                            var orderResult = InsertOrderResult.FromSourceOrderData(orderData);
                            if (position.OnInsertResult(orderResult))
                            {
                                if (Order.CheckIsSettled(orderData.OrderStatus))
                                {
                                    AddSettledOrder(orderData.LocalId, orderData.MarketId);
                                }
                                OnOrderMarketIdUpdated(order);
                                updatedOrderList.Add(order);

                                AddUpdatedData(updatedDataDict, order);
                                AddUpdatedData(updatedDataDict, position);
                            }
                            else
                            {
                                logger_.Warn($"{nameof(TradeAccount)}|{nameof(RefreshOrderResultBySourceOrder)}|{accountId_}: order result not handled by position => {JsonConvert.SerializeObject(orderResult, Formatting.Indented)}");
                            }
                        }
                    }

                    logger_.Debug($"{nameof(TradeAccount)}|{nameof(RefreshOrderResultBySourceOrder)}|{accountId_}: updatedOrderList count => {updatedOrderList.Count}");

                    if (updatedOrderList.Count != 0)
                    {

                        RaiseOrderResultUpdated(accountId_, updatedOrderList);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same buy/sell grouping as the initial-volume derivation; any other side gives
        /// an empty direction for the task key.
        /// </summary>
        protected string GetT0TaskDirection(OrderSideType side)
        {
            switch (side)
            {
                case OrderSideType.Buy:
                case OrderSideType.ETFSubscribe:
                case OrderSideType.BuyCover:
                case OrderSideType.ETFPurchase:
                    return "b";

                case OrderSideType.Sell:
                case OrderSideType.SellShort:
                case OrderSideType.ETFRedeem:
                case OrderSideType.OTCRedeem:
                    return "s";

                default:
                    return string.Empty;
            }
        }

        #endregion 刷新相关

        #region 任务交易模式

        /// <summary>
        /// Rebuilds both task collections from TradingDataHandler. A task with a repeated UniqueId
        /// replaces the earlier one, and the instrument set is the union of all task instruments.
        /// </summary>
        protected void InitT0Task()
        {
            if (null == TradingDataHandler || !TradingDataHandler.IsTaskMode)
            {
                return;
            }

            taskInstrumentSet_ = new HashSet<string>();
            t0TaskMap_ = new Dictionary<string, T0Task>();
            var taskObjArray = TradingDataHandler.GetAccountTask(this.accountId_);
            foreach (var taskObj in taskObjArray)
            {
                this.t0TaskMap_[taskObj.UniqueId] = taskObj;
                taskInstrumentSet_.Add(taskObj.InstrumentId);
            }
        }

        /// <summary>
        /// Returns null outside task mode or before InitT0Task has run. The key is built with the
        /// same MakeUniqueId call used in InitT0Task, so only an exact match of account, instrument
        /// and direction finds a task.
        /// </summary>
        public T0Task GetT0TraderTask(string instrumentId, OrderSideType side)
        {
            if (!TradingDataHandler.IsTaskMode || null == this.t0TaskMap_)
            {
                return null;
            }

            var taskIndex = T0Task.MakeUniqueId(AccountId, instrumentId, GetT0TaskDirection(side));
            return !this.t0TaskMap_.TryGetValue(taskIndex, out var taskObj) ? null : taskObj;
        }

        #endregion 任务交易模式

        /// <summary>
        /// Forwards the local-to-market id pair only for local ids that TradingDataHandler
        /// recognises and only for valid market ids; other pairs are ignored.
        /// </summary>
        protected void UpdateMarketIdInfoForTradingData(int localId, string marketId)
        {
            if (!CheckIsLocalOrder(localId) || !OrderIdDefinition.IsValidMarketId(marketId))
            {
                return;
            }
            TradingDataHandler.UpdateOrderInformation(new OrderInformation
            {
                LocalId = localId,
                BrokerName = brokerName_,
                AccountNo = accountNo_,
                MarketId = marketId,
            });
        }

        /// <summary>
        /// The bool result is used directly by RefreshOrder as its isLocalOrder flag, and the out
        /// value replaces the order's local id.
        /// </summary>
        protected bool GetCorrespondingLocalId(string marketId, out int localId)
        {
            return TradingDataHandler.GetCorrespondingLocalId(accountId_, marketId, out localId);
        }

        protected bool CheckIsLocalOrder(int localId)
        {
            return TradingDataHandler.CheckIsLocal(localId);
        }
    }
}
