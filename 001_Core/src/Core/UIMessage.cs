/*
 * UIMessage gives each instance a fresh MsgId and an Id that defaults to Broadcast (0).
 * UIMessageOrder adds log level, content and header, and its public constructor copies the target
 * Id from another message.
 */
using NLog;
using System;

namespace Core
{
    /// <summary>
    ///WPF message 註冊訊息
    /// </summary>
    public class UIMessageOrder : UIMessage
    {
        public LogLevel LogLevel { get; set; }
        public String Content { get; set; }
        public string Header { get; set; }
        protected UIMessageOrder()
        {
            this.LogLevel = LogLevel.Info;
            Content = String.Empty;

            this.Header = string.Empty;
        }
        /// <summary>
        /// Copies only Id and falls back to Broadcast when the argument is null. MsgId is new, and
        /// because the protected constructor is not called, Content and Header stay null.
        /// </summary>
        public UIMessageOrder(UIMessage aUIMessage)
        {
            if (aUIMessage == null)
            {
                this.Id = Broadcast;
            }
            else
            {
                this.Id = aUIMessage.Id;
            }
            LogLevel = LogLevel.Info;
        }
    }


    public class UIMessage
    {
        public const int Broadcast = 0;
        public Guid MsgId { get; }
        public int Id { get; set; }
        public UIMessage()
        {
            MsgId = Guid.NewGuid();
            this.Id = Broadcast;
        }
    }
}
