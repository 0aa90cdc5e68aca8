/*
 * Tracks one order for one instrument from insertion to its end state. The constructor fixes the
 * requested side, price type, volume and price. The On* callbacks then advance the status and fill
 * figures as reports arrive. Each callback returns true only when it changed something, and
 * Position uses that result to decide whether to adjust its own volumes. Status changes rely on
 * the numeric order of OrderStatusType, so checks such as status_ >= Submitted keep an order from
 * moving backwards. A market id of "-1" means the order has no market id yet, and the first valid
 * id seen in a report replaces it.
 */
#region Using Directives
using System;
using Belmevel.BaseLib;
using Belmevel.TradeApiProtocol;
using NLog;

#endregion

namespace Belmevel.TradeClient
{
    /// <summary>委托单对象, 记录了合约的委托及成交情况。
    public class Order
    {
        /// <summary>构建一个委托单对象
        /// <param name="position">委托单归属的持仓信息对象</param>
        /// <param name="isLocalOrder">本地委托</param>
        /// <param name="localId">本地委托号</param>
        /// <param name="marketId">远端委托号</param>
        /// <param name="status">委托状态</param>
        /// <param name="side">委托方向</param>
        /// <param name="priceType">委托价格类型</param>
        /// <param name="orderVolume">委托数量</param>
        /// <param name="orderPrice">委托价格</param>
        public Order(Position position, bool isLocalOrder, int localId, string marketId,
            OrderStatusType status, OrderSideType side, OrderPriceType priceType,
            int orderVolume, double orderPrice)
        {
            logger_ = LoggerManager.Instance.GetLogger("main");
            boundPosition_ = position;
            // The position is dereferenced here, so it must not be null, even though AccountId
            // later allows for a null BoundPosition.
            instrumentId_ = position.InstrumentId;
            instrumentName_ = position.InstrumentName;
            isLocalOrder_ = isLocalOrder;
            localId_ = localId;
            marketId_ = marketId;
            status_ = status;
            orderSide_ = side;
            priceType_ = priceType;
            initVolume_ = orderVolume;
            orderPrice_ = orderPrice;
            // Local clock time as HHmmss, e.g. 093015. isTrueOrderTimeSet_ stays false, so the
            // first non-empty time from a report replaces this value once.
            orderTime_ = DateTime.Now.ToString("HHmmss");
            isTrueOrderTimeSet_ = false;
        }

        #region 属性

        public int LocalId
        {
            get { return localId_; }
        }

        public string MarketId
        {
            get { return marketId_; }
        }

        /// <summary>
        /// Only compares against "-1", the field's initial value. Reported ids are checked more
        /// strictly, with OrderIdDefinition.IsValidMarketId, before they are adopted.
        /// </summary>
        public bool HasValidMarketId
        {
            get { return marketId_ != "-1"; }
        }

        /// <summary>获取委托单的所属的持仓信息对象。
        public virtual Position BoundPosition
        {
            get { return boundPosition_; }
        }

