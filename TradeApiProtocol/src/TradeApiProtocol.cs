/*
 * Defines the shared vocabulary of a stock trading API: enums for exchange, market-data source,
 * broker API, account type, order side, order status, price type and error codes, plus plain
 * field-only classes for quotes, shareholder and account records, positions, orders, and order
 * insert and cancel requests with their results. A request object is turned into a result by
 * FromInsertOrderField or InitFromField, which copy the identifying fields so a result can be
 * matched back to its request. Errors are attached with SetErrorInfo and read through IsOK, where
 * a missing ErrorInfo means success. Many enums declare alias names that share a value with an
 * earlier member, so an alias and its target cannot be told apart at run time.
 */
namespace Belmevel.TradeApiProtocol
{
    #region 交易
    //交易所类型
    public enum ExchangeType
    {
        /// <summary>
        /// SZ is 0, so any ExchangeId field that is never assigned defaults to Shenzhen.
        /// </summary>
        SZ, //深圳
        SH, //上海
        Shenzhen = SZ,
        Shanghai = SH,
    };

    public enum MDSourceType
    {
        Qq,
        Insight,
        Tora,
        /// <summary>
        /// The three prefixed names are aliases with the same values 0, 1 and 2 as the short names
        /// above.
        /// </summary>
        MDSourceQq = Qq,
        MDSourceInsight = Insight,
        MDSourceTora = Tora,
    };

    //交易 实例类型
    public enum BrokerApiType
    {
        Unknown,
        Tora,
        Iwin,
        /// <summary>
        /// Unknown is 0, so an uninitialised BrokerApiType field reads as Unknown, and None is the
        /// same value.
        /// </summary>
        None = Unknown,
        ToraStp = Tora,
    };

    //帐户类型
    public enum ClientAccountType
    {
        Normal,
        Credit,
    };

    //委托方向
    public enum OrderSideType
    {
        /// <summary>
        /// Members after Unknown count up from 1, so NormalBuy2Open is 1 and FundSubscription is
        /// 22. Inserting a member in the middle renumbers every later one, which changes any
        /// integer value already stored or sent.
        /// </summary>
        Unknown = 0,
        NormalBuy2Open,
        CreditBuy2Open,
        CreditBuy2Close,
        NormalSell2Close,
        CreditSell2Open,
        CreditSell2Close,
        DirectRepayStock,
        NormalIpoStrike,
        NormalRepoLend,
        NormalRationed,
        NormalBuy2Close,
        NormalSell2Open,
        NormalBuy2CloseYesterday,
        NormalSell2CloseYesterday,
        NormalBuy2CloseToday,
        NormalSell2CloseToday,
        ETFSubscribe,
        ETFRedeem,
        ETFPurchase,
        OTCRedeem,
        CreditCashOpen,
        FundSubscription,
        /// <summary>
        /// Every name from here on is an alias. Short, SellShort and BorrowSell all equal
        /// CreditSell2Open (5), and CreditBuy and CreditMarginOpen both equal CreditBuy2Open (2).
        /// </summary>
        None = Unknown,
        Buy = NormalBuy2Open,
        Sell = NormalSell2Close,
        CreditBuy = CreditBuy2Open,
        CreditMarginOpen = CreditBuy2Open,
        Short = CreditSell2Open,
        SellShort = CreditSell2Open,
        BorrowSell = CreditSell2Open,
        BuyCover = CreditBuy2Close,
        IPOBuy = NormalIpoStrike,
        PrivatePlacementBuy = NormalRationed,
    };

    public enum OrderStatusType
    {
        Unknown,
        InsertSubmitted,
        InsertInProcessing,
        InsertAccepted,
        Ongoing,
        InCanceling,
        Completed,
        Canceled,
        Error,
        /// <summary>
        /// Queued and PartTraded are both Ongoing, so a partly filled order has the same status as
        /// one still waiting. Rejected equals Canceled, so a rejection cannot be told from a cancel
        /// by status alone.
        /// </summary>
        Submitted = InsertSubmitted,
        Received = InsertInProcessing,
        Accepted = InsertAccepted,
        Queued = Ongoing,
        PartTraded = Ongoing,
        ReceiveSucceed = Completed,
        Rejected = Canceled,
    }

