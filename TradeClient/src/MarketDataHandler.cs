/*
 * Keeps the latest quote for each instrument from one of three sources (the Insight adapter, the
 * Tora adapter, or timed HTTP polling through the Tencent quote handler) and raises
 * TickDataUpdated for every tick it stores. Init must run first: it reads preferences, logs in to
 * the chosen adapter and blocks until a login callback settles MdWorkingStatus, always builds the
 * Tencent handler, then reloads the snapshot saved for the trading date. Start runs the polling
 * thread only for the Tencent source, while the adapters push ticks through their callbacks.
 * Subscriptions are reference-counted in one shared dictionary, and Stop releases the source
 * before writing marketDataDict_ to disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using Belmevel.BaseLib;
using Belmevel.TradeApiProtocol;
using InsightCLR;
using ToraCLR;

namespace Belmevel.TradeClient {
    public class MarketDataHandler
    {
        /// <summary>
        /// Login state of the market data source. The Insight and Tora init loops poll this until a
        /// callback moves it off kReqLogin.
        /// </summary>
        public enum MdStatus : int
        {
            kUnknown = 0,
            kReqLogin = 1,
            kOK = 2,
            kFailed = 3
        };

        private static MarketDataHandler instance = null;

        public TencentQuoteHandler QqQuoteHandler
        {
            get
            {
                return qqMdHandler;
            }
        }

        public string InitErrorMessage { get; private set; } = "";

        private MarketDataHandler()
        {}

        /// <summary>
        /// Lazily creates the single shared handler on first access. Every caller gets the same
        /// instance, and with it the same subscription set and tick cache.
        /// </summary>
        public static MarketDataHandler Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new MarketDataHandler();
                }

                return instance;
            }
        }

        /// <summary>
        /// Latest tick per instrument, keyed by the normalized instrument id that the adapters and
        /// the poller write. LoadMdData can swap in a whole new dictionary, so readers should go
        /// through this field rather than keep an older reference.
        /// </summary>
        internal ConcurrentDictionary<string, TickData> marketDataDict_ = new ConcurrentDictionary<string, TickData>();
        /// <summary>
        /// Maps each instrument id to the number of outstanding subscriptions. A source-level
        /// unsubscribe is sent only when the count falls to zero, and the HTTP poller requests
        /// exactly the keys present here.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> subscribedInstrumentIdSet = new ConcurrentDictionary<string, int>();

        private MDSourceType mdSourceType_;
        private string lineName_;

        private Logger logger_;

        private bool isWorking;
        /// <summary>
        /// Starts as the current clock time but is overwritten in Init by the configured trading
        /// date, which then names the snapshot file that is loaded and saved.
        /// </summary>
        private DateTime currentTradingDate_ = DateTime.Now;                // 处理行情数据的交易日， 注意和实际系统交易日区别

        private InsightAdapter insightMdHandler;
        private ToraMdAdapter toraMdHandler;
        private TencentQuoteHandler qqMdHandler;

        /// <summary>
        /// Milliseconds between HTTP polling rounds. InitQqMd replaces it with refresh_interval
        /// from the Tencent API config, and Stop also waits this long.
        /// </summary>
        int qqRefreshInterval = 1000;

        public MdStatus MdWorkingStatus
        {
            get; private set;
        }

        public event OnTickData TickDataUpdated;

        /// <summary>
        /// The order matters. The line name must be set before an adapter init reads the front
        /// config, and the saved snapshot is loaded last so that it replaces the freshly created
        /// tick dictionary.
        /// </summary>
        public void Init()
        {
            logger_ = LoggerManager.Instance.GetLogger("market_center");

            PreferenceConfig preferenceConfig = ConfigCenter.Instance.PreferenceConfigSection;
            currentTradingDate_ = preferenceConfig.TradingDate;

            // The configured line label is mapped to the key used inside the front config JSON. If
            // the label matches none of the three, lineName_ keeps its previous value.
            if (preferenceConfig.MdLine == "移动")
            {
                lineName_ = "yidong";
            }
            else if (preferenceConfig.MdLine == "联通")
            {
                lineName_ = "liantong";
            }
            else if (preferenceConfig.MdLine == "电信")
            {
                lineName_ = "dianxin";
            }

            if (preferenceConfig.MdSourceName == "insight")
            {
                mdSourceType_ = MDSourceType.MDSourceInsight;
                InitInsightMd();
            }
            else if (preferenceConfig.MdSourceName == "tora")
            {
                mdSourceType_ = MDSourceType.MDSourceTora;
                InitToraMd();
            }
            else
            {
                // Any source name other than insight or tora falls back to HTTP polling.
                mdSourceType_ = MDSourceType.MDSourceQq;
            }

            // The Tencent handler is built for every source. It also supplies the refresh interval
            // and is exposed through QqQuoteHandler.
            InitQqMd();

            LoadMdData();
        }

        /// <summary>
        /// Only the polling source needs a thread. The adapters deliver ticks through the callbacks
        /// registered in their init methods.
        /// </summary>
        public void Start()
        {
            isWorking = true;

            if (mdSourceType_ == MDSourceType.MDSourceQq)
            {
                Thread mdThread = new Thread(() => QQThreadProcess(this));
                mdThread.Start();
            }
        }

        public void Stop()
        {
            // Clearing the flag first lets the polling loop end after its current round.
            isWorking = false;

            if (mdSourceType_ == MDSourceType.MDSourceInsight)
            {
                if (insightMdHandler != null)
                {
                    /// 有时需要一些时间让 DLL 执行下属直接：1. 程序退出之前， 2. 在GC执行之前
                    try
                    {
                        // Release is wrapped so that an exception from the adapter cannot stop the
                        // snapshot from being saved below.
                        insightMdHandler.Release();
                    }
                    catch (Exception) {}

                    insightMdHandler = null;
                }
            }
            else if (mdSourceType_ == MDSourceType.MDSourceTora)
            {
                if (toraMdHandler != null)
                {
                    toraMdHandler.Release();
                    toraMdHandler = null;
                }
            }
            else
            {
                if (qqMdHandler != null)
                {
                    // 等待通讯线程处理完收尾
                    Thread.Sleep(qqRefreshInterval);

                    qqMdHandler = null;
                }
            }

            // The snapshot is written for every source, after the source has been shut down.
            SaveMdData();
        }

        /// <summary>
        /// Polls quotes for all subscribed ids once per refresh interval while isWorking is set.
        /// Each returned tick overwrites the cached entry and is raised to listeners.
        /// </summary>
        public async static void QQThreadProcess(MarketDataHandler handler)
        {
            // 不停的获取行情数据
            while (handler.isWorking)
            {
                DateTime beginTime = DateTime.Now;

                // With no subscriptions no request is sent, and the loop only paces itself.
                if (handler.subscribedInstrumentIdSet.Count > 0)
                {
                    try
                    {
                        List<TickData> tickDatas = await handler.qqMdHandler.GetHttpQuotesAsync(handler.subscribedInstrumentIdSet.Keys.ToList());
                        foreach (TickData tickData in tickDatas)
                        {
                            handler.marketDataDict_[tickData.InstrumentId] = tickData;

                            // 更新到界面
                            handler.TickDataUpdated?.Invoke(tickData);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed round is logged and the next one is tried after the interval.
                        handler.logger_.Error(ex, $"{nameof(MarketDataHandler)}|{nameof(QQThreadProcess)}: quote request failed");
                    }
                }

                // The time spent in the round is subtracted so that rounds start about one
                // interval apart. For example, with an interval of 1000 ms and a round that took
                // 300 ms, the loop sleeps 700 ms; a round that took 1200 ms gives a negative delta
                // and the next round starts at once.
                TimeSpan diffSpan = (DateTime.Now - beginTime);
                int diffInTotalMilliseconds = (int)diffSpan.TotalMilliseconds;
                int delta = handler.qqRefreshInterval - diffInTotalMilliseconds;
                if (handler.isWorking && delta > 0)
                {
                    Thread.Sleep(delta);
                }
            }
        }

        private string GetMdDirectoryPath()
        {
            // Resolved against the process's current directory, so the snapshot location follows
            // the working directory at the time of the call.
            return Environment.CurrentDirectory + "/data/md";
        }

        /// <summary>
        /// Writes the whole tick dictionary as one JSON line to a file named by the trading date
        /// (eight digits, year then month then day, plus .txt). Writing over the file replaces any
        /// earlier snapshot for that date. Write errors are ignored.
        /// </summary>
        public void SaveMdData()
        {
            string szSaveDataDir = GetMdDirectoryPath();
            if (!Directory.Exists(szSaveDataDir))
            {
                Directory.CreateDirectory(szSaveDataDir);
            }

            string szDate = currentTradingDate_.ToString("yyyyMMdd");
            try
            {
                using (StreamWriter sw = File.CreateText(Path.Combine(szSaveDataDir, szDate + ".txt")))
                {
                    string szJsonData = JsonConvert.SerializeObject(marketDataDict_);
                    sw.WriteLine(szJsonData);
                }
            }
            catch (Exception)
            {}
        }

        /// <summary>
        /// Reads the file that SaveMdData writes for the same trading date and replaces the tick
        /// dictionary with its contents. A missing file or a parse error leaves the current
        /// dictionary in place.
        /// </summary>
        private void LoadMdData()
        {
            string szSaveDataDir = GetMdDirectoryPath();
            szSaveDataDir = Path.Combine(szSaveDataDir, currentTradingDate_.ToString("yyyyMMdd") + ".txt");

            try
            {
                if (File.Exists(szSaveDataDir))
                {
                    using (StreamReader sr = File.OpenText(szSaveDataDir))
                    {
                        string szJsonData = sr.ReadToEnd();
                        marketDataDict_ = JsonConvert.DeserializeObject<ConcurrentDictionary<string, TickData>>(szJsonData);
                    }
                }
            }
            catch (Exception)
            {}

            // Deserializing a file whose content is JSON null yields null, so this keeps the field
            // usable.
            if (marketDataDict_ == null)
            {
                marketDataDict_ = new ConcurrentDictionary<string, TickData>();
            }
        }
        /// <summary>
        /// 订阅行情
        /// </summary>
        public void SubscribeMarketData(string instrumentId)
        {
            // A new id starts at 1 and a repeat subscription increments its count. The adapter
            // subscribe below still runs on every call, not only the first.
            subscribedInstrumentIdSet.AddOrUpdate(
                instrumentId,
                1, 
                (key, oldValue) => oldValue + 1
            );

            // The exchange code is derived from the id. An id that matches neither exchange is
            // sent with an empty exchange id.
            string szExchangeId = "";
            if (Utils.IsShanghaiExchangeInstrument(instrumentId))
            {
                szExchangeId = "SH";
            }
            else if (Utils.IsShenzhenExchangeInstrument(instrumentId))
            {
                szExchangeId = "SZ";
            }

            if (mdSourceType_ == MDSourceType.MDSourceInsight)
            {
                InsightSpecificInstrumentField reqField = new InsightSpecificInstrumentField();
                // The adapters receive only the first six characters of the id as the code, with
                // the exchange given separately. This call throws if the id is shorter than six
                // characters.
                reqField.InstrumentID = instrumentId.Substring(0, 6);
                reqField.ExchangeID = szExchangeId;
                insightMdHandler.SubscribeMarketData(reqField);
            }
            else if (mdSourceType_ == MDSourceType.MDSourceTora)
            {
                ToraSpecificInstrumentField reqField = new ToraSpecificInstrumentField();
                reqField.InstrumentID = instrumentId.Substring(0, 6);
                reqField.ExchangeID = szExchangeId;
                toraMdHandler.SubscribeMarketData(reqField);
            }
        }

        /// <summary>
        /// 取消行情
        /// </summary>
        public void UnSubscribeMarketData(string instrumentId)
        {
            // 检查订阅情况, 有些合约策略是基于另外的合约行情计算出来的(类似期权)，比如策略同时包含期权、ETF两种合约，此时订阅末端的策略，也需要将期权的行情一起订阅
            subscribedInstrumentIdSet.AddOrUpdate(
                instrumentId,
                0,
                (key, oldValue) => oldValue - 1
            );

            bool dirty = false;
            int count = 0;
            if (subscribedInstrumentIdSet.TryGetValue(instrumentId, out count))
            {
                // The source unsubscribe happens only when this call brings the count to zero or
                // below, which keeps shared instruments subscribed until their last user
                // unsubscribes.
                dirty = count <= 0;
            }

            if (dirty)
            {
                subscribedInstrumentIdSet.TryRemove(instrumentId, out count);

                string szExchangeId = "";
                if (Utils.IsShanghaiExchangeInstrument(instrumentId))
                {
                    szExchangeId = "SH";
                }
                else if (Utils.IsShenzhenExchangeInstrument(instrumentId))
                {
                    szExchangeId = "SZ";
                }

                if (mdSourceType_ == MDSourceType.MDSourceInsight)
                {
                    InsightSpecificInstrumentField reqField = new InsightSpecificInstrumentField();
                    reqField.InstrumentID = instrumentId.Substring(0, 6);
                    reqField.ExchangeID = szExchangeId;

                    insightMdHandler.UnsubscribeMarketData(reqField);
                }
                else if (mdSourceType_ == MDSourceType.MDSourceTora)
                {
                    ToraSpecificInstrumentField reqField = new ToraSpecificInstrumentField();
                    reqField.InstrumentID = instrumentId.Substring(0, 6);
                    reqField.ExchangeID = szExchangeId;
                    toraMdHandler.UnsubscribeMarketData(reqField);
                }
            }
        }

        /// <summary>
        /// Throws if the Tencent API config detail is not valid JSON or has no refresh_interval.
        /// Only the polling source is marked OK here, because the adapter sources set their status
        /// through login callbacks.
        /// </summary>
        private void InitQqMd()
        {
            qqMdHandler = new TencentQuoteHandler();

            JObject detailInfo = JObject.Parse(ConfigCenter.Instance.QqApiConfig.DetailInfo);
            qqRefreshInterval = (int)detailInfo.SelectToken("refresh_interval");

            if (mdSourceType_ == MDSourceType.MDSourceQq)
            {
                MdWorkingStatus = MdStatus.kOK;
            }
        }

        /// <summary>
        /// Registers the callbacks before Init and login, so the login result and the first ticks
        /// arrive at handlers that are already attached.
        /// </summary>
        private void InitInsightMd()
        {
            insightMdHandler = new InsightAdapter();
            insightMdHandler.OnRspError += OnInsightRspError;
            insightMdHandler.OnRspUserLoginSuccess += OnInsightRspUserLoginSuccess;
            insightMdHandler.OnRspUserLoginFailed += OnInsightRspUserLoginFailed;
            insightMdHandler.OnRtnDepthMarketData += OnInsightRtnDepthMarketData;

            insightMdHandler.Init(Environment.CurrentDirectory);

            // Tries the configured accounts in order and stops at the first one whose login is
            // confirmed. If none succeeds, the status keeps the last failure.
            foreach (AccountConfig e in ConfigCenter.Instance.InsightAccountConfigList)
            {
                // 登录
                InsightReqUserLoginField field = new InsightReqUserLoginField();
                field.UserID = e.AccountInformation.AccountNo;

                JObject jsonObject = JObject.Parse(e.AccountInformation.DetailInfo);
                field.Password = (string)jsonObject.SelectToken("password");

                // 前置配置
                jsonObject = JObject.Parse(e.FrontConfig.DetailInfo);
                // The front address comes from the entry for the selected line. If that entry is
                // missing, IP and port are left unset on the login request.
                JToken lineFrontInfo = jsonObject.SelectToken(lineName_);
                if (lineFrontInfo != null)
                {
                    field.ClientIPAddress = lineFrontInfo.SelectToken("ip").ToString();
                    field.Port = (int)lineFrontInfo.SelectToken("port");
                }

                MdWorkingStatus = MdStatus.kReqLogin;

                if (insightMdHandler.ReqUserLogin(field) == 0)
                {
                    // Blocks in 100 ms steps, with no time limit, until
                    // OnInsightRspUserLoginSuccess or OnInsightRspUserLoginFailed changes the
                    // status.
                    while (MdWorkingStatus == MdStatus.kReqLogin)
                    {
                        Thread.Sleep(100);
                    }

                    if (MdWorkingStatus == MdStatus.kOK)
                    {
                        break;  // 跳出循环
                    }
                }
                else
                {
                    // A nonzero return means the request was not sent, so no callback will arrive,
                    // and the loop moves on to the next account.
                    MdWorkingStatus = MdStatus.kFailed;
                }
            }
        }

        private void OnInsightRspError(InsightRspInfoField pRspInfo)
        {
        }

        private void OnInsightRspUserLoginSuccess()
        {
            MdWorkingStatus = MdStatus.kOK;
        }

        /// <summary>
        /// Keeps the adapter's error text for callers that report why initialization failed, and
        /// releases the wait in InitInsightMd.
        /// </summary>
        private void OnInsightRspUserLoginFailed(InsightRspInfoField pRspInfo)
        {
            InitErrorMessage = pRspInfo.ErrorMsg;
            MdWorkingStatus = MdStatus.kFailed;
        }

        /// <summary>
        /// Converts an Insight depth snapshot into a TickData, normalizes the id by exchange,
        /// caches it and raises it to listeners.
        /// </summary>
        private void OnInsightRtnDepthMarketData(InsightDepthMarketDataField pDepthMarketData)
        {
            if (pDepthMarketData == null)
            {
                return;
            }

            TickData tickData = new TickData();

            tickData.AskPrice1 = pDepthMarketData.AskPrice1;
            tickData.AskPrice2 = pDepthMarketData.AskPrice2;
            tickData.AskPrice3 = pDepthMarketData.AskPrice3;
            tickData.AskPrice4 = pDepthMarketData.AskPrice4;
            tickData.AskPrice5 = pDepthMarketData.AskPrice5;

            tickData.BidPrice1 = pDepthMarketData.BidPrice1;
            tickData.BidPrice2 = pDepthMarketData.BidPrice2;
            tickData.BidPrice3 = pDepthMarketData.BidPrice3;
            tickData.BidPrice4 = pDepthMarketData.BidPrice4;
            tickData.BidPrice5 = pDepthMarketData.BidPrice5;

            tickData.AskVolume1 = pDepthMarketData.AskVolume1;
            tickData.AskVolume2 = pDepthMarketData.AskVolume2;
            tickData.AskVolume3 = pDepthMarketData.AskVolume3;
            tickData.AskVolume4 = pDepthMarketData.AskVolume4;
            tickData.AskVolume5 = pDepthMarketData.AskVolume5;

            tickData.BidVolume1 = pDepthMarketData.BidVolume1;
            tickData.BidVolume2 = pDepthMarketData.BidVolume2;
            tickData.BidVolume3 = pDepthMarketData.BidVolume3;
            tickData.BidVolume4 = pDepthMarketData.BidVolume4;
            tickData.BidVolume5 = pDepthMarketData.BidVolume5;

            tickData.InstrumentId = pDepthMarketData.InstrumentID;

            if (pDepthMarketData.ExchangeID == "SH")
            {
                tickData.InstrumentId = Utils.NormalizeShanghaiInstrumentId(tickData.InstrumentId);

                // 深交所投研库单位 股/手， 上交所投研则是 张/手; 为了兼用
                if (Utils.IsBondInstrument(tickData.InstrumentId))
                {
                    tickData.AskVolume1 *= 10;
                    tickData.AskVolume2 *= 10;
                    tickData.AskVolume3 *= 10;
                    tickData.AskVolume4 *= 10;
                    tickData.AskVolume5 *= 10;

                    tickData.BidVolume1 *= 10;
                    tickData.BidVolume2 *= 10;
                    tickData.BidVolume3 *= 10;
                    tickData.BidVolume4 *= 10;
                    tickData.BidVolume5 *= 10;
                }
            }
            else if (pDepthMarketData.ExchangeID == "SZ")
            {
                tickData.InstrumentId = Utils.NormalizeShenzhenInstrumentId(tickData.InstrumentId);
            }

            // This feed does not carry a name, so the name is left empty, unlike the Tora path.
            tickData.InstrumentName = "";
            tickData.LastPrice = pDepthMarketData.LastPrice;
            tickData.LowerLimitPrice = pDepthMarketData.LowerLimitPrice;
            tickData.OpenPrice = pDepthMarketData.OpenPrice;
            tickData.PreClosePrice = pDepthMarketData.PreClosePrice;
            tickData.UpperLimitPrice = pDepthMarketData.UpperLimitPrice;

            // The id is normalized before this write, so the cache key matches the form
            // GetLastTickData callers look up.
            marketDataDict_[tickData.InstrumentId] = tickData;

            // 更新到界面
            TickDataUpdated?.Invoke(tickData);
        }

        /// <summary>
        /// Registers the Tora callbacks, then logs in with the first usable market data account.
        /// The login is chained: ConnectFront leads to OnToraRspFrontConnect, which sends ReqLogin,
        /// and the login callback sets the final status.
        /// </summary>
        private void InitToraMd()
        {
            toraMdHandler = new ToraMdAdapter();
            toraMdHandler.OnRspFrontConnectEvent += OnToraRspFrontConnect;
            toraMdHandler.OnRspErrorEvent += OnToraRspError;
            toraMdHandler.OnRspUserLoginEvent += OnToraRspUserLoginSuccess;
            toraMdHandler.OnRtnMarketDataEvent += OnToraRtnMarketData;

            // Collects the ids of trade accounts that use the Tora API.
            List<TradeAccount> tradeAccounts = AccountCenter.Instance.GetAllTradeAccounts();
            HashSet<string> toraAccountIdSet = new HashSet<string>();
            if (!Utils.CheckEmpty(tradeAccounts))
            {
                foreach (TradeAccount item in tradeAccounts)
                {
                    if (item.ApiType == BrokerApiType.ToraStp)
                    {
                        toraAccountIdSet.Add(item.AccountId);
                    }
                }
            }

            // 选取没有交易账号的行情账号
            foreach (AccountConfig e in ConfigCenter.Instance.ToraMdAccountConfigList)
            {
                if (e.AccountInformation.DetailInfo == null || e.FrontConfig.DetailInfo == null)
                {
                    continue;
                }

                // When any Tora trade account exists, only market data accounts with a matching
                // AccountId are tried. When none exists, every configured account is eligible.
                if (toraAccountIdSet.Count > 0 && !toraAccountIdSet.Contains(e.AccountId))
                {
                    continue;
                }

                // 登录
                JObject detailInfoJsonObject = JObject.Parse(e.AccountInformation.DetailInfo);
                JObject frontConfigJsonObject = JObject.Parse(e.FrontConfig.DetailInfo);

                ToraConfigField field = new ToraConfigField();

                JToken broadcastJToken = frontConfigJsonObject.SelectToken("broadcast");
                if (broadcastJToken != null)
                {
                    field.Broadcast = bool.Parse(broadcastJToken.ToString());
                }

                field.FensFront = false;

                // The host is always the first entry under md and dianxin in the front config,
                // whatever line was configured. A missing key makes this throw.
                field.Host = frontConfigJsonObject.SelectToken("md").SelectToken("dianxin").ToArray()[0].ToString();
                field.UserID = e.AccountInformation.AccountNo;

                // Each of these keys must be present in the account detail JSON, or ToString on a
                // null token throws before login starts.
                field.DepartmentID = detailInfoJsonObject.SelectToken("department_id").ToString();
                field.InnerIPAddress = detailInfoJsonObject.SelectToken("inner_ip").ToString();
                field.MacAddress = detailInfoJsonObject.SelectToken("mac").ToString();
                field.Mobile = detailInfoJsonObject.SelectToken("mobile").ToString();
                field.OuterIPAddress = detailInfoJsonObject.SelectToken("outer_ip").ToString();
                field.Password = detailInfoJsonObject.SelectToken("password").ToString();
                field.TerminalInfo = detailInfoJsonObject.SelectToken("terminal_info").ToString();
                field.UserProductInfo = detailInfoJsonObject.SelectToken("user_product_info").ToString();

                MdWorkingStatus = MdStatus.kReqLogin;

                toraMdHandler.Init(field);
                toraMdHandler.ConnectFront();

                // Waits in 100 ms steps, with no time limit, for the front-connect or login
                // callback to change the status.
                while (MdWorkingStatus == MdStatus.kReqLogin)
                {
                    Thread.Sleep(100);
                }

                if (MdWorkingStatus == MdStatus.kOK)
                {
                    break;  // 跳出循环
                }
            }
        }

        /// <summary>
        /// A successful front connection triggers the login request. A failure ends the wait in
        /// InitToraMd with its error text recorded.
        /// </summary>
        private void OnToraRspFrontConnect(ToraRspErrorInfoField pRspInfo)
        {
            if (pRspInfo.ErrorId == 0)
            {
                toraMdHandler.ReqLogin();
            }
            else
            {
                InitErrorMessage = pRspInfo.ErrorMsg;
                MdWorkingStatus = MdStatus.kFailed;
            }
        }

        /// <summary>
        /// Errors are only logged and do not change MdWorkingStatus.
        /// </summary>
        private void OnToraRspError(ToraRspErrorInfoField pRspInfo)
        {
            logger_.Error("[OnToraRspError]] tora error => " + JsonConvert.SerializeObject(pRspInfo, Formatting.Indented));
        }

        /// <summary>
        /// Success needs both a zero error id and a returned login field. Anything else records the
        /// error and marks the login failed.
        /// </summary>
        private void OnToraRspUserLoginSuccess(ToraRspUserLoginField pField, ToraRspErrorInfoField pRspInfo, int nRequestID)
        {
            if (pRspInfo.ErrorId == 0 && pField != null)
            {
                MdWorkingStatus = MdStatus.kOK;
            }
            else
            {
                InitErrorMessage = pRspInfo.ErrorMsg;
                MdWorkingStatus = MdStatus.kFailed;
            }
        }

        /// <summary>
        /// Converts a Tora tick the same way as the Insight path, including the Shanghai bond
        /// volume scaling, but keeps the instrument name supplied by the feed.
        /// </summary>
        private void OnToraRtnMarketData(ToraMarketDataField pMarketData)
        {
            if (pMarketData == null)
            {
                return;
            }

            TickData tickData = new TickData();

            tickData.AskPrice1 = pMarketData.AskPrice1;
            tickData.AskPrice2 = pMarketData.AskPrice2;
            tickData.AskPrice3 = pMarketData.AskPrice3;
            tickData.AskPrice4 = pMarketData.AskPrice4;
            tickData.AskPrice5 = pMarketData.AskPrice5;

            tickData.BidPrice1 = pMarketData.BidPrice1;
            tickData.BidPrice2 = pMarketData.BidPrice2;
            tickData.BidPrice3 = pMarketData.BidPrice3;
            tickData.BidPrice4 = pMarketData.BidPrice4;
            tickData.BidPrice5 = pMarketData.BidPrice5;

            tickData.AskVolume1 = pMarketData.AskVolume1;
            tickData.AskVolume2 = pMarketData.AskVolume2;
            tickData.AskVolume3 = pMarketData.AskVolume3;
            tickData.AskVolume4 = pMarketData.AskVolume4;
            tickData.AskVolume5 = pMarketData.AskVolume5;

            tickData.BidVolume1 = pMarketData.BidVolume1;
            tickData.BidVolume2 = pMarketData.BidVolume2;
            tickData.BidVolume3 = pMarketData.BidVolume3;
            tickData.BidVolume4 = pMarketData.BidVolume4;
            tickData.BidVolume5 = pMarketData.BidVolume5;

            tickData.InstrumentId = pMarketData.InstrumentID;

            if (pMarketData.ExchangeID == "SH")
            {
                tickData.InstrumentId = Utils.NormalizeShanghaiInstrumentId(tickData.InstrumentId);

                // 深交所投研库单位 股/手， 上交所投研则是 张/手; 为了兼容
                if (Utils.IsBondInstrument(tickData.InstrumentId))
                {
                    tickData.AskVolume1 *= 10;
                    tickData.AskVolume2 *= 10;
                    tickData.AskVolume3 *= 10;
                    tickData.AskVolume4 *= 10;
                    tickData.AskVolume5 *= 10;

                    tickData.BidVolume1 *= 10;
                    tickData.BidVolume2 *= 10;
                    tickData.BidVolume3 *= 10;
                    tickData.BidVolume4 *= 10;
                    tickData.BidVolume5 *= 10;
                }
            }
            else if (pMarketData.ExchangeID == "SZ")
            {
                tickData.InstrumentId = Utils.NormalizeShenzhenInstrumentId(tickData.InstrumentId);
            }

            tickData.InstrumentName = pMarketData.InstrumentName;
            tickData.LastPrice = pMarketData.LastPrice;
            tickData.LowerLimitPrice = pMarketData.LowerLimitPrice;
            tickData.OpenPrice = pMarketData.OpenPrice;
            tickData.PreClosePrice = pMarketData.PreClosePrice;
            tickData.UpperLimitPrice = pMarketData.UpperLimitPrice;

            marketDataDict_[tickData.InstrumentId] = tickData;

            // 更新到界面
            TickDataUpdated?.Invoke(tickData);
        }

        /// <summary>
        /// Returns the cached tick for the normalized id, or null when no tick has been received or
        /// loaded for it.
        /// </summary>
        public TickData GetLastTickData(string instrumentId)
        {
            TickData tickData;
            if (marketDataDict_.TryGetValue(instrumentId, out tickData))
            {
                return tickData;
            }

            return null;
        }
    }
}
