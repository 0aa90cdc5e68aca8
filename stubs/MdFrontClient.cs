// Shared by the stand-ins for the market-data vendors' wrappers (InsightCLR, ToraCLR): the login
// and tick requests to the market-data front of the stand-in server (stubs/StandInServer), and the
// polling of the subscribed instruments' ticks about once a second, once the front accepted the login.
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Belmevel.Stubs
{
    internal class MdFrontClient
    {
        private readonly HttpClient httpClient_ = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(3) };
        private readonly ConcurrentDictionary<string, string> subscribedDict_ = new ConcurrentDictionary<string, string>(); // code@exchange
        private readonly Action<JObject> onTick_;
        private readonly Timer timer_;
        private readonly object pollLock_ = new object();
        private string address_;
        private bool loggedIn_;

        public MdFrontClient(Action<JObject> onTick)
        {
            onTick_ = onTick;
            timer_ = new Timer(_ => Poll(), null, 1000, 1000);
        }

        /// <summary>
        /// Null when the front at the address answers, else the reason.
        /// </summary>
        public string Connect(string address)
        {
            address_ = address;
            loggedIn_ = false;
            try
            {
                httpClient_.GetAsync(address_).GetAwaiter().GetResult().Dispose();
                return null;
            }
            catch (Exception ex)
            {
                return $"front {address_} unreachable: {ex.Message}";
            }
        }

        /// <summary>
        /// Null when the front accepts the user, else the reason.
        /// </summary>
        public string Login(string userId, string password)
        {
            try
            {
                var body = new StringContent(JsonConvert.SerializeObject(new { UserID = userId, Password = password }), Encoding.UTF8, "application/json");
                var answer = JObject.Parse(httpClient_.PostAsync($"{address_}/md/login", body).GetAwaiter().GetResult().Content.ReadAsStringAsync().GetAwaiter().GetResult());
                var error = (string)answer["error"];
                loggedIn_ = error == null;
                return error;
            }
            catch (Exception ex)
            {
                return $"front {address_} unreachable: {ex.Message}";
            }
        }

        public void Subscribe(string instrumentId, string exchangeId)
        {
            subscribedDict_[instrumentId] = exchangeId;
        }

        public void Unsubscribe(string instrumentId)
        {
            subscribedDict_.TryRemove(instrumentId, out _);
        }

        public void Release()
        {
            timer_.Dispose();
            subscribedDict_.Clear();
        }

        private void Poll()
        {
            if (!loggedIn_ || !Monitor.TryEnter(pollLock_))
            {
                return;
            }
            try
            {
                foreach (var pair in subscribedDict_)
                {
                    try
                    {
                        var response = httpClient_.GetAsync($"{address_}/md/tick?code={pair.Key}&exchange={pair.Value}").GetAwaiter().GetResult();
                        if (response.IsSuccessStatusCode && subscribedDict_.ContainsKey(pair.Key))
                        {
                            onTick_(JObject.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult()));
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            finally
            {
                Monitor.Exit(pollLock_);
            }
        }
    }
}