    //订单类型
    public enum OrderPriceType
    {
        ShSzLimitPrice, // 上海、深圳限价
        SzReverseBestPrice, // 深圳对方最优
        SzForwardBestPrice, // 深圳本方最优
        SzBestPrice, // 深圳最优
        ShSzBestPrice, // 上海、深圳最优5档剩余撤销
        SzAllPrice, // 全额即时或撤销
        ShBestLimitPrice, // 上海最优 5档即时成交剩余转限价
        /// <summary>
        /// None follows the real price types and is 7. An unassigned PriceType field is 0,
        /// ShSzLimitPrice, not None.
        /// </summary>
        None,
        Fixed = ShSzLimitPrice,
    };


    //错误类型
    public enum TransactionErrorCode
    {
        OK,//成功
        General,//一般错误
        Disconnected,//网络通讯与交易服务器之间的通讯链路断开
        InvalidOrderSide, //错误的双向交易方向
        InvalidInstrumentInfo,//无此代码
        InvalidOrderPriceType, // 错误的价格类型
        NotEnoughCash, // 可用资金不足
        InvalidAccountType, // 错误的账户类型
        InvalidOrderVolume, // 错误的委托数量
        InvalidOrderLocalId, // 错误的委托LocalId
        InvalidOrderMarketId, // 错误的委托的ID
        InvalidTradingTime, // 不在交易时间
        CanNotCancelOrder, // 该委托不可撤单
        NotEnoughVolume, // 可用仓位不足
        /// <summary>
        /// NotEnoughVolume is 13, so values 14 to 19 are unused and the codes below run from 20 to
        /// 25.
        /// </summary>
        InvalidOperation = 20, // 不合法的操作（适配器未准备好）
        InvalidParameter, // 不合法的参数
        SubmitOrderFail, // 委托提交失败
        CancelOrderFail, // 撤单提交失败
        OrderNotExists, // 委托不存在
        OrderNotFound, // 找不到委托所在的账户
        /// <summary>
        /// These names are aliases: Success is 0, and OrderSettled is the same code as
        /// CanNotCancelOrder (12).
        /// </summary>
        Success = OK,
        NotSupportOrderSide = InvalidOrderSide,
        InvalidLocalId = InvalidOrderLocalId,
        OrderSettled = CanNotCancelOrder,
    };

    public class TransactionErrorInfo
    {
        public TransactionErrorCode ErrorCode;
        public string ErrorMsg;

        /// <summary>
        /// Copies both code and message only when the code differs, and returns true just in that
        /// case. A null argument, or the same code with a new message, leaves this object unchanged
        /// and returns false, so callers can use the result to detect a real change of error state.
        /// </summary>
        public bool Update(TransactionErrorInfo newInfo)
        {
            if (newInfo != null && (newInfo.ErrorCode != this.ErrorCode))
            { 
                this.ErrorCode = newInfo.ErrorCode;
                this.ErrorMsg = newInfo.ErrorMsg;
                return true;
            }

            return false;
        }

    };



    /// <summary>
    /// Holds one quote snapshot with five bid and five ask levels, level 1 being the first of each
    /// side.
    /// </summary>
    public class TickData
    {
        public string InstrumentId;    //合约代码
        public string InstrumentName; //合约名称
        public double BidPrice1;	//申买价一 
        public int BidVolume1;//申买量一 
        public double BidPrice2;	//申买价二
        public int BidVolume2;	//申买量二 
        public double BidPrice3;	//申买价三
        public int BidVolume3;	//申买量三
        public double BidPrice4;	//申买价四
        public int BidVolume4;	//申买量四
        public double BidPrice5;	//申买价五
        public int BidVolume5;	//申买量五
        public double AskPrice1;	//申卖价一 
        public int AskVolume1;	//申卖量一 
        public double AskPrice2;	//申卖价二 
        public int AskVolume2;	//申卖量二 
        public double AskPrice3;	//申卖价三
        public int AskVolume3;	//申卖量三
        public double AskPrice4;	//申卖价四
        public int AskVolume4;	//申卖量四
        public double AskPrice5;	//申卖价五
        public int AskVolume5;	//申卖量五
        public double LastPrice;	//最新价
        public double OpenPrice;	//开盘价
        public double PreClosePrice;	//昨收价
        public double UpperLimitPrice; //涨停价
        public double LowerLimitPrice; //跌停价
    };

