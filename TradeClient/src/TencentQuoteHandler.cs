/*
 * Fetches live stock quotes over HTTP and turns each reply into a TickData record.
 * GetHttpQuotesAsync maps each instrument id to an exchange-prefixed code and sends all requests
 * at once through one shared HttpClient. It then splits each reply's quoted, tilde-separated
 * payload into prices, five bid and ask levels and limit prices. A nested handler patches the
 * response charset so that the text is decoded correctly.
 */
using Belmevel.BaseLib;
using Belmevel.TradeApiProtocol;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Belmevel.TradeClient
{
    public class TencentQuoteHandler
    {
        /// <summary>
        /// The client uses this as its only handler, so the header is patched before GetStringAsync
        /// decodes the body.
        /// </summary>
        class GbkCharsetHttpClientHandler : HttpClientHandler
        {
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
            {
                var response = await base.SendAsync(request, cancellationToken);
                // A reply with no Content-Type header at all leaves contentType null and passes
                // through unchanged.
                MediaTypeHeaderValue contentType = response.Content.Headers.ContentType;

                // The quote service may omit the charset, so default it to GBK.
                if (contentType != null && string.IsNullOrEmpty(contentType.CharSet))
                {
                    contentType.CharSet = "GBK";
                }
                return response;
            }
        }

        /// <summary>
        /// Created once in the constructor and shared by every request.
        /// </summary>
        protected HttpClient httpClient;
        protected bool isFetchingHttpQuote;

        public TencentQuoteHandler()
        {
            httpClient = new HttpClient(new GbkCharsetHttpClientHandler());
        }

        public async Task<List<TickData>> GetHttpQuotesAsync(List<string> instrumentIdList)
        {
            List<TickData> mdList = new List<TickData>();

            try
            {
                // Every request starts before any is awaited, so they run concurrently. The tasks
                // keep input order, so results follow the input order minus skipped replies.
                List<Task<string>> tasks = new List<Task<string>>();
                foreach (string instrumentId in instrumentIdList)
                {
                    string url = "http://qt.gtimg.cn/q=" + ConvertToTencentStockID(instrumentId);
                    tasks.Add(httpClient.GetStringAsync(url));
                }

                // If any request fails, WhenAll throws and no quotes from the batch are returned.
                await Task.WhenAll(tasks);

                foreach (var task in tasks)
                {
                    string result = task.Result;

                    // The service sends this reply when it has no quote for the code, so it is
                    // skipped.
                    if (result.StartsWith("v_pv_none_match"))
                    {
                        continue;
                    }

                    // Takes characters 2 and 3 as the exchange prefix, e.g. "sh" for a reply
                    // starting "v_sh".
                    string exchangeid = result.Substring(2, 2);
                    int first = result.IndexOf('"');
                    int last = result.LastIndexOf('"');
                    // A reply needs two distinct quote marks around its payload; otherwise there
                    // is nothing to parse.
                    if (first == -1 || last == -1) continue;
                    if (first == last) continue;

                    result = result.Substring(first + 1, last - first - 1);
                    // Field positions: 1 name, 2 code, 3 last, 4 previous close, 5 open, 9–18 bid
                    // price/volume pairs, 19–28 ask pairs, 47–48 upper and lower limits.
                    string[] strArray = result.Split('~');

                    TickData md = new TickData();
                    md.InstrumentId = strArray[2];
                    if (md.InstrumentId == "")
                    {
                        continue;
                    }

                    // Any prefix other than sh or sz keeps the code as sent.
                    if (exchangeid == "sh")
                    {
                        md.InstrumentId = Utils.NormalizeShanghaiInstrumentId(md.InstrumentId);
                    }
                    else if (exchangeid == "sz")
                    {
                        md.InstrumentId = Utils.NormalizeShenzhenInstrumentId(md.InstrumentId);
                    }

                    md.InstrumentName = strArray[1];
                    // Reported volumes are scaled by this base, or by 1 for STAR instruments. For
                    // example, with a base of 100 a reported 5 becomes 500.
                    int priceVolumeBase = Utils.GetVolumeBase(md.InstrumentId);
                    if (Utils.IsStarInstrument(md.InstrumentId))
                    {
                        priceVolumeBase = 1;
                    }
                    // A short field list or a non-numeric field throws here, which fails the whole
                    // batch through the rethrow below.
                    md.PreClosePrice = double.Parse(strArray[4]);
                    md.OpenPrice = double.Parse(strArray[5]);

                    md.LastPrice = double.Parse(strArray[3]);
                    md.BidPrice1 = double.Parse(strArray[9]);
                    md.BidPrice2 = double.Parse(strArray[11]);
                    md.BidPrice3 = double.Parse(strArray[13]);
                    md.BidPrice4 = double.Parse(strArray[15]);
                    md.BidPrice5 = double.Parse(strArray[17]);
                    md.BidVolume1 = int.Parse(strArray[10]) * priceVolumeBase;
                    md.BidVolume2 = int.Parse(strArray[12]) * priceVolumeBase;
                    md.BidVolume3 = int.Parse(strArray[14]) * priceVolumeBase;
                    md.BidVolume4 = int.Parse(strArray[16]) * priceVolumeBase;
                    md.BidVolume5 = int.Parse(strArray[18]) * priceVolumeBase;
                    md.AskPrice1 = double.Parse(strArray[19]);
                    md.AskPrice2 = double.Parse(strArray[21]);
                    md.AskPrice3 = double.Parse(strArray[23]);
                    md.AskPrice4 = double.Parse(strArray[25]);
                    md.AskPrice5 = double.Parse(strArray[27]);
                    md.AskVolume1 = int.Parse(strArray[20]) * priceVolumeBase;
                    md.AskVolume2 = int.Parse(strArray[22]) * priceVolumeBase;
                    md.AskVolume3 = int.Parse(strArray[24]) * priceVolumeBase;
                    md.AskVolume4 = int.Parse(strArray[26]) * priceVolumeBase;
                    md.AskVolume5 = int.Parse(strArray[28]) * priceVolumeBase;

                    md.UpperLimitPrice = double.Parse(strArray[47]);
                    md.LowerLimitPrice = double.Parse(strArray[48]);
                    mdList.Add(md);
                }
            }
            catch (Exception)
            {
                // A failed request or an unreadable reply fails the whole batch, so the caller
                // learns that quotes are missing.
                throw;
            }

            // An empty input list yields an empty result.
            return mdList;
        }

        /// <summary>
        /// Builds the code the quote URL expects. For example, an id that Utils treats as Shanghai
        /// with first six characters 600000 becomes sh600000. Ids of neither exchange are returned
        /// unchanged.
        /// </summary>
        static private string ConvertToTencentStockID(string instrumentId)
        {
            if (Utils.IsShenzhenExchangeInstrument(instrumentId))
            {
                return "sz" + instrumentId.Substring(0, 6);
            }
            else if (Utils.IsShanghaiExchangeInstrument(instrumentId))
            {
                return "sh" + instrumentId.Substring(0, 6);
            }

            return instrumentId;
        }

    }
}
