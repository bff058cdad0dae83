/*
 * Ties a subclass to a named-pipe bus named from "MsgService" and the given side: the constructor
 * subscribes this instance, Handle routes incoming messages to HandleInternal, and Dispose
 * releases the bus.
 */
using System;
using System.Threading.Tasks;
using fastipc.Bus;
using fastipc.Message;


namespace Core
{
    public abstract class FastIPCBase : IHandleMessage, IDisposable
    {
        private readonly IBus _bus;
        private readonly string _pipeName;

        public string PipeName
        {
            get { return _pipeName; }
        }

        public FastIPCBase(Side aSide)
        {
            var name = new SimpleStringPipeName("MsgService", aSide);
            _pipeName = "MsgService" + aSide.ToString();

            _bus = new NamedPipeBus(name);

            _bus.Subscribe(this);
        }

        public void Handle(Message msg)
        {
            // Overload choice happens at run time on the message's actual type, so a message with
            // no matching HandleInternal overload throws a runtime binder exception.
            this.HandleInternal((dynamic)msg);
        }

        protected virtual void HandleInternal(CommandPipe msg)
        {
            Console.WriteLine(String.Format("Received Action:{0}", msg.Action));
        }

        public virtual void Publish(CommandPipe aMessage)
        {
            // The wait gives up after five seconds and throws TimeoutException, but the publish
            // task itself is not cancelled.
            if (!Task.Factory.StartNew(() => _bus.Publish(aMessage), TaskCreationOptions.LongRunning).Wait(TimeSpan.FromSeconds(5)))
            {
                throw new TimeoutException();
            }
        }

        public virtual void Dispose()
        {   
            ((IDisposable)_bus).Dispose();
        }



    }

    


}
