/*
 * Holds the program's settings in one process-wide instance, filled from a JSON file by Load
 * through Json.NET's PopulateObject. The classes above are its sections and list entries. Their
 * DetailInfo strings pass through JsonTextConverter, so a JSON object written in the file arrives
 * as its compact text. The lookups search the loaded lists by exact field match, and
 * GetInstrumentPriceFormat derives a price precision from the instrument code with Utils' exchange
 * and bond rules. Until Load runs, readers see the defaults set here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Belmevel.TradeApiProtocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Belmevel.BaseLib
{
    public enum ComboAccountOrderStrategy
    {
        CustomConfigWeight,
        StraightAverage,
        WeightByTotalAsset,
        WeightByAvailableCash,
    }

    public class GlobalConfig
    {
        /// <summary>
        /// Period of the Timer in Program that calls RefreshAllAccounts; that timer first fires at
        /// once.
        /// </summary>
        public int GlobalTimerInterval = 3000; // ms
        public double BuyFeeRatio;
        public double SellFeeRatio;
    }

    public class PreferenceConfig
    {
        public HashSet<string> EnabledAccountIdSet = new HashSet<string>();
        public bool UsingInnerNet;
        public ComboAccountOrderStrategy ChosenComboOrderStrategy = ComboAccountOrderStrategy.WeightByAvailableCash;
        public Dictionary<string, int> ComboOrderCustomConfigWeightSet = new Dictionary<string, int>(); // 子账户Id@权重
        public bool EnableAutoSplitOrder;
        public int AutoSplitOrderNumber;
        /// <summary>
        /// Taken when the section object is created, so it is the start-up day unless the file sets
        /// it; TradingDataHandler names its data and task files after it.
        /// </summary>
        public DateTime TradingDate = DateTime.Today;
        public string MdLine = "电信"; // 移动, 联通, 电信
        public string MdSourceName = "qq"; // insight, tora, 其它为网页行情
    }

    /// <summary>
    /// A front or api config; DetailInfo is JSON text.
    /// </summary>
    public class ApiConfig
    {
        public string ApiType;
        public string BrokerName;
        public string AccountNo;
        public string LineName;
        [JsonConverter(typeof(JsonTextConverter))]
        public string DetailInfo;
    }

    public class AccountInformation
    {
        public string BrokerName;
        public string AccountNo;
        public string ApiType; // tora, iwin, combo
        public ClientAccountType AccountType;
        public string Desc;
        [JsonConverter(typeof(JsonTextConverter))]
        public string DetailInfo;
    }

    public class AccountConfig
    {
        public string AccountId;
        public AccountInformation AccountInformation;
        public ApiConfig FrontConfig;
    }

    public class InstrumentPriceFormat
    {
        public int Precision;
    }

    /// <summary>
    /// Keeps a JSON value of the settings file as its JSON text, so DetailInfo may be written as
    /// an object in config.json.
    /// </summary>
    public class JsonTextConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(string);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            // A JSON null gives null and a string gives its value without quotes; any other token
            // gives its compact text, so {"address": "x"} becomes {"address":"x"} and the number 5
            // becomes "5".
            return token.Type == JTokenType.Null ? null : token.Type == JTokenType.String ? (string)token : token.ToString(Formatting.None);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Writes the text back as a JSON string, so an object read from the file is saved as a
            // quoted string; reading that string again takes the string branch and returns the
            // same text.
            writer.WriteValue((string)value);
        }
    }

    /// <summary>
    /// The program's settings, loaded from one JSON file.
    /// </summary>
    public class ConfigCenter
    {
        /// <summary>
        /// The static constructor builds the only instance, and the private constructor keeps other
        /// code from making more.
        /// </summary>
        static ConfigCenter() => Instance = new ConfigCenter();
        private ConfigCenter()
        {
        }
        public static ConfigCenter Instance
        {
            get;
        }

        public bool IsComboAccountMode;
        public bool IsTaskMode;
        public GlobalConfig GlobalConfigSection = new GlobalConfig();
        public PreferenceConfig PreferenceConfigSection = new PreferenceConfig();
        public List<AccountConfig> TradeAccountConfigList = new List<AccountConfig>();
        public List<ApiConfig> SpecificApiConfigList = new List<ApiConfig>();
        /// <summary>
        /// Kept when the file has no QqApiConfig; a section in the file replaces the whole object,
        /// DetailInfo included.
        /// </summary>
        public ApiConfig QqApiConfig = new ApiConfig { DetailInfo = "{\"refresh_interval\": 1000}" };
        public List<AccountConfig> InsightAccountConfigList = new List<AccountConfig>();
        public List<AccountConfig> ToraMdAccountConfigList = new List<AccountConfig>();

        /// <summary>
        /// Replaces every section named in the file; sections it leaves out keep their values.
        /// </summary>
        public void Load(string path)
        {
            // Replace makes Json.NET build new lists, sets and section objects from the file
            // instead of adding to or merging into the current ones, so a second Load does not
            // duplicate entries. A field left out inside a section that is given gets its
            // initializer default, not its earlier value.
            var settings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };
            JsonConvert.PopulateObject(File.ReadAllText(path), this, settings);
        }

        public AccountConfig GetTradeAccountConfig(string accountId)
        {
            // Takes the first match by ordinal, case-sensitive comparison; gives null when no
            // account has the id.
            return TradeAccountConfigList.FirstOrDefault(config => config.AccountId == accountId);
        }

        public ApiConfig GetSpecificApiConfig(string apiType, string brokerName, string accountNo, string lineName)
        {
            // All four fields must be equal, so a null field in the request matches only a null
            // field in the config; gives null when nothing matches.
            return SpecificApiConfigList.FirstOrDefault(config => config.ApiType == apiType && config.BrokerName == brokerName
                && config.AccountNo == accountNo && config.LineName == lineName);
        }

        /// <summary>
        /// Funds and bonds are quoted to 3 decimals, stocks to 2.
        /// </summary>
        public InstrumentPriceFormat GetInstrumentPriceFormat(string instrumentId)
        {
            // Takes the bare code; an id shorter than six characters throws.
            var code = instrumentId.Substring(0, 6);
            // A Shanghai fund code starts with 5, and for any other id a fund code starts with 15
            // or 16: 510300.SH and 159915.SZ are funds, 600000.SH is not.
            var isFund = Utils.IsShanghaiExchangeInstrument(instrumentId) ? code.StartsWith("5") : code.StartsWith("15") || code.StartsWith("16");
            // 510300.SH gives 3, 113050.SH gives 3 through the bond rule, and 600000.SH gives 2.
            return new InstrumentPriceFormat { Precision = isFund || Utils.IsBondInstrument(instrumentId) ? 3 : 2 };
        }
    }
}
