using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Belmevel.BaseLib;
using Belmevel.TradeApiProtocol;
using Belmevel.TradeClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Belmevel.Tests
{
    [Collection("server")]
    public class MarketDataTests
    {
        private readonly MarketDataHandler handler_ = MarketDataHandler.Instance;
        /// <summary>
        /// Counts only 600000.SH ticks. It is changed with Interlocked and read after sleeps or
        /// WaitFor polls.
        /// </summary>
        private int tickCount_;

        private void Start(string mdSourceName)
        {
            ConfigCenter.Instance.PreferenceConfigSection.MdSourceName = mdSourceName;
            handler_.Init();
            // Init chooses the source from MdSourceName and must succeed before Start.
            Assert.Equal(MarketDataHandler.MdStatus.kOK, handler_.MdWorkingStatus);
            handler_.Start();
            handler_.TickDataUpdated += OnTick;
        }

        private void Stop()
        {
            handler_.TickDataUpdated -= OnTick;
            handler_.Stop();
        }

        private void OnTick(TickData tick)
        {
            if (tick.InstrumentId == "600000.SH")
            {
                Interlocked.Increment(ref tickCount_);
            }
        }

        /// <summary>
        /// Ticks arrive while subscribed and stop after the unsubscribe.
        /// </summary>
        private void SubscribeShowsTicksUntilUnsubscribed(string expectedName)
        {
            handler_.SubscribeMarketData("600000.SH");
            // WaitFor polls every 50 ms, up to 100 times, then asserts the condition.
            ServerFixture.WaitFor(() => tickCount_ > 0);
            var tick = handler_.GetLastTickData("600000.SH");
            Assert.Equal(expectedName, tick.InstrumentName);
            Assert.Equal(10.0, tick.LastPrice);
            Assert.Equal(9.99, tick.BidPrice1);
            Assert.Equal(12000, tick.BidVolume1);
            Assert.Equal(10.89, tick.UpperLimitPrice);

            handler_.UnSubscribeMarketData("600000.SH");
            // The first 1500 ms let any fetch already in flight finish after the unsubscribe. The
            // count must then stay the same over 2500 ms more.
            Thread.Sleep(1500);
            var count = tickCount_;
            Thread.Sleep(2500);
            Assert.Equal(count, tickCount_);
        }

        [Fact]
        public void WebQuotes()
        {
            Start("qq");
            try
            {
                SubscribeShowsTicksUntilUnsubscribed("浦发银行");
            }
            finally
            {
                Stop();
            }
        }

        [Fact]
        public void InsightFeed()
        {
            Start("insight");
            try
            {
                // The insight feed gives an empty instrument name, unlike the qq and tora sources.
                SubscribeShowsTicksUntilUnsubscribed("");
            }
            finally
            {
                Stop();
            }
        }

        [Fact]
        public void ToraFeedAndItsWrongPassword()
        {
            var detailInfo = ConfigCenter.Instance.ToraMdAccountConfigList[0].AccountInformation.DetailInfo;
            // The wrong password is set only for this Init and restored right after. Init must end
            // in kFailed and carry the front's error text.
            ConfigCenter.Instance.ToraMdAccountConfigList[0].AccountInformation.DetailInfo = detailInfo.Replace("tora-md-pass", "wrong");
            ConfigCenter.Instance.PreferenceConfigSection.MdSourceName = "tora";
            handler_.Init();
            ConfigCenter.Instance.ToraMdAccountConfigList[0].AccountInformation.DetailInfo = detailInfo;
            Assert.Equal(MarketDataHandler.MdStatus.kFailed, handler_.MdWorkingStatus);
            Assert.Equal("用户名或密码错误", handler_.InitErrorMessage);
            handler_.TickDataUpdated += OnTick;
            // After the failed login, subscribing yields no ticks within 2 seconds.
            handler_.SubscribeMarketData("600000.SH");
            Thread.Sleep(2000);
            handler_.UnSubscribeMarketData("600000.SH");
            handler_.TickDataUpdated -= OnTick;
            Assert.Equal(0, tickCount_);

            // A second Init with the restored password then reaches kOK and delivers ticks.
            Start("tora");
            try
            {
                SubscribeShowsTicksUntilUnsubscribed("浦发银行");
            }
            finally
            {
                Stop();
            }
        }

        /// <summary>
        /// Stop writes the trading date's cache under data/md, and Init reads that file back.
        /// </summary>
        [Fact]
        public void MdCacheKeepsTicksOfTheTradingDate()
        {
            Start("insight");
            handler_.SubscribeMarketData("600000.SH");
            ServerFixture.WaitFor(() => tickCount_ > 0);
            handler_.UnSubscribeMarketData("600000.SH");
            // Stop writes the ticks received for the trading date to the cache file read below.
            Stop();

            var cachePath = Path.Combine(Environment.CurrentDirectory, "data", "md", "20261214.txt");
            var cache = JObject.Parse(File.ReadAllText(cachePath));
            Assert.Equal(10.0, (double)cache["600000.SH"]["LastPrice"]);
            // A 600999.SH entry added by hand proves the next Init reads the file back. The entry
            // is read even though the source is now qq and that code is never subscribed.
            cache["600999.SH"] = JObject.FromObject(new TickData { InstrumentId = "600999.SH", LastPrice = 5.5 });
            File.WriteAllText(cachePath, cache.ToString());
            ConfigCenter.Instance.PreferenceConfigSection.MdSourceName = "qq";
            handler_.Init();
            Assert.Equal(5.5, handler_.GetLastTickData("600999.SH").LastPrice);
        }

        [Fact]
        public void SecondSubscriberKeepsTheFeed()
        {
            Start("insight");
            try
            {
                handler_.SubscribeMarketData("600000.SH");
                // Two subscriptions followed by one unsubscribe must keep the feed running.
                handler_.SubscribeMarketData("600000.SH");
                handler_.UnSubscribeMarketData("600000.SH");
                Thread.Sleep(500);
                var count = tickCount_;
                // After a 500 ms settle, at least two more ticks must arrive. The final
                // unsubscribe then drops the last subscription.
                ServerFixture.WaitFor(() => tickCount_ > count + 1);
                handler_.UnSubscribeMarketData("600000.SH");
            }
            finally
            {
                Stop();
            }
        }

        [Fact]
        public async Task WebQuoteBatchSkipsUnknownCode()
        {
            // 600999.SH is unknown to the quote host and is left out, so exactly one tick comes
            // back.
            var tickList = await new TencentQuoteHandler().GetHttpQuotesAsync(new List<string> { "600000.SH", "600999.SH" });
            var tick = Assert.Single(tickList);
            Assert.Equal("600000.SH", tick.InstrumentId);
            Assert.Equal("浦发银行", tick.InstrumentName);
            Assert.Equal(9.9, tick.PreClosePrice);
            Assert.Equal(9000, tick.AskVolume1);
            // The limits are 10% from the previous close of 9.9: the lower limit is 9.9 × 0.9 =
            // 8.91, matching the upper limit of 9.9 × 1.1 = 10.89 checked above.
            Assert.Equal(8.91, tick.LowerLimitPrice);
        }

        /// <summary>
        /// With the quote host unreachable the batch fails to its caller, and the polling loop
        /// logs it and goes on instead of ending the process.
        /// </summary>
        [Fact]
        public async Task WebQuotesWhenTheHostIsUnreachable()
        {
            var proxy = HttpClient.DefaultProxy;
            // Sending all HttpClient traffic to port 1 on loopback makes every quote request fail.
            HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:1");
            try
            {
                await Assert.ThrowsAsync<HttpRequestException>(() => new TencentQuoteHandler().GetHttpQuotesAsync(new List<string> { "600000.SH" }));
                // With the proxy still broken, the qq polling loop runs for 2.5 s and must raise
                // no tick.
                Start("qq");
                handler_.SubscribeMarketData("600000.SH");
                Thread.Sleep(2500);
                handler_.UnSubscribeMarketData("600000.SH");
                Assert.Equal(0, tickCount_);
            }
            finally
            {
                Stop();
                HttpClient.DefaultProxy = proxy;
            }
        }
    }
}
