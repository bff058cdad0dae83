// Stand-in for the fast-ipc message bus (fastipc.Bus): a bus between two processes on one computer over
// named pipes (System.IO.Pipes). Each endpoint takes one Side: it reads the pipe named after its own side
// (name + Side, e.g. "MsgServiceIn") and publishes to the pipe of the other side, so one process takes In
// and the other Out. A message crosses as its type name followed by its protobuf-net body.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using ProtoBuf.Meta;

namespace fastipc.Bus
{
    using Message = fastipc.Message.Message;

    public enum Side { In, Out }

    public interface IHandleMessage
    {
        void Handle(Message msg);
    }

    public interface IBus
    {
        void Publish(Message aMessage);
        void Subscribe(IHandleMessage aHandler);
    }

    public class SimpleStringPipeName
    {
        public SimpleStringPipeName(string aName, Side aSide)
        {
            Name = aName;
            Side = aSide;
        }

        public string Name { get; }
        public Side Side { get; }

        /// <summary>The pipe this side reads.</summary>
        public string Own => Name + Side;

        /// <summary>The pipe this side writes to: the other side's.</summary>
        public string Other => Name + (Side == Side.In ? Side.Out : Side.In);
    }

    public class NamedPipeBus : IBus, IDisposable
    {
        #region Member Variables

        // zero values (e.g. PipeStatusEnum.Success) are written too, so that a message whose constructor
        // sets another value arrives with the value it was sent with
        private static readonly RuntimeTypeModel iModel = CreateModel();
        private readonly SimpleStringPipeName iPipeName;
        private readonly List<IHandleMessage> iHandlers = new List<IHandleMessage>();
        private readonly CancellationTokenSource iCancellation = new CancellationTokenSource();
        private readonly object iServerLock = new object();
        private readonly object iPublishLock = new object();
        private NamedPipeServerStream iServer;
        private NamedPipeClientStream iClient;

        #endregion

        #region Constructor and Destructor

        public NamedPipeBus(SimpleStringPipeName aPipeName)
        {
            iPipeName = aPipeName;
            iServer = NewServer();
            new Thread(Listen) { IsBackground = true, Name = "NamedPipeBus " + aPipeName.Own }.Start();
        }

        public void Dispose()
        {
            iCancellation.Cancel();
            lock (iServerLock)
            {
                iServer?.Dispose();
                iServer = null;
            }
            iClient?.Dispose();
        }

        #endregion

        #region Bus

        public void Subscribe(IHandleMessage aHandler)
        {
            lock (iHandlers)
            {
                iHandlers.Add(aHandler);
            }
        }

        /// <summary>Sends the message to the other side; waits until the other side's pipe is there.</summary>
        public void Publish(Message aMessage)
        {
            MemoryStream tBody = new MemoryStream();
            iModel.Serialize(tBody, aMessage);
            Type tType = aMessage.GetType();
            lock (iPublishLock)
            {
                if (iClient == null || !iClient.IsConnected)
                {
                    iClient?.Dispose();
                    iClient = new NamedPipeClientStream(".", iPipeName.Other, PipeDirection.Out);
                    Connect(iClient);
                }
                BinaryWriter tWriter = new BinaryWriter(iClient);
                tWriter.Write(tType.FullName + ", " + tType.Assembly.GetName().Name);
                tWriter.Write((int)tBody.Length);
                tWriter.Write(tBody.GetBuffer(), 0, (int)tBody.Length);
                tWriter.Flush();
            }
        }

        /// <summary>Connects on the publishing thread (no thread-pool thread), until the bus is disposed.</summary>
        private void Connect(NamedPipeClientStream aClient)
        {
            while (true)
            {
                iCancellation.Token.ThrowIfCancellationRequested();
                try
                {
                    aClient.Connect(250);
                    return;
                }
                catch (TimeoutException)
                {
                }
            }
        }

        #endregion

        #region Receiving

        private static RuntimeTypeModel CreateModel()
        {
            RuntimeTypeModel tModel = RuntimeTypeModel.Create();
            tModel.UseImplicitZeroDefaults = false;
            return tModel;
        }

        private NamedPipeServerStream NewServer()
        {
            return new NamedPipeServerStream(iPipeName.Own, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        /// <summary>Takes one writer at a time on this side's pipe and hands each message it sends to the subscribers.</summary>
        private void Listen()
        {
            while (!iCancellation.IsCancellationRequested)
            {
                NamedPipeServerStream tServer;
                lock (iServerLock)
                {
                    tServer = iServer;
                }
                try
                {
                    tServer.WaitForConnectionAsync(iCancellation.Token).GetAwaiter().GetResult();
                    Read(tServer);
                }
                catch (Exception) when (iCancellation.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("NamedPipeBus " + iPipeName.Own + ": " + ex.Message);
                }
                lock (iServerLock)
                {
                    if (iCancellation.IsCancellationRequested)
                    {
                        return;
                    }
                    tServer.Dispose();
                    iServer = NewServer();
                }
            }
        }

        private void Read(Stream aPipe)
        {
            BinaryReader tReader = new BinaryReader(aPipe);
            while (true)
            {
                string tTypeName;
                try
                {
                    tTypeName = tReader.ReadString();
                }
                catch (EndOfStreamException)
                {
                    return;
                }
                byte[] tBody = tReader.ReadBytes(tReader.ReadInt32());
                Message tMessage = (Message)iModel.Deserialize(new MemoryStream(tBody), null, Type.GetType(tTypeName, true));
                IHandleMessage[] tHandlers;
                lock (iHandlers)
                {
                    tHandlers = iHandlers.ToArray();
                }
                foreach (IHandleMessage eleHandler in tHandlers)
                {
                    try
                    {
                        eleHandler.Handle(tMessage);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("NamedPipeBus handler: " + ex);
                    }
                }
            }
        }

        #endregion
    }
}
