/*
 * A process-wide store of the trading day's order-id state. It issues rising local ids, remembers
 * which ones it issued, maps local ids to market ids and, in task mode, holds the T0 tasks read
 * from the task file. InitTraderEnv must run first: it reads data/trading_DATE.json under the
 * working directory, merges saved progress into the freshly read task records, and swaps all state
 * in under the lock. SaveTradingData writes the same state back, at most once per five seconds
 * unless forced, so a restart on the same date goes on with the id sequence and the task progress.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Belmevel.BaseLib;
using Newtonsoft.Json;

namespace Belmevel.TradeClient
{
    /// <summary>
    /// The trading day's local ids, local orders and T0 tasks, saved to one file per trading date
    /// under data/.
    /// </summary>
    public class TradingDataHandler
    {
        static TradingDataHandler() => Instance = new TradingDataHandler();
        private TradingDataHandler()
        {
        }
        public static TradingDataHandler Instance
        {
            get;
        }

        /// <summary>
        /// The saved form of the trading day.
        /// </summary>
        private class TradingData
        {
            /// <summary>
            /// The highest id issued; restoring it keeps FetchLocalId from issuing old ids again
            /// after a restart.
            /// </summary>
            public int LastLocalId;
            public HashSet<int> IssuedLocalIdSet = new HashSet<int>();
            public List<OrderInformation> OrderInformationList = new List<OrderInformation>();
            public List<T0Task> T0TaskList = new List<T0Task>();
        }

        private const int MinSaveIntervalSeconds = 5;

        private readonly object lock_ = new object();
        private NLog.Logger logger_;
        private int lastLocalId_;
        private HashSet<int> issuedLocalIdSet_ = new HashSet<int>();
        /// <summary>
        /// A ConcurrentDictionary because UpdateOrderInformation and GetCorrespondingLocalId use it
        /// without taking lock_.
        /// </summary>
        private ConcurrentDictionary<int, OrderInformation> orderInformationDict_ = new ConcurrentDictionary<int, OrderInformation>(); // localId@OrderInformation
        private List<T0Task> t0TaskList_ = new List<T0Task>();
        /// <summary>
        /// MinValue, so the first unforced save is never skipped.
        /// </summary>
        private DateTime lastSaveTime_ = DateTime.MinValue;

        public bool IsTaskMode => ConfigCenter.Instance.IsTaskMode;

        private static string GetDataDirectoryPath()
        {
            // Relative to the working directory, not to the program directory where Program looks
            // for config.json.
            return Path.Combine(Environment.CurrentDirectory, "data");
        }

        private static string GetTradingDate()
        {
            return ConfigCenter.Instance.PreferenceConfigSection.TradingDate.ToString("yyyyMMdd");
        }

        private static string GetTradingDataFilePath()
        {
            return Path.Combine(GetDataDirectoryPath(), $"trading_{GetTradingDate()}.json");
        }

        private static string GetTaskFilePath()
        {
            return Path.Combine(GetDataDirectoryPath(), $"task_{GetTradingDate()}.json");
        }

        /// <summary>
        /// Loads the trading date's saved data, and in task mode its tasks; false when task mode
        /// is on and the task file is missing or unreadable.
        /// </summary>
        public bool InitTraderEnv()
        {
            logger_ = LoggerManager.Instance.GetLogger("main");
            var tradingData = new TradingData();
            var path = GetTradingDataFilePath();
            try
            {
                if (File.Exists(path))
                {
                    // A missing file, or one holding null, leaves the empty TradingData; an
                    // unreadable file is logged and the empty one kept too, so local ids start
                    // again at 1.
                    tradingData = JsonConvert.DeserializeObject<TradingData>(File.ReadAllText(path)) ?? tradingData;
                }
            }
            catch (Exception ex)
            {
                logger_.Error(ex, $"{nameof(TradingDataHandler)}|{nameof(InitTraderEnv)}: load trading data failed => {path}");
            }

            var t0TaskList = new List<T0Task>();
            if (IsTaskMode)
            {
                var taskPath = GetTaskFilePath();
                try
                {
                    // Any failure, whether a missing file, bad JSON or a file holding null (the
                    // foreach then throws), is logged and makes the whole init return false.
                    var taskRecordList = JsonConvert.DeserializeObject<List<T0TaskRecord>>(File.ReadAllText(taskPath));
                    foreach (var taskRecord in taskRecordList)
                    {
                        var task = new T0Task { Task = taskRecord };
                        // 恢复任务的进度
                        var savedTask = tradingData.T0TaskList.FirstOrDefault(t => t.UniqueId == task.UniqueId);
                        if (savedTask != null)
                        {
                            task.UsedVolume = savedTask.UsedVolume;
                            task.TradedVolume = savedTask.TradedVolume;
                            task.TradedAmount = savedTask.TradedAmount;
                            task.OpenLocalIdSet = savedTask.OpenLocalIdSet;
                        }
                        t0TaskList.Add(task);
                    }
                }
                catch (Exception ex)
                {
                    logger_.Error(ex, $"{nameof(TradingDataHandler)}|{nameof(InitTraderEnv)}: load task file failed => {taskPath}");
                    return false;
                }
            }

            // All four fields are replaced together under the lock, so FetchLocalId and
            // CheckIsLocal never see a mix of old and new state.
            lock (lock_)
            {
                lastLocalId_ = tradingData.LastLocalId;
                issuedLocalIdSet_ = tradingData.IssuedLocalIdSet;
                // Two saved entries with the same LocalId make ToDictionary throw outside the try,
                // and the exception reaches the caller.
                orderInformationDict_ = new ConcurrentDictionary<int, OrderInformation>(tradingData.OrderInformationList.ToDictionary(info => info.LocalId));
                t0TaskList_ = t0TaskList;
            }
            return true;
        }

        public List<string> GetUniqueAccountIdFromT0Task()
        {
            // Each account owning a task appears once; the list is empty when task mode is off.
            return t0TaskList_.Select(task => Utils.MakeAccountId(task.Task.BrokerName, task.Task.AccountNo)).Distinct().ToList();
        }

        public List<T0Task> GetAccountTask(string accountId)
        {
            // Builds a new list, but the T0Task objects are the stored ones, so progress recorded
            // on them goes into the next save.
            return t0TaskList_.Where(task => Utils.MakeAccountId(task.Task.BrokerName, task.Task.AccountNo) == accountId).ToList();
        }

        public int FetchLocalId()
        {
            lock (lock_)
            {
                // Increments first: after loading LastLocalId 41 the next id is 42, and a fresh
                // day's first id is 1, which IsValidLocalId accepts. The id joins the issued set
                // before it is returned.
                issuedLocalIdSet_.Add(++lastLocalId_);
                return lastLocalId_;
            }
        }

        public bool CheckIsLocal(int localId)
        {
            lock (lock_)
            {
                // Separates ids issued here from all other ids, including those issued under
                // earlier runs that were not loaded.
                return issuedLocalIdSet_.Contains(localId);
            }
        }

        public void UpdateOrderInformation(OrderInformation orderInformation)
        {
            // Replaces any entry with the same local id, so a later call, for example one carrying
            // the market id, overwrites the earlier one.
            orderInformationDict_[orderInformation.LocalId] = orderInformation;
        }

        public bool GetCorrespondingLocalId(string accountId, string marketId, out int localId)
        {
            // Scans every entry and takes the first that matches both the market id and the
            // account id; with no match, localId is -1, the unassigned marker.
            var orderInformation = orderInformationDict_.Values.FirstOrDefault(info => info.MarketId == marketId
                && Utils.MakeAccountId(info.BrokerName, info.AccountNo) == accountId);
            localId = orderInformation?.LocalId ?? -1;
            return orderInformation != null;
        }

        /// <param name="force">为true强制保存（不考虑时间）</param>
        public void SaveTradingData(bool force)
        {
            try
            {
                string text;
                lock (lock_)
                {
                    // Skips a save within five seconds of the last one: saves tried at 0 s and 3 s
                    // write once, and one at 6 s writes again. The time is set before the write,
                    // so a failed write still counts.
                    if (!force && (DateTime.Now - lastSaveTime_).TotalSeconds < MinSaveIntervalSeconds)
                    {
                        return;
                    }
                    lastSaveTime_ = DateTime.Now;
                    // Serialized inside the lock so the snapshot matches the id counter; the file
                    // is written outside it so a slow disk does not hold up FetchLocalId.
                    text = JsonConvert.SerializeObject(new TradingData
                    {
                        LastLocalId = lastLocalId_,
                        IssuedLocalIdSet = issuedLocalIdSet_,
                        OrderInformationList = orderInformationDict_.Values.ToList(),
                        T0TaskList = t0TaskList_,
                    });
                }
                // Creates data/ when it is missing and does nothing when it exists.
                Directory.CreateDirectory(GetDataDirectoryPath());
                File.WriteAllText(GetTradingDataFilePath(), text);
            }
            catch (Exception ex)
            {
                // The logger may still be null when a save runs before InitTraderEnv has set it.
                logger_?.Error(ex, $"{nameof(TradingDataHandler)}|{nameof(SaveTradingData)}: save failed");
            }
        }
    }
}
