// Stand-in for the Insight market-data vendor wrapper, which can't be had here. A login goes to
// the market-data front of the stand-in server (stubs/StandInServer) at the given ip and port, and
// a subscribed instrument's tick is fetched from it about once a second.
using System.Threading.Tasks;
using Belmevel.Stubs;

namespace InsightCLR
{
    public class InsightReqUserLoginField
    {
        public string UserID;
        public string Password;
        public string ClientIPAddress;
        public int Port;
    }

    public class InsightSpecificInstrumentField
    {
        public string InstrumentID;
        public string ExchangeID;
    }

    public class InsightRspInfoField
    {
        public string ErrorMsg;
    }

    public class InsightDepthMarketDataField
    {
        public string InstrumentID;
        public string ExchangeID;
        public double LastPrice;
        public double OpenPrice;
        public double PreClosePrice;
        public double UpperLimitPrice;
        public double LowerLimitPrice;
        public double BidPrice1, BidPrice2, BidPrice3, BidPrice4, BidPrice5;
        public int BidVolume1, BidVolume2, BidVolume3, BidVolume4, BidVolume5;
        public double AskPrice1, AskPrice2, AskPrice3, AskPrice4, AskPrice5;
        public int AskVolume1, AskVolume2, AskVolume3, AskVolume4, AskVolume5;
    }

    public delegate void OnRspErrorHandler(InsightRspInfoField pRspInfo);
    public delegate void OnRspUserLoginSuccessHandler();
    public delegate void OnRspUserLoginFailedHandler(InsightRspInfoField pRspInfo);
    public delegate void OnRtnDepthMarketDataHandler(InsightDepthMarketDataField pDepthMarketData);

    public class InsightAdapter
    {
        private MdFrontClient frontClient_;

        public event OnRspErrorHandler OnRspError;
        public event OnRspUserLoginSuccessHandler OnRspUserLoginSuccess;
        public event OnRspUserLoginFailedHandler OnRspUserLoginFailed;
        public event OnRtnDepthMarketDataHandler OnRtnDepthMarketData;

        public void Init(string workDir)
        {
            frontClient_ = new MdFrontClient(tick => OnRtnDepthMarketData?.Invoke(tick.ToObject<InsightDepthMarketDataField>()));
        }

        /// <summary>
        /// 0: the request is sent, and a login callback follows.
        /// </summary>
        public int ReqUserLogin(InsightReqUserLoginField field)
        {
            Task.Run(() =>
            {
                var error = frontClient_.Connect($"http://{field.ClientIPAddress}:{field.Port}") ?? frontClient_.Login(field.UserID, field.Password);
                if (error == null)
                {
                    OnRspUserLoginSuccess?.Invoke();
                }
                else
                {
                    OnRspError?.Invoke(new InsightRspInfoField { ErrorMsg = error });
                    OnRspUserLoginFailed?.Invoke(new InsightRspInfoField { ErrorMsg = error });
                }
            });
            return 0;
        }

        public void SubscribeMarketData(InsightSpecificInstrumentField field)
        {
            frontClient_.Subscribe(field.InstrumentID, field.ExchangeID);
        }

        public void UnsubscribeMarketData(InsightSpecificInstrumentField field)
        {
            frontClient_.Unsubscribe(field.InstrumentID);
        }

        public void Release()
        {
            frontClient_?.Release();
        }
    }
}
