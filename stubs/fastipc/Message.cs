// Stand-in for the fast-ipc library's message base class (fastipc.Message.Message): what a NamedPipeBus
// carries. Derived messages are protobuf-net contracts (e.g. Core.CommandPipe); the bus sends them whole.
namespace fastipc.Message
{
    public abstract class Message
    {
    }
}