    public class ClientShareholderData
    {
        public ClientAccountType AccountType;
        public ExchangeType ExchangeId;//交易所标识
        public string AccountNo; // 资金账号
        public string ShareholderId; // 股东代码
        public string Name; // 股东名称
        public string[] SourceElements;

    };

    public class TradingAccountData
    {
        public string AccountNo; // 资金账户	CHAR	30	是
        public double TotalAssets; // 资产总值	DOUBLE		是
        public double AvailableCash; // 可用资金	DOUBLE		是
        public double FrozenCash; // 冻结金额	DOUBLE		是
        public double Balance; // 账户总资金	DOUBLE		是
        public string BrokerName; // 券商名称	CHAR	30	是
    };

    public class PositionData
    {
        public string AccountNo; //账户ID
        public string BrokerName;//券商名称
        public string InstrumentId; //股票代码 CHAR	100			是
        public string InstrumentName; //股票名称 CHAR	100			是
        public int InitVolume; //初始化仓位，主要用于做股票撤单需要  INT		INT		是
        public int TotalVolume; //总的仓位 INT	 		INT		是
        public int AvailableVolume; //可用仓位 INT	 		INT		是
        public ExchangeType ExchangeId;//交易所标识
        public bool InitVolumeCalculated;//初始化仓位是否已经计算过,现金库开启之后的,采用总的可用仓位减去该部分可用的太过于复杂.


    };

    public class OrderData
    {
        /// <summary>
        /// -1 marks an order id that has not been assigned. MarketId uses the string "-1" for the
        /// same purpose.
        /// </summary>
        public int LocalId = -1; //策略上唯一的委托编号
        public string MarketId = "-1"; //市场系统上唯一的委托编号 CHAR	 20			是
        public string AccountNo; //账户ID
        public string BrokerName; //券商名称 CHAR	 50			是
        public string InstrumentId; //产品代码 CHAR	 20			是
        public string InstrumentName; //合约名称 CHAR	 100			是
        public int OrderVolume; //委托数量 INT		INT		是
        public double OrderPrice; //委托金额 DOUBLE	 		DOUBLE		是
        /// <summary>
        /// Null by default, and IsOK on the result types treats null as success.
        /// </summary>
        public TransactionErrorInfo ErrorInfo; //委托状态描述  CHAR	 200			是
        public OrderPriceType PriceType; //价格类型，市价／限价等  INT			INT	E	是
        public OrderSideType Side;//交易方向
        public ExchangeType ExchangeId;
        public OrderStatusType OrderStatus;
        public string Time;
        public double TradedPrice;
        public int TradedVolume;
    };


    public class InsertOrderField
    {
        #region 必填字段
        public string AccountNo; //账户ID
        public string BrokerName; //券商名称 CHAR	 50			是
        public ExchangeType ExchangeId;
        public string InstrumentId; //产品代码 CHAR	 20			是
        public OrderSideType OrderSide; //委托方向  INT	 		INT	E	是
        public double Price; //委托金额 DOUBLE	 		DOUBLE		是
        public OrderPriceType PriceType; //价格类型，市价／限价等  INT			INT	E	是
        public int Volume; //委托数量 INT		INT		是
        #endregion
        /// <summary>
        /// The same -1 convention for an unassigned local id as in OrderData.
        /// </summary>
        public int LocalId = -1; //策略上唯一的委托编码
        public int ValidPrecision = 2;
        public bool NeedCheckSTInstrument = false;
        public bool NeedCheckBondInstrument = false;
    };

    public class InsertOrderResult
    {
        public string AccountNo;//账户ID
        public string BrokerName;//券商名称 CHAR	 50			是
        public int LocalId = -1; //策略上唯一的委托编码
        public string MarketId = "-1"; //市场系统上唯一的委托编码 CHAR	 20			是
        public TransactionErrorInfo ErrorInfo; //委托状态描述  CHAR	 200			是
        /// <summary>
        /// True when ErrorInfo is null, so a freshly built result counts as successful until
        /// SetErrorInfo stores a non-OK code.
        /// </summary>
        public bool IsOK
        {
            get
            {
                return ErrorInfo == null ? true : ErrorInfo.ErrorCode == TransactionErrorCode.OK;
            }
        }

