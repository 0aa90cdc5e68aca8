// Stand-in for the Tora market-data vendor wrapper, which can't be had here. The front is the
// market-data front of the stand-in server (stubs/StandInServer), named as tcp://ip:port, and a
// subscribed instrument's tick is fetched from it about once a second.
using System.Threading.Tasks;
using Belmevel.Stubs;

namespace ToraCLR
{
    public class ToraConfigField
    {
        public bool Broadcast;
        public bool FensFront;
        public string Host;
        public string UserID;
        public string DepartmentID;
        public string InnerIPAddress;
        public string MacAddress;
        public string Mobile;
        public string OuterIPAddress;
        public string Password;
        public string TerminalInfo;
        public string UserProductInfo;
    }

    public class ToraRspErrorInfoField
    {
        public int ErrorId;
        public string ErrorMsg;
    }

    public class ToraRspUserLoginField
    {
        public string UserID;
    }

    public class ToraSpecificInstrumentField
    {
        public string InstrumentID;
        public string ExchangeID;
    }

    public class ToraMarketDataField
    {
        public string InstrumentID;
        public string ExchangeID;
        public string InstrumentName;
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

    public delegate void OnRspFrontConnectHandler(ToraRspErrorInfoField pRspInfo);
    public delegate void OnRspErrorHandler(ToraRspErrorInfoField pRspInfo);
    public delegate void OnRspUserLoginHandler(ToraRspUserLoginField pField, ToraRspErrorInfoField pRspInfo, int nRequestID);
    public delegate void OnRtnMarketDataHandler(ToraMarketDataField pMarketData);

    public class ToraMdAdapter
    {
        private MdFrontClient frontClient_;
        private ToraConfigField config_;
        private string address_;
        private int requestId_;

        public event OnRspFrontConnectHandler OnRspFrontConnectEvent;
        public event OnRspErrorHandler OnRspErrorEvent;
        public event OnRspUserLoginHandler OnRspUserLoginEvent;
        public event OnRtnMarketDataHandler OnRtnMarketDataEvent;

        public void Init(ToraConfigField config)
        {
            config_ = config;
            address_ = config.Host.Replace("tcp://", "http://");
            frontClient_ ??= new MdFrontClient(tick => OnRtnMarketDataEvent?.Invoke(tick.ToObject<ToraMarketDataField>()));
        }

        /// <summary>
        /// Answers through OnRspFrontConnectEvent, with a non-zero ErrorId when the front can't be
        /// reached.
        /// </summary>
        public void ConnectFront()
        {
            Task.Run(() =>
            {
                var error = frontClient_.Connect(address_);
                OnRspFrontConnectEvent?.Invoke(new ToraRspErrorInfoField { ErrorId = error == null ? 0 : -1, ErrorMsg = error ?? "" });
            });
        }

        public void ReqLogin()
        {
            var requestId = ++requestId_;
            Task.Run(() =>
            {
                var error = frontClient_.Login(config_.UserID, config_.Password);
                if (error != null)
                {
                    OnRspErrorEvent?.Invoke(new ToraRspErrorInfoField { ErrorId = -1, ErrorMsg = error });
                }
                OnRspUserLoginEvent?.Invoke(error == null ? new ToraRspUserLoginField { UserID = config_.UserID } : null,
                    new ToraRspErrorInfoField { ErrorId = error == null ? 0 : -1, ErrorMsg = error ?? "" }, requestId);
            });
        }

        public void SubscribeMarketData(ToraSpecificInstrumentField field)
        {
            frontClient_.Subscribe(field.InstrumentID, field.ExchangeID);
        }

        public void UnsubscribeMarketData(ToraSpecificInstrumentField field)
        {
            frontClient_.Unsubscribe(field.InstrumentID);
        }

        public void Release()
        {
            frontClient_?.Release();
        }
    }
}
