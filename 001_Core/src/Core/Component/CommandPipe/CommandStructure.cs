/*
 * Holds one command as a set of settable properties covering symbol, action, account, strategy and
 * order details. Clone makes a partial copy. String2JObject turns a delimited key-value string
 * into a JSON object.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Core
{
    public class CommandStructure : ICloneable
    {
        /* instance variable */
        public string CommandId { get; set; }
        public string Command { get; set; }
        public string Symbol { get; set; }
        public CommandEnum Action { get; set; }
        public string Parameter { get; set; }
        public DateTime TimeStamp { get; set; }
        public DateTime TradeDate { get; set; }
        public string Account { get; set; }
        public string UUID { get; set; }
        public string Target { get; set; }
        public string TakeBenefit { get; set; }
        public string StopLoss { get; set; }
        public string StrategyOut { get; set; }
        public string StrategyIn { get; set; }
        public string StrategyName { get; set; }
        public string StrategyInQty { get; set; }
        public string StrategyInUnit { get; set; }
        public string StInParameterA { get; set; }
        public string StInParameterB { get; set; }
        public string StInParameterC { get; set; }
        public string StInParameterD { get; set; }
        public string ProjectId { get; set; }
        public string MsgSuffix { get; set; }
        public string OrderNo { get; set; }
        public string OrderKey { get; set; }
        public bool PreSendOrderEnable { get; set; }

        /* constructor */
        public CommandStructure()
        {
            // Every new instance is stamped with the local current time, and that includes each
            // copy made by Clone.
            this.TimeStamp = DateTime.Now;
        }

        /// <summary>
        /// The copy carries only Command, Symbol, Action, Parameter and Account. Every other
        /// property keeps its default, except TimeStamp, which the constructor sets to the moment
        /// of copying.
        /// </summary>
        public object Clone()
        {
            return new CommandStructure()
            {
                Command = this.Command,
                Symbol = this.Symbol,
                Action = this.Action,
                Parameter = this.Parameter,
                Account = this.Account
            };
        }

        public static CommandStructure Parse(string aString)
        {
            return null;
        }

        /// <summary>
        /// Splits on aSplitChar and cuts each piece at its first aSubSplitChar. Pieces with no
        /// separator, or with the separator first (an empty key), are skipped, and a repeated key
        /// overwrites the earlier one. Example with ';' and '=': "a=1;b=x=y;=z;c" gives
        /// {"a":"1","b":"x=y"}.
        /// </summary>
        public static JObject String2JObject(string aString, char aSplitChar, char aSubSplitChar)
        {
            JObject tJObject = new JObject();

            foreach (var tKeyValue in aString.Split(aSplitChar))
            {
                int tIndex = tKeyValue.IndexOf(aSubSplitChar);
                if (tIndex >= 1)
                {
                    string tKey = tKeyValue.Substring(0, tIndex);
                    string tValue = tKeyValue.Substring(tIndex + 1, tKeyValue.Length - tIndex - 1);
                    tJObject[tKey] = tValue;
                }
            }

            return tJObject;
        }
    }
}