        public string Time; //委托时间
        public OrderStatusType OrderStatus; //委托状态
        /// <summary>
        /// Stores a new TransactionErrorInfo instead of changing the old one, so an instance that
        /// another object also refers to is not altered.
        /// </summary>
        public void SetErrorInfo(TransactionErrorCode code, string msg = "")
        {
            this.ErrorInfo = new TransactionErrorInfo { ErrorCode = code, ErrorMsg = msg };
        }

        /// <summary>
        /// Returns null for a null field. Only broker, account and local id are copied: MarketId
        /// stays "-1", ErrorInfo stays null (IsOK is true), Time is null and OrderStatus is Unknown
        /// until the caller fills them in.
        /// </summary>
        static public InsertOrderResult FromInsertOrderField(InsertOrderField field)
        {
            if (field == null)
            {
                return null;
            }
            InsertOrderResult rslt = new InsertOrderResult
            {
                BrokerName = field.BrokerName,
                AccountNo = field.AccountNo,
                LocalId = field.LocalId
            };
            return rslt;
        }

        /// <summary>
        /// orderData must not be null, because it is dereferenced without a check, unlike in
        /// FromInsertOrderField.
        /// </summary>
        static public InsertOrderResult FromSourceOrderData(OrderData orderData)
        {
            InsertOrderResult rslt =  new InsertOrderResult 
            {
                BrokerName = orderData.BrokerName,
                AccountNo = orderData.AccountNo,
                Time = orderData.Time,
                LocalId = orderData.LocalId,
                MarketId = orderData.MarketId,
                OrderStatus = orderData.OrderStatus
            };
            // The error is copied into a new object, so a later Update on the order's ErrorInfo
            // does not change this result.
            if(orderData.ErrorInfo != null)
            {
                rslt.ErrorInfo = new TransactionErrorInfo
                {
                    ErrorCode = orderData.ErrorInfo.ErrorCode,
                    ErrorMsg = orderData.ErrorInfo.ErrorMsg
                };
            }
            return rslt;
        }

    };


    public class CancelOrderField
    {
        /// <summary>
        /// The class has both AccountId and AccountNo, and only AccountNo is carried over by
        /// CancelOrderResult.InitFromField.
        /// </summary>
        public string AccountId;
        public string AccountNo;
        public string BrokerName;
        public ExchangeType ExchangeId;
        public string InstrumentId;
        public int LocalId = -1; //本次委托编号
        /// <summary>
        /// TargetLocalId and TargetMarketId identify the order to cancel, while LocalId numbers the
        /// cancel request itself.
        /// </summary>
        public int TargetLocalId = -1; //待撤销的订单的委托编号
        /// <summary>
        /// The id the market assigned to the order being cancelled.
        /// </summary>
        public string TargetMarketId = "-1"; //在深圳的时候需要使用此编号
    };

    public class CancelOrderResult
    {
        public string AccountNo;
        public string BrokerName;
        public int LocalId = -1; //本次委托编号 INT
        public int TargetLocalId = -1; //待撤销的订单的委托编号 INT
        public string TargetMarketId = "-1"; //在深圳的时候需要使用此编号 INT
        public TransactionErrorInfo ErrorInfo; //错误描述  CHAR	 100			是
        public bool IsOK
        {
            get
            {
                return ErrorInfo == null ? true : ErrorInfo.ErrorCode == TransactionErrorCode.OK;
            }
        }

        /// <summary>
        /// A null field leaves all defaults (-1 ids, null names) in place. AccountId, ExchangeId
        /// and InstrumentId are not copied, and ErrorInfo is left as it was.
        /// </summary>
        public void InitFromField(CancelOrderField field)
        {
            if (field == null)
            {
                return;
            }
            LocalId = field.LocalId;
            TargetLocalId = field.TargetLocalId;
            TargetMarketId = field.TargetMarketId;
            BrokerName = field.BrokerName;
            AccountNo = field.AccountNo;
        }


        /// <summary>
        /// Works like InsertOrderResult.SetErrorInfo: a new error object replaces any earlier one,
        /// and IsOK then compares its code with OK.
        /// </summary>
        public void SetErrorInfo(TransactionErrorCode code, string msg = "")
        {
            this.ErrorInfo = new TransactionErrorInfo { ErrorCode = code, ErrorMsg = msg };
        }
    };
    #endregion
}
