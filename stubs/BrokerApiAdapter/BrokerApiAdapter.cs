// Stand-in for the brokers' trading API adapters (Tora, iWin), which can't be had here. It sends
// each call as one JSON request to the counter of the stand-in server (stubs/StandInServer) at the
// address in the account's FrontConfig.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using Belmevel.BaseLib;
using Belmevel.TradeApiProtocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Belmevel.BrokerApiAdapter
{
    public class BrokerApiAdapterFactory
    {
        static BrokerApiAdapterFactory() => Instance = new BrokerApiAdapterFactory();
        private BrokerApiAdapterFactory()
        {
        }
        public static BrokerApiAdapterFactory Instance
        {
            get;
        }

        /// <summary>
        /// Null for an api type other than "tora" and "iwin".
        /// </summary>
        public SyncBrokerApiAdapter GetSyncBrokerApiAdapter(AccountConfig accountConfig)
        {
            switch (accountConfig.AccountInformation.ApiType)
            {
                case "tora":
                    return new SyncBrokerApiAdapter(BrokerApiType.ToraStp, accountConfig);
                case "iwin":
                    return new SyncBrokerApiAdapter(BrokerApiType.Iwin, accountConfig);
                default:
                    return null;
            }
        }
    }

    public class SyncBrokerApiAdapter
    {
        private readonly HttpClient httpClient_ = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(5) };
        private readonly string address_;
        private readonly string accountNo_;
        private HashSet<int> settledLocalIdSet_ = new HashSet<int>();
        private HashSet<string> settledMarketIdSet_ = new HashSet<string>();

        public SyncBrokerApiAdapter(BrokerApiType apiType, AccountConfig accountConfig)
        {
            ApiType = apiType;
            accountNo_ = accountConfig.AccountInformation.AccountNo;
            address_ = (string)JObject.Parse(accountConfig.FrontConfig.DetailInfo).SelectToken("address");
        }

        public BrokerApiType ApiType { get; }

        public void RegisterSettledOrderInfoSource(HashSet<int> settledLocalIdSet, HashSet<string> settledMarketIdSet)
        {
            settledLocalIdSet_ = settledLocalIdSet;
            settledMarketIdSet_ = settledMarketIdSet;
        }

        public void Release()
        {
            httpClient_.Dispose();
        }

        /// <summary>
        /// One request to the counter; the default value when the counter can't answer.
        /// </summary>
        private T Request<T>(string operation, object body)
        {
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                using (var response = httpClient_.PostAsync($"{address_}/counter/{operation}", content).GetAwaiter().GetResult())
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return default;
                    }
                    return JsonConvert.DeserializeObject<T>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                }
            }
            catch (Exception)
            {
                return default;
            }
        }

        public bool InsertOrder(InsertOrderField field, ref InsertOrderResult result)
        {
            var answer = Request<InsertOrderResult>("insert", new { AccountNo = accountNo_, Insert = field });
            if (answer == null)
            {
                return false;
            }
            result = answer;
            return true;
        }

        public bool CancelOrder(CancelOrderField field, ref CancelOrderResult result)
        {
            var answer = Request<List<CancelOrderResult>>("cancel", new { AccountNo = accountNo_, Cancels = new[] { field } });
            if (answer == null || answer.Count != 1)
            {
                return false;
            }
            result = answer[0];
            return true;
        }

        public bool BatchCancelOrders(List<CancelOrderField> fieldList, out List<CancelOrderResult> resultList)
        {
            resultList = Request<List<CancelOrderResult>>("cancel", new { AccountNo = accountNo_, Cancels = fieldList });
            return resultList != null;
        }

        /// <summary>
        /// This adapter keeps no request state between calls, so every request already asks in
        /// full.
        /// </summary>
        public void RecoverRequestDataStatus()
        {
        }

        public TradingAccountData RequestTradingAccountData()
        {
            return Request<TradingAccountData>("account", new { AccountNo = accountNo_ });
        }

        /// <param name="localIdSet">null for every insert result</param>
        public List<InsertOrderResult> RequestInsertOrderResults(HashSet<int> localIdSet)
        {
            return Request<List<InsertOrderResult>>("insert_results", new { AccountNo = accountNo_, LocalIds = localIdSet });
        }

        /// <param name="instrumentIdSet">null for every instrument</param>
        public List<PositionData> RequestPositions(HashSet<string> instrumentIdSet)
        {
            return Request<List<PositionData>>("positions", new { AccountNo = accountNo_, InstrumentIds = instrumentIdSet });
        }

        /// <summary>
        /// Leaves out the settled orders, by the given market ids and the registered local ids.
        /// </summary>
        public List<OrderData> RequestOrders(HashSet<string> instrumentIdSet, HashSet<string> settledMarketIdSet)
        {
            var orderList = Request<List<OrderData>>("orders", new { AccountNo = accountNo_, InstrumentIds = instrumentIdSet });
            return orderList?.Where(order => !(settledMarketIdSet ?? settledMarketIdSet_).Contains(order.MarketId)
                && !settledLocalIdSet_.Contains(order.LocalId)).ToList();
        }
    }
}
