using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using fastipc.Bus;
using Xunit;

namespace Core.Tests
{
    /// <summary>
    /// The command pipe between the shell and its controlling program: one FastIPCBase endpoint per Side.
    /// The pipe's name is fixed ("MsgService" + Side); on Linux a named pipe is a socket file under the
    /// temporary folder (TMPDIR, read once per process), so the endpoints of this run get a folder of their own.
    /// </summary>
    public class CommandPipeTests : IDisposable
    {
        private sealed class Endpoint : FastIPCBase
        {
            public readonly BlockingCollection<CommandPipe> iReceived = new BlockingCollection<CommandPipe>();

            public Endpoint(Side aSide) : base(aSide) { }

            protected override void HandleInternal(CommandPipe msg) => iReceived.Add(msg);

            public CommandPipe Next()
            {
                Assert.True(iReceived.TryTake(out CommandPipe tPipe, TimeSpan.FromSeconds(5)), PipeName + " received nothing");
                return tPipe;
            }
        }

        /// <summary>
        /// Kept so that Dispose can put TMPDIR back for the rest of the test process.
        /// </summary>
        private readonly string iTmpDir = Environment.GetEnvironmentVariable("TMPDIR");
        private static readonly string iFolder = Directory.CreateDirectory(Path.Combine(TestEnvironment.iAppDataRoot, "pipes")).FullName;
        private readonly Endpoint iShell;
        private readonly Endpoint iController;

        public CommandPipeTests()
        {
            // Must precede the first endpoint: the pipe folder comes from TMPDIR, which is read
            // only once per process.
            Environment.SetEnvironmentVariable("TMPDIR", iFolder);
            // The shell takes In and the controller Out; each reads its own pipe and publishes to
            // the other's.
            iShell = new Endpoint(Side.In);
            iController = new Endpoint(Side.Out);
        }

        public void Dispose()
        {
            iShell.Dispose();
            iController.Dispose();
            Environment.SetEnvironmentVariable("TMPDIR", iTmpDir);
        }

        [Fact]
        public void PipePublishedOnOneSideArrivesWholeOnTheOther()
        {
            iShell.Publish(new CommandPipe { Action = CommandEnum.Init, Payload = "A123456789" });
            CommandPipe tInit = iController.Next();
            Assert.Equal(CommandEnum.Init, tInit.Action);
            // Status was never set, so it arrives as Failure, the value a new CommandPipe starts
            // with.
            Assert.Equal(PipeStatusEnum.Failure, tInit.Status);
            Assert.Equal("A123456789", tInit.Payload);

            // Success is the enum's zero, while a new CommandPipe starts as Failure
            iController.Publish(new CommandPipe { Action = CommandEnum.CloseWindow, Status = PipeStatusEnum.Success, Payload = "{\"CommandId\":\"W1\"}" });
            CommandPipe tClose = iShell.Next();
            Assert.Equal(CommandEnum.CloseWindow, tClose.Action);
            Assert.Equal(PipeStatusEnum.Success, tClose.Status);
            Assert.Equal("{\"CommandId\":\"W1\"}", tClose.Payload);
        }

        [Fact]
        public void ReportsPublishedFromManyThreadsEachArriveWhole()
        {
            // Forty concurrent publishes of growing length; for example, i = 39 is "成交 39"
            // followed by 1950 '#'.
            Parallel.For(0, 40, i => iShell.Publish(new CommandPipe { Action = CommandEnum.OrderSold, Status = PipeStatusEnum.Success, Payload = "成交 " + i + new string('#', i * 50) }));

            // Arrival order is not kept, but every i gives a distinct length, so sorting by length
            // restores the sent order.
            var tPayloads = Enumerable.Range(0, 40).Select(i => iController.Next()).Select(x => x.Payload).OrderBy(x => x.Length).ToList();
            Assert.Equal(Enumerable.Range(0, 40).Select(i => "成交 " + i + new string('#', i * 50)), tPayloads);
        }
    }
}
