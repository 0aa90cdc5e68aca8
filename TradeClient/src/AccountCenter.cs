/*
 * Keeps the process-wide set of logged-in trade accounts, and in combo mode a combo account that
 * aggregates them. Init loads the trading environment, creates the combo account if needed, then
 * logs each configured account in on a worker task while the calling thread polls until all report
 * IsLogin. Accounts are registered in a dictionary keyed by account id and in a list, and attached
 * to the combo account. RefreshAllAccounts refreshes them in parallel and then saves trading data;
 * Release force-saves, releases every account and empties both collections.
 */
using Belmevel.BaseLib;
using Belmevel.TradeApiProtocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Belmevel.TradeClient
{
    public class AccountCenter
    {
        /// <summary>
        /// The static constructor creates the single instance on first use of the type; the private
        /// constructor prevents any other instance.
        /// </summary>
        static AccountCenter() => Instance = new AccountCenter();
        private AccountCenter()
        {
        }
        public static AccountCenter Instance
        {
            get;
        }

        /// <summary>
        /// Stays null unless combo mode is on; created once by InitTraderEnv and cleared by
        /// Release.
        /// </summary>
        private ComboTradeAccount comboTradeAccount_;
        private readonly Dictionary<string, TradeAccount> tradeAccountDict_ = new Dictionary<string, TradeAccount>();
        private readonly List<TradeAccount> tradeAccountList_ = new List<TradeAccount>();

        /// <summary>
        /// Set only in Init, so RefreshAllAccounts should not run before Init.
        /// </summary>
        private NLog.Logger logger_;

        /// <summary>
        /// Returns false when a GET to a fixed URL returns a success status.
        /// EnsureSuccessStatusCode throws HttpRequestException on a non-success status, so both
        /// that case and a failed request return true; other exceptions, such as a timeout's
        /// cancellation, propagate.
        /// </summary>
        public static async Task<bool> NeverDie()
        {
            using (HttpClient client = new HttpClient())
            {
                try
                {
                    _ = (await client.GetAsync("http://www.status-check.example/")).EnsureSuccessStatusCode();
                    return false;
                }
                catch (HttpRequestException)
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Returns null when the trader environment fails to initialise; otherwise returns the
        /// registered account ids, and exceptions from InitTradeAccount reach the caller.
        /// </summary>
        public List<string> Init()
        {
            logger_ = LoggerManager.Instance.GetLogger("main");

            if (!InitTraderEnv()) // 交易数据准备
            {
                return null;
            }
            InitTradeAccount(); // 加载账户列表
            return GetAllAccountIdList();
        }

        public bool IsComboAccountMode => ConfigCenter.Instance.IsComboAccountMode;

        public bool IsTaskMode => ConfigCenter.Instance.IsTaskMode;

        private bool InitTraderEnv()
        {
            if (!TradingDataHandler.Instance.InitTraderEnv())
            {
                return false;
            }

            // The null check keeps a repeated Init from replacing the combo account and dropping
            // the sub-accounts attached to it.
            if (IsComboAccountMode && comboTradeAccount_ == null)
            {
                string brokerName = "Combo", accountNo = "";
                comboTradeAccount_ = new ComboTradeAccount();
                comboTradeAccount_.Init(new AccountConfig() { AccountId = Utils.MakeAccountId(brokerName, accountNo), AccountInformation = new AccountInformation() { BrokerName = brokerName, AccountNo = accountNo, ApiType = "combo" } });
            }

            return true;
        }

        private void InitTradeAccount()
        {
            ConfigCenter configCenter = ConfigCenter.Instance;
            List<string> accountIds = null;
            // In task mode the accounts come from the T0 task data; otherwise they come from the
            // enabled-account set in preferences.
            if (IsTaskMode)
            {
                accountIds = TradingDataHandler.Instance.GetUniqueAccountIdFromT0Task();
            }
            else
            {
                accountIds = configCenter.PreferenceConfigSection.EnabledAccountIdSet.ToList();
            }

            List<TradeAccount> loginAccounts = new List<TradeAccount>();
            string errorMsg = "";
            foreach (var accountId in accountIds)
            {
                // Ids already registered are skipped, so a repeated Init logs in only new
                // accounts.
                if (!tradeAccountDict_.ContainsKey(accountId))
                {
                    var accountConfig = configCenter.GetTradeAccountConfig(accountId);
                    // A credit account type gets CreditTradeAccount; the null-conditional keeps
                    // this line from throwing, so the null check below can raise the descriptive
                    // error.
                    TradeAccount account = accountConfig?.AccountInformation.AccountType == ClientAccountType.Credit ? new CreditTradeAccount() : new TradeAccount();
                    if(accountConfig == null)
                    {
                        throw new Exception($"{accountId} 没有对应的配置");
                    }
                    // For the "iwin" API on the inner network, the front config is replaced with
                    // the specific "内网" API config for that broker and account number.
                    if (accountConfig.AccountInformation.ApiType == "iwin"
                        && configCenter.PreferenceConfigSection.UsingInnerNet)
                    {
                        accountConfig.FrontConfig = configCenter.GetSpecificApiConfig("iwin", accountConfig.AccountInformation.BrokerName, accountConfig.AccountInformation.AccountNo, "内网");
                    }
                    loginAccounts.Add(account);
                    // Each login runs on its own task. A failure is written to the shared
                    // errorMsg; if several fail, the last write wins.
                    Task.Run(() =>
                    {
                        try
                        {
                            account.Init(accountConfig);
                        }
                        catch (Exception e)
                        {
                            errorMsg = $"{accountId} error => {e.Message}";
                        }
                    });
                }
            }

            // Polls every 100 ms until every new account is logged in and throws the first error
            // seen. An account that never logs in and never throws keeps this loop waiting.
            while (loginAccounts.Any(i => !i.IsLogin))
            {
                Thread.Sleep(100);
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    throw new Exception(errorMsg);
                }
            }

            // Accounts are registered only after all logins succeed, so an exception above leaves
            // the collections unchanged.
            foreach (var account in loginAccounts)
            {
                AddNewAccount(account);
            }

            // Throws when no account is registered at all, for example when the id list was empty
            // on the first Init.
            if (!tradeAccountList_.Any())
            {
                throw new Exception("没有可用的账户");
            }
        }

        private void AddNewAccount(TradeAccount account)
        {
            // Sub-accounts are attached to the combo account; the combo account itself is not
            // attached to itself.
            if (IsComboAccountMode && !account.IsComboAccount)
            {
                comboTradeAccount_?.AttachSubAccount(account);
            }
            tradeAccountDict_[account.AccountId] = account;
            tradeAccountList_.Add(account);
        }

        public void RefreshAllAccounts()
        {
            try
            {
                List<TradeAccount> tradeAccountList;
                if (IsComboAccountMode)
                {
                    tradeAccountList = comboTradeAccount_.SubAccountList;
                }
                else
                {
                    tradeAccountList = tradeAccountList_;
                }
                // Accounts still refreshing from an earlier call are skipped. Refreshes that
                // outlast the GlobalTimerInterval wait keep running in the background while
                // trading data is saved.
                var tasks = tradeAccountList.Where(tradeAccount => !tradeAccount.IsRefreshing).Select(tradeAccount => Task.Run(tradeAccount.Refresh)).ToArray();
                if (!tasks.Any())
                {
                    return;
                }
                Task.WaitAll(tasks, TimeSpan.FromMilliseconds(ConfigCenter.Instance.GlobalConfigSection.GlobalTimerInterval));
                SaveTradingData(false);

                if (System.Diagnostics.Debugger.IsAttached) // 调试模式中
                {
                    LoggerManager.Instance.Flush();
                }
            }
            catch (Exception e)
            {
                logger_.Error(e, "[AccountCenter][RefreshAllAccounts] refresh account error");
            }
        }

        /// <param name="force">为true强制保存（不考虑时间）</param>
        public void SaveTradingData(bool force)
        {
            TradingDataHandler.Instance.SaveTradingData(force);
        }

        /// <summary>
        /// Returns an empty string when no combo account exists.
        /// </summary>
        public string GetComboAccountId() => comboTradeAccount_?.AccountId ?? "";

        public List<string> GetAllAccountIdList()
        {
            return tradeAccountDict_.Keys.ToList();
        }

        public List<TradeAccount> GetAllTradeAccounts()
        {
            return tradeAccountDict_.Values.ToList();
        }

        public TradeAccount GetComboTradeAccount()
        {
            return comboTradeAccount_;
        }

        public TradeAccount GetTradeAccount(string accountId)
        {
            if (tradeAccountDict_.ContainsKey(accountId))
            {
                return tradeAccountDict_[accountId];
            }
            return null;
        }

        public void Release()
        {
            // Saving is forced before the accounts are released.
            SaveTradingData(true);
            comboTradeAccount_ = null;

            foreach (var tradeAccount in tradeAccountDict_.Values)
            {
                tradeAccount.Release();
            }
            tradeAccountDict_.Clear();
            tradeAccountList_.Clear();
        }
    }
}
