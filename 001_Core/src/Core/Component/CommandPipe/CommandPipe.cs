/*
 * Defines the protobuf-serialized message passed over the IPC bus, carrying a payload string, a
 * command action and a status.
 */
using fastipc.Message;
using System;
using fastipc.Bus;
using ProtoBuf;

namespace Core
{
    [ProtoContract]
    public class CommandPipe : Message, ICloneable
    {
        [ProtoMember(2)]
        public string Payload { get; set; }
        [ProtoMember(3)]
        public Core.CommandEnum Action { get; set; }
        [ProtoMember(4)]
        public Core.PipeStatusEnum Status { get; set; }


        /// <summary>
        /// New messages default to a Transaction action with Failure status until a sender sets
        /// them.
        /// </summary>
        public CommandPipe()
        {
            this.Action = CommandEnum.Transaction;
            this.Status = PipeStatusEnum.Failure;
        }

        public object Clone()
        {
            return new CommandPipe()
            {
                Payload = this.Payload,
                Action = this.Action,
                Status = this.Status,
            };
        }
    }
}