        public string OrderTime
        {
            get { return orderTime_; }
            // Null or empty values are ignored, so a report without a time cannot clear one. Any
            // non-empty value marks the time as final for the report handlers.
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    isTrueOrderTimeSet_ = true;
                    orderTime_ = value;
                }
            }
        }

        public OrderSideType OrderSide
        {
            get { return orderSide_; }
        }

        public OrderPriceType PriceType
        {
            get { return priceType_; }
        }

        public OrderStatusType Status
        {
            get { return status_; }
        }

        public string InstrumentId
        {
            get { return instrumentId_; }
        }

        public string InstrumentName
        {
            get { return instrumentName_; }
            set { instrumentName_ = value; }
        }

        public TransactionErrorInfo ErrorInfo { get; set; }

        /// <summary>委托单的初始委托数量。
        public int InitVolume
        {
            get { return initVolume_; }
        }

        /// <summary>委托单的累计成交数量
        public int TradedVolume
        {
            get { return tradedVolume_; }
        }

        /// <summary>委托单的剩余委托数量
        public int RemainVolume
        {
            get
            {
                // Clamped at zero because OnTransaction may raise the traded volume past the
                // initial volume: init 100 and traded 120 gives 0, not -20.
                int remainVolume = initVolume_ - tradedVolume_;
                if (remainVolume < 0)
                {
                    remainVolume = 0;
                }
                return remainVolume;
            }
        }

        public double OrderPrice
        {
            get { return orderPrice_; }
        }

        public double TradedPrice
        {
            get { return tradedPrice_; }
        }

        /// <summary>委托单的交易账户
        public string AccountId
        {
            // Returns an empty string when no position is bound.
            get { return (BoundPosition != null) ? BoundPosition.AccountId : ""; }
        }

        public bool IsLocalOrder
        {
            get { return isLocalOrder_; }
        }

        #region 委托单状态属性

        /// <summary>获取委托单是否在委托中。
        public bool IsPending
        {
            // An order is pending whenever its status is not one of the three settled statuses, so
            // InCanceling, Submitted, Accepted and Queued all count as pending.
            get { return CheckIsUnsettled(status_); }
        }

        /// <summary>获取委托单是否已结束。
        public bool IsSettled
        {
            get { return !IsPending; }
        }

        #endregion

        #region 委托单静态判断函数

        /// <summary>检查委托单是否在委托中。
        public static bool CheckIsUnsettled(OrderStatusType status)
        {
            return !CheckIsSettled(status);
        }

        public static bool CheckIsSettled(OrderStatusType status)
        {
            // An order ends only in these three statuses. Once it is in one of them, OnTransaction
            // ignores further reports for it.
            return (OrderStatusType.ReceiveSucceed == status
                || OrderStatusType.Error == status
                || OrderStatusType.Rejected == status);
        }

        /// <summary>检查委托单是否可以撤销。
        public static bool CheckCanCancel(OrderStatusType status)
        {
            // Cancelling is allowed in just these two statuses. For example, an order that is only
            // Submitted fails this check.
            return (OrderStatusType.Accepted == status
                || OrderStatusType.Queued == status);
        }

        /// <summary>判断委托单是否是开仓委托
        public static bool CheckIsOpenSide(OrderSideType side)
        {
            // These four sides count as opening. CalcFloatingProfit treats every other side,
            // including Sell, as closing.
            return (OrderSideType.Buy == side || OrderSideType.CreditMarginOpen == side
                || OrderSideType.BorrowSell == side || OrderSideType.CreditCashOpen == side);
        }

        /// <summary>判断委托单方向是否支持拆分委托
        public static bool CheckCanSplitOrder(OrderSideType side)
        {
            // Every side can be split except these three subscription-type sides.
            return (OrderSideType.IPOBuy != side && OrderSideType.PrivatePlacementBuy != side
                && OrderSideType.FundSubscription != side);
        }

        #endregion

        #endregion

        #region Public Methods

        /// <summary>检查委托单是否可以撤销。
        public bool CheckCanCancel()
        {
            // Same rule as the static CheckCanCancel, applied to this order's current status.
            return (OrderStatusType.Accepted == status_
                || OrderStatusType.Queued == status_);
        }

        /// <summary>委托单委托成功的回调
        public virtual bool OnInsertSucceed()
        {
            logger_.Trace($"{nameof(Order)}|{nameof(OnInsertSucceed)}|{localId_}|{marketId_}: called");
            // Any status at or after Submitted in enum order means a later report already arrived.
            // In that case the order is left unchanged and the method returns false.
            if (status_ >= OrderStatusType.Submitted)
            {
                logger_.Trace($"{nameof(Order)}|{nameof(OnInsertSucceed)}|{localId_}|{marketId_}: already submitted");
                return false;
            }
            status_ = OrderStatusType.Submitted;
            return true;
        }

        /// <summary>委托单的委托回报
        public virtual bool OnInsertResult(InsertOrderResult insertResult)
        {
            logger_.Trace($"{nameof(Order)}|{nameof(OnInsertResult)}|{localId_}|{marketId_}: called");

            // Once Accepted or beyond, an insert result is ignored entirely, including its time
            // and market id.
            if (status_ >= OrderStatusType.Accepted)
            {
                logger_.Trace($"{nameof(Order)}|{nameof(OnInsertResult)}|{localId_}|{marketId_}: already accepted");
                return false;
            }

            bool bRet = false;
            // The report time is adopted only if no report has set the time yet.
            if (!isTrueOrderTimeSet_ && !string.IsNullOrEmpty(insertResult.Time))
            {
                bRet = true;
                OrderTime = insertResult.Time;
                logger_.Trace($"{nameof(Order)}|{nameof(OnInsertResult)}|{localId_}|{marketId_}: OrderTime updated => {OrderTime}");
            }

            // A reported id is adopted only while this order still has "-1", so a valid market id
            // is never replaced.
            if (!HasValidMarketId && OrderIdDefinition.IsValidMarketId(insertResult.MarketId))
            {
                bRet = true;
                marketId_ = insertResult.MarketId;
            }

            // Status is recomputed only when the reported status differs. A successful,
            // non-rejected report is capped at Accepted: any reported status at or after Accepted
            // becomes Accepted. A lower status becomes Received if a market id is now known,
            // otherwise Submitted. A failed report, or one saying Rejected, becomes Rejected and
            // takes the report's ErrorInfo.
            if (insertResult.OrderStatus != status_)
            {
                if (insertResult.IsOK && insertResult.OrderStatus != OrderStatusType.Rejected)
                {
                    // Success replaces any earlier error information with a Success code.
                    ErrorInfo = new TransactionErrorInfo { ErrorCode = TransactionErrorCode.Success };
                    if (insertResult.OrderStatus >= OrderStatusType.Accepted)
                    {
                        status_ = OrderStatusType.Accepted;
                    }
                    else
                    {
                        status_ = HasValidMarketId ? OrderStatusType.Received : OrderStatusType.Submitted;
                    }
                }
                else
                {
                    status_ = OrderStatusType.Rejected;
                    ErrorInfo = insertResult.ErrorInfo;
                }
                logger_.Trace($"{nameof(Order)}|{nameof(OnInsertResult)}|{localId_}|{marketId_}: status_ updated => {status_}");
                bRet = true;
            }

            logger_.Trace($"{nameof(Order)}|{nameof(OnInsertResult)}|{localId_}|{marketId_}: update result => {bRet}");
            return bRet;
        }

        public virtual bool OnInCanceling()
        {
            logger_.Trace($"{nameof(Order)}|{nameof(OnInCanceling)}|{localId_}|{marketId_}: called");

            // A status at or after InCanceling in enum order is left as it is, so a repeated
            // cancel notice reports no change.
            if (status_ >= OrderStatusType.InCanceling)
            {
                logger_.Trace($"{nameof(Order)}|{nameof(OnInCanceling)}|{localId_}|{marketId_}: already InCanceling");
                return false;
            }

            status_ = OrderStatusType.InCanceling;
            return true;
        }


        /// <summary>委托单的成交回报
        public virtual bool OnTransaction(OrderData orderData)
        {
            logger_.Trace($"{nameof(Order)}|{nameof(OnTransaction)}|{localId_}|{marketId_}: called");

            // Reports for settled orders are refused before any field is touched.
            if (IsSettled)
            {
                logger_.Warn($"{nameof(Order)}|{nameof(OnTransaction)}|{localId_}|{marketId_}: order already settled");
                return false;
            }

            // TradedVolume in the report is cumulative. A smaller value than the one already
            // recorded counts as stale and the whole report is dropped. An equal value still
            // passes, so status, error or time can be updated.
            if (orderData.TradedVolume < tradedVolume_)
            {
                logger_.Warn($"{nameof(Order)}|{nameof(OnTransaction)}|{localId_}|{marketId_}: order traded volume not match"
                    + $", status => {status_}, orderData.TradedVolume => {orderData.TradedVolume}, tradedVolume_ => {tradedVolume_}");
                return false;
            }

            bool bRet = false;
            if (!HasValidMarketId && OrderIdDefinition.IsValidMarketId(orderData.MarketId))
            {
                bRet = true;
                marketId_ = orderData.MarketId;
            }

            // The reported order volume replaces the initial volume whenever the two differ, which
            // also changes RemainVolume.
            if (initVolume_ != orderData.OrderVolume)
            {
                bRet = true;
                initVolume_ = orderData.OrderVolume;
            }

            // A price below 1e-6 counts as not yet set and is filled in from the report.
            if (orderPrice_ < 1e-6)
            {
                bRet = true;
                orderPrice_ = orderData.OrderPrice;
            }

            // Both traded figures are overwritten with the report's cumulative values.
            // Position.OnNormalOrderTransaction works out the increment by comparing against the
            // values it read before this call.
            if (tradedVolume_ != orderData.TradedVolume)
            {
                bRet = true;
                tradedPrice_ = orderData.TradedPrice;
                tradedVolume_ = orderData.TradedVolume;
                logger_.Trace($"{nameof(Order)}|{nameof(OnTransaction)}|{localId_}|{marketId_}: tradedPrice_ updated => {tradedPrice_}");
                logger_.Trace($"{localId_}|{marketId_}: tradedVolume_ updated => {tradedVolume_}");
            }

            // Normally the status only moves forward in enum order. The second condition lets any
            // different reported status replace InCanceling, even one that sorts below it.
            if (orderData.OrderStatus > status_
                // 优先以主动撤单的结果为准 (如果繁忙, 可能已成的消息在前面, 然后是已撤的消息)
                || (OrderStatusType.InCanceling == status_ && orderData.OrderStatus != status_))
            {
                bRet = true;
                status_ = orderData.OrderStatus;
                logger_.Trace($"{nameof(Order)}|{nameof(OnTransaction)}|{localId_}|{marketId_}: status_ updated => {status_}");
            }

            // The first error is stored as it arrives. Later errors are merged through
            // ErrorInfo.Update, whose result says whether anything changed.
            if (orderData.ErrorInfo != null)
            {
                if (ErrorInfo == null)
                {
                    bRet = true;
                    ErrorInfo = orderData.ErrorInfo;
                    logger_.Trace($"{nameof(Order)}|{nameof(OnTransaction)}|{localId_}|{marketId_}: ErrorInfo updated => {ErrorInfo.ErrorCode}");
                }
                else
                {
                    if (ErrorInfo.Update(orderData.ErrorInfo))
                    {
                        bRet = true;
                        logger_.Trace($"{nameof(Order)}|{nameof(OnTransaction)}|{localId_}|{marketId_}: ErrorInfo updated => {ErrorInfo.ErrorCode}");
                    }
                }
            }

            if (!isTrueOrderTimeSet_ && !string.IsNullOrEmpty(orderData.Time))
            {
                bRet = true;
                OrderTime = orderData.Time;
                logger_.Trace($"{nameof(Order)}|{nameof(OnTransaction)}|{localId_}|{marketId_}: OrderTime updated => {OrderTime}");
            }

            // A missing name is taken from the report and registered with Utils. If the report has
            // no name, it is looked up by instrument id. This only counts as a change when a
            // non-empty name results.
            if (string.IsNullOrEmpty(instrumentName_))
            {
                if (!string.IsNullOrEmpty(orderData.InstrumentName))
                {
                    instrumentName_ = orderData.InstrumentName;
                    Utils.AddInstrumentName(instrumentId_, instrumentName_);
                }
                else
                {
                    instrumentName_ = Utils.GetInstrumentName(instrumentId_);
                }
                if (!string.IsNullOrEmpty(instrumentName_))
                {
                    bRet = true;
                }
            }

            logger_.Trace($"{nameof(Order)}|{nameof(OnTransaction)}|{localId_}|{marketId_}: update result => {bRet}");
            return bRet;
        }

        #endregion

        #region Protected Fields

        /// <summary>持仓信息对象
        protected Position boundPosition_;

        /// <summary>
        /// False until a non-empty time from OrderTime's setter replaces the constructor's clock
        /// time.
        /// </summary>
        protected bool isTrueOrderTimeSet_;

        protected OrderSideType orderSide_;

        protected OrderPriceType priceType_;

        /// <summary>
        /// Compared by enum order throughout, not only by equality.
        /// </summary>
        protected OrderStatusType status_;

        protected int localId_ = -1;

        /// <summary>
        /// "-1" means no market id. HasValidMarketId and the id-adoption checks depend on this
        /// exact value.
        /// </summary>
        protected string marketId_ = "-1";

        /// <summary>委托单的委托时间
        /// 格式: HHmmss
        protected string orderTime_ = string.Empty;

        protected string instrumentId_ = string.Empty;

        protected string instrumentName_ = string.Empty;

        /// <summary>
        /// Set by the constructor, but OnTransaction overwrites it with the order volume from the
        /// report.
        /// </summary>
        protected int initVolume_;

        /// <summary>
        /// Cumulative traded volume taken from the latest accepted transaction report. It never
        /// decreases, because smaller reports are rejected.
        /// </summary>
        protected int tradedVolume_;

        protected double orderPrice_;

        protected double tradedPrice_;

        protected bool isLocalOrder_ = true;

        #endregion

        #region Protected Properties

        protected Logger logger_;

        #endregion
    }
}
