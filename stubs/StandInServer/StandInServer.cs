// Stand-in server for what can't be reached here: the brokers' counters (Tora, iWin), the web
// quote host (qt.gtimg.cn, reached through http_proxy) and the Insight and Tora market-data
// fronts. It listens on 127.0.0.1 only and works on the quotes, accounts and market-data users of
// one data file (stubs/data.json), which it reads again when the file changes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Belmevel.BaseLib;
using Belmevel.TradeApiProtocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Belmevel.StandInServer
{
    public class Instrument
    {
        public string Code;
        public string Exchange; // SH, SZ
        public string Name;
        public double Last, Open, PreClose, Upper, Lower;
        public double[][] Bids; // 五档 [价格, 股数]
        public double[][] Asks;

        public string InstrumentId => $"{Code}.{Exchange}";
    }

    public class AccountSeed
    {
        public string AccountNo;
        public double Cash;
        public Dictionary<string, int> Positions = new Dictionary<string, int>(); // 日初持仓 instrumentId@volume
    }

    public class MdUser
    {
        public string UserID;
        public string Password;
    }

    public class DataFile
    {
        public List<Instrument> Instruments = new List<Instrument>();
        public List<AccountSeed> Accounts = new List<AccountSeed>();
        public List<MdUser> MdUsers = new List<MdUser>();
    }

    public class CounterPosition
    {
        public int Total;
        public int Sellable; // 日初持仓中未卖出、未冻结的部分
    }

    public class CounterAccount
    {
        public double Cash;
        public double FrozenCash;
        public Dictionary<string, CounterPosition> Positions = new Dictionary<string, CounterPosition>();
        public List<OrderData> Orders = new List<OrderData>();
    }

    public class StandInServer
    {
        private static readonly HashSet<OrderSideType> buySideSet_ = new HashSet<OrderSideType>
        {
            OrderSideType.NormalBuy2Open, OrderSideType.CreditBuy2Open, OrderSideType.CreditBuy2Close, OrderSideType.NormalIpoStrike,
            OrderSideType.NormalRationed, OrderSideType.NormalBuy2Close, OrderSideType.NormalBuy2CloseYesterday,
            OrderSideType.NormalBuy2CloseToday, OrderSideType.ETFSubscribe, OrderSideType.ETFPurchase,
            OrderSideType.CreditCashOpen, OrderSideType.FundSubscription,
        };

        private readonly object lock_ = new object();
        private readonly TcpListener listener_;
        private readonly string dataPath_;
        private DateTime dataTime_;
        private DataFile data_ = new DataFile();
        private readonly Dictionary<string, CounterAccount> accountDict_ = new Dictionary<string, CounterAccount>(); // accountNo@CounterAccount
        private int lastMarketId_;

        public int Port { get; }

        public StandInServer(int port, string dataPath)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            dataPath_ = Path.GetFullPath(dataPath);
            Reload();
            listener_ = new TcpListener(IPAddress.Loopback, port);
            listener_.Start();
            Port = ((IPEndPoint)listener_.LocalEndpoint).Port;
            Task.Run(AcceptLoop);
        }

        public static void Main(string[] args)
        {
            var server = new StandInServer(args.Length > 0 ? int.Parse(args[0]) : 18620, args.Length > 1 ? args[1] : "stubs/data.json");
            Console.WriteLine($"stand-in server listening on 127.0.0.1:{server.Port}, data file {server.dataPath_}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Stop()
        {
            listener_.Stop();
        }

        /// <summary>
        /// Reads the data file again when it has changed: new quotes and users, accounts not seen
        /// yet, and resting orders matched against the new prices.
        /// </summary>
        private void Reload()
        {
            var time = File.GetLastWriteTimeUtc(dataPath_);
            if (time == dataTime_)
            {
                return;
            }
            try
            {
                data_ = JsonConvert.DeserializeObject<DataFile>(File.ReadAllText(dataPath_));
                dataTime_ = time;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"data file {dataPath_} unreadable: {ex.Message}");
                return;
            }
            foreach (var seed in data_.Accounts.Where(seed => !accountDict_.ContainsKey(seed.AccountNo)))
            {
                accountDict_[seed.AccountNo] = new CounterAccount
                {
                    Cash = seed.Cash,
                    Positions = seed.Positions.ToDictionary(pair => pair.Key, pair => new CounterPosition { Total = pair.Value, Sellable = pair.Value }),
                };
            }
            foreach (var account in accountDict_.Values)
            {
                foreach (var order in account.Orders)
                {
                    Match(account, order);
                }
            }
        }

        private Instrument FindInstrument(string instrumentId)
        {
            return data_.Instruments.FirstOrDefault(instrument => instrument.InstrumentId == instrumentId);
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener_.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = new BufferedStream(client.GetStream()))
            {
                try
                {
                    var head = new List<byte>();
                    while (head.Count < 4 || !(head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n'))
                    {
                        var b = stream.ReadByte();
                        if (b < 0)
                        {
                            return;
                        }
                        head.Add((byte)b);
                    }
                    var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
                    var requestLine = lines[0].Split(' ');
                    var length = lines.Where(line => line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        .Select(line => int.Parse(line.Substring(15).Trim())).FirstOrDefault();
                    var body = new byte[length];
                    for (var read = 0; read < length;)
                    {
                        read += stream.Read(body, read, length - read);
                    }
                    var (status, contentType, reply) = Route(requestLine[1], Encoding.UTF8.GetString(body));
                    var header = $"HTTP/1.1 {status} {(status == 200 ? "OK" : "Not Found")}\r\nContent-Type: {contentType}\r\nContent-Length: {reply.Length}\r\nConnection: close\r\n\r\n";
                    stream.Write(Encoding.ASCII.GetBytes(header));
                    stream.Write(reply);
                    stream.Flush();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"request failed: {ex.Message}");
                }
            }
        }

        private (int, string, byte[]) Route(string target, string body)
        {
            var uri = new Uri(target.StartsWith("http://") ? target : "http://127.0.0.1" + target);
            var path = uri.AbsolutePath;
            lock (lock_)
            {
                Reload();
                if (!uri.IsLoopback)
                {
                    // 代理请求: 只有网页行情的主机
                    return uri.Host == "qt.gtimg.cn" && uri.PathAndQuery.StartsWith("/q=")
                        ? (200, "text/html", Encoding.GetEncoding("GBK").GetBytes(Quote(uri.PathAndQuery.Substring(3))))
                        : (404, "text/plain", new byte[0]);
                }
                object answer = null;
                if (path.StartsWith("/counter/"))
                {
                    var request = JObject.Parse(body);
                    if (accountDict_.TryGetValue((string)request["AccountNo"], out var account))
                    {
                        answer = Counter(path.Substring(9), request, account);
                    }
                }
                else if (path == "/md/login")
                {
                    var request = JObject.Parse(body);
                    var user = data_.MdUsers.FirstOrDefault(u => u.UserID == (string)request["UserID"]);
                    answer = user != null && user.Password == (string)request["Password"] ? new JObject() : new JObject { ["error"] = "用户名或密码错误" };
                }
                else if (path == "/md/tick")
                {
                    var query = uri.Query.TrimStart('?').Split('&').Select(part => part.Split('=')).ToDictionary(part => part[0], part => part.Length > 1 ? part[1] : "");
                    var instrument = FindInstrument($"{query.GetValueOrDefault("code")}.{query.GetValueOrDefault("exchange")}");
                    answer = instrument == null ? null : Tick(instrument);
                }
                return answer == null
                    ? (404, "text/plain", new byte[0])
                    : (200, "application/json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer)));
            }
        }

        /// <summary>
        /// The web quote of one code such as sh600000: fields split by '~', book volumes in lots.
        /// </summary>
        private string Quote(string tencentCode)
        {
            var instrument = FindInstrument($"{tencentCode.Substring(2)}.{tencentCode.Substring(0, 2).ToUpper()}");
            if (instrument == null)
            {
                return "v_pv_none_match=\"1\";\n";
            }
            var volumeBase = Utils.IsStarInstrument(instrument.InstrumentId) ? 1 : Utils.GetVolumeBase(instrument.InstrumentId);
            var fields = Enumerable.Repeat("0", 50).ToArray();
            fields[0] = "1";
            fields[1] = instrument.Name;
            fields[2] = instrument.Code;
            fields[3] = Format(instrument.Last);
            fields[4] = Format(instrument.PreClose);
            fields[5] = Format(instrument.Open);
            for (var i = 0; i < 5; i++)
            {
                fields[9 + 2 * i] = Format(instrument.Bids[i][0]);
                fields[10 + 2 * i] = Format(Math.Floor(instrument.Bids[i][1] / volumeBase));
                fields[19 + 2 * i] = Format(instrument.Asks[i][0]);
                fields[20 + 2 * i] = Format(Math.Floor(instrument.Asks[i][1] / volumeBase));
            }
            fields[47] = Format(instrument.Upper);
            fields[48] = Format(instrument.Lower);
            return $"v_{tencentCode}=\"{string.Join("~", fields)}\";\n";
        }

        private static string Format(double value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The tick of the market-data fronts; Shanghai bond book volumes are sent in lots of 10.
        /// </summary>
        private static JObject Tick(Instrument instrument)
        {
            var unit = instrument.Exchange == "SH" && Utils.IsBondInstrument(instrument.InstrumentId) ? 10 : 1;
            var tick = new JObject
            {
                ["InstrumentID"] = instrument.Code,
                ["ExchangeID"] = instrument.Exchange,
                ["InstrumentName"] = instrument.Name,
                ["LastPrice"] = instrument.Last,
                ["OpenPrice"] = instrument.Open,
                ["PreClosePrice"] = instrument.PreClose,
                ["UpperLimitPrice"] = instrument.Upper,
                ["LowerLimitPrice"] = instrument.Lower,
            };
            for (var i = 0; i < 5; i++)
            {
                tick[$"BidPrice{i + 1}"] = instrument.Bids[i][0];
                tick[$"BidVolume{i + 1}"] = (int)instrument.Bids[i][1] / unit;
                tick[$"AskPrice{i + 1}"] = instrument.Asks[i][0];
                tick[$"AskVolume{i + 1}"] = (int)instrument.Asks[i][1] / unit;
            }
            return tick;
        }

        private object Counter(string operation, JObject request, CounterAccount account)
        {
            var accountNo = (string)request["AccountNo"];
            var instrumentIdSet = request["InstrumentIds"]?.ToObject<HashSet<string>>();
            switch (operation)
            {
                case "insert":
                    return Insert(account, accountNo, request["Insert"].ToObject<InsertOrderField>());
                case "cancel":
                    return request["Cancels"].ToObject<List<CancelOrderField>>().Select(field => Cancel(account, field)).ToList();
                case "account":
                    var marketValue = account.Positions.Sum(pair => pair.Value.Total * (FindInstrument(pair.Key)?.Last ?? 0));
                    return new TradingAccountData
                    {
                        AccountNo = accountNo,
                        AvailableCash = account.Cash,
                        FrozenCash = account.FrozenCash,
                        Balance = account.Cash + account.FrozenCash,
                        TotalAssets = account.Cash + account.FrozenCash + marketValue,
                    };
                case "insert_results":
                    var localIdSet = request["LocalIds"]?.ToObject<HashSet<int>>();
                    return account.Orders.Where(order => localIdSet == null || localIdSet.Contains(order.LocalId))
                        .Select(InsertOrderResult.FromSourceOrderData).ToList();
                case "positions":
                    return account.Positions.Where(pair => instrumentIdSet == null || instrumentIdSet.Contains(pair.Key))
                        .Select(pair => new PositionData
                        {
                            AccountNo = accountNo,
                            InstrumentId = pair.Key,
                            TotalVolume = pair.Value.Total,
                            AvailableVolume = Math.Max(0, pair.Value.Sellable),
                            ExchangeId = Utils.IsShanghaiExchangeInstrument(pair.Key) ? ExchangeType.SH : ExchangeType.SZ,
                        }).ToList();
                case "orders":
                    return account.Orders.Where(order => instrumentIdSet == null || instrumentIdSet.Contains(order.InstrumentId)).ToList();
                default:
                    return null;
            }
        }

        private CounterPosition GetPosition(CounterAccount account, string instrumentId)
        {
            if (!account.Positions.TryGetValue(instrumentId, out var position))
            {
                position = account.Positions[instrumentId] = new CounterPosition();
            }
            return position;
        }

        /// <summary>
        /// Checks the order, freezes its cash or volume, and fills it when its price reaches the
        /// last price. Credit and fund sides skip the cash and volume checks.
        /// </summary>
        private InsertOrderResult Insert(CounterAccount account, string accountNo, InsertOrderField field)
        {
            var order = new OrderData
            {
                LocalId = field.LocalId,
                MarketId = (++lastMarketId_).ToString(),
                AccountNo = accountNo,
                BrokerName = field.BrokerName,
                InstrumentId = field.InstrumentId,
                ExchangeId = field.ExchangeId,
                Side = field.OrderSide,
                PriceType = field.PriceType,
                OrderPrice = field.Price,
                OrderVolume = field.Volume,
                Time = DateTime.Now.ToString("HHmmss"),
                OrderStatus = OrderStatusType.Ongoing,
                ErrorInfo = new TransactionErrorInfo { ErrorCode = TransactionErrorCode.OK, ErrorMsg = "" },
            };
            var isBuy = buySideSet_.Contains(field.OrderSide);
            var amount = field.Price * field.Volume;
            var error = TransactionErrorCode.OK;
            if (FindInstrument(field.InstrumentId) == null)
            {
                error = TransactionErrorCode.InvalidInstrumentInfo;
            }
            else if (field.Volume <= 0)
            {
                error = TransactionErrorCode.InvalidOrderVolume;
            }
            else if (field.OrderSide == OrderSideType.Unknown)
            {
                error = TransactionErrorCode.InvalidOrderSide;
            }
            else if (field.OrderSide == OrderSideType.NormalBuy2Open && amount > account.Cash)
            {
                error = TransactionErrorCode.NotEnoughCash;
            }
            else if (field.OrderSide == OrderSideType.NormalSell2Close && field.Volume > GetPosition(account, field.InstrumentId).Sellable)
            {
                error = TransactionErrorCode.NotEnoughVolume;
            }

            if (error != TransactionErrorCode.OK)
            {
                order.OrderStatus = OrderStatusType.Error;
                order.ErrorInfo = new TransactionErrorInfo { ErrorCode = error, ErrorMsg = error.ToString() };
            }
            else if (isBuy)
            {
                account.Cash -= amount;
                account.FrozenCash += amount;
            }
            else
            {
                GetPosition(account, field.InstrumentId).Sellable -= field.Volume;
            }
            account.Orders.Add(order);
            Match(account, order);
            return InsertOrderResult.FromSourceOrderData(order);
        }

        /// <summary>
        /// A resting buy at or above the last price, or a sell at or below it, fills in full at
        /// its own price.
        /// </summary>
        private void Match(CounterAccount account, OrderData order)
        {
            var instrument = FindInstrument(order.InstrumentId);
            var isBuy = buySideSet_.Contains(order.Side);
            if (order.OrderStatus != OrderStatusType.Ongoing || instrument == null
                || (isBuy ? order.OrderPrice < instrument.Last : order.OrderPrice > instrument.Last))
            {
                return;
            }
            var amount = order.OrderPrice * order.OrderVolume;
            if (isBuy)
            {
                account.FrozenCash -= amount;
                GetPosition(account, order.InstrumentId).Total += order.OrderVolume;
            }
            else
            {
                account.Cash += amount;
                GetPosition(account, order.InstrumentId).Total -= order.OrderVolume;
            }
            order.TradedVolume = order.OrderVolume;
            order.TradedPrice = order.OrderPrice;
            order.OrderStatus = OrderStatusType.Completed;
        }

        private CancelOrderResult Cancel(CounterAccount account, CancelOrderField field)
        {
            var result = new CancelOrderResult();
            result.InitFromField(field);
            var order = account.Orders.FirstOrDefault(o => OrderIdDefinition.IsValidMarketId(field.TargetMarketId)
                ? o.MarketId == field.TargetMarketId : o.LocalId == field.TargetLocalId);
            if (order == null)
            {
                result.SetErrorInfo(TransactionErrorCode.InvalidOrderMarketId, "委托不存在");
                return result;
            }
            if (order.OrderStatus != OrderStatusType.Ongoing)
            {
                result.SetErrorInfo(TransactionErrorCode.CanNotCancelOrder, "该委托不可撤单");
                return result;
            }
            var remainVolume = order.OrderVolume - order.TradedVolume;
            if (buySideSet_.Contains(order.Side))
            {
                account.Cash += remainVolume * order.OrderPrice;
                account.FrozenCash -= remainVolume * order.OrderPrice;
            }
            else
            {
                GetPosition(account, order.InstrumentId).Sellable += remainVolume;
            }
            order.OrderStatus = OrderStatusType.Canceled;
            result.TargetMarketId = order.MarketId;
            result.TargetLocalId = order.LocalId;
            result.SetErrorInfo(TransactionErrorCode.OK);
            return result;
        }
    }
}
