/*
 * Broker reply to an order that is also an Exception, so a failure can be thrown and caught as the
 * reply itself. Message returns StatusMessage, so after the parameterless constructor both stay
 * empty until StatusMessage is set. ToString renders code 0, sequence 12 and text OK as "[0] 12
 * OK".
 */
using System;

namespace Core
{
    /// <summary>
    /// 券商對委託的回應；StatusCode 為 0 表示成功，可被丟出
    /// </summary>
    public class TradingResponse : Exception
    {
        public int StatusCode { get; set; }

        public string StatusMessage { get; set; } = string.Empty;

        public string SeqNumber { get; set; } = string.Empty;

        public object ResponseObject { get; set; }

        public override string Message => this.StatusMessage;

        public TradingResponse()
        {
        }

        public TradingResponse(string aMessage, int aCode) : base(aMessage)
        {
            this.StatusMessage = aMessage;
            this.StatusCode = aCode;
        }

        public override string ToString()
        {
            return string.Format("[{0}] {1} {2}", this.StatusCode, this.SeqNumber, this.StatusMessage);
        }
    }
}
