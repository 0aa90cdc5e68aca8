using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Belmevel.BaseLib;
using Belmevel.TradeClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Belmevel.Tests
{
    /// <summary>
    /// Starts the stand-in server on a free port with the tests' data file, points the settings
    /// and the web proxy at it, and logs the accounts in as the program does.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public StandInServer.StandInServer Server { get; }
        public string WorkDirectory { get; }

        public ServerFixture()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var testDataDirectory = Path.Combine(AppContext.BaseDirectory, "TestData");
            WorkDirectory = Directory.CreateTempSubdirectory("belmevel_tests_").FullName;
            var dataPath = Path.Combine(WorkDirectory, "data.json");
            File.Copy(Path.Combine(testDataDirectory, "data.json"), dataPath);
            Server = new StandInServer.StandInServer(0, dataPath);
            HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{Server.Port}");

            var configPath = Path.Combine(WorkDirectory, "config.json");
            File.WriteAllText(configPath, File.ReadAllText(Path.Combine(testDataDirectory, "config.json")).Replace("18620", Server.Port.ToString()));
            ConfigCenter.Instance.Load(configPath);
            Environment.CurrentDirectory = WorkDirectory;
            AccountCenter.Instance.Init();
        }

        public static TradeAccount Account(string accountNo)
        {
            return AccountCenter.Instance.GetTradeAccount(Utils.MakeAccountId("demo", accountNo));
        }

        /// <summary>
        /// A second client instance of an account, built as AccountCenter builds one.
        /// </summary>
        public static TradeAccount NewAccount(string accountNo)
        {
            var account = new TradeAccount();
            account.Init(ConfigCenter.Instance.GetTradeAccountConfig(Utils.MakeAccountId("demo", accountNo)));
            return account;
        }

        /// <summary>
        /// A file of the tests' trading date under data/.
        /// </summary>
        public static string DataFilePath(string prefix)
        {
            return Path.Combine(Environment.CurrentDirectory, "data", $"{prefix}_20261214.json");
        }

        public static void WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
