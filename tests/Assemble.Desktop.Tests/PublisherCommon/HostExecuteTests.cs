using System;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Publisher.Common;
using Assemble.Publisher.Common.Threading;
using Xunit;

namespace Assemble.Desktop.Tests.PublisherCommon
{
    // HostExecute takes one executor per process: every test of this folder shares this one. Work
    // queued to it runs when the host thread yields, as a host add-in's executor drains it.
    public static class TestHost
    {
        public static readonly TestExecutor Executor = new TestExecutor();

        static TestHost()
        {
            HostExecute.Initialize(Executor);
        }

        public static void Ensure()
        {
        }
    }

    /// <summary>Queues host work; with RunInline set, work runs at once on the calling thread.</summary>
    public class TestExecutor : QueuedExecutor
    {
        public TestExecutor() : base(CancellationToken.None) { }

        public bool RunInline { get; set; }

        protected override void OnWorkPending()
        {
            if (RunInline) Yield();
        }
    }

    [Collection("LocalAppData")]
    public class HostExecuteTests
    {
        [Fact]
        public void InvokeAsync_RunsOnTheYieldingThread_AndCarriesResultsAndErrors()
        {
            TestHost.Ensure();
            var hostThread = Thread.CurrentThread.ManagedThreadId;

            var result = Task.Factory.StartNew(() => HostExecute.InvokeAsync(() => Thread.CurrentThread.ManagedThreadId)).Result;
            var failure = Task.Factory.StartNew(() => HostExecute.InvokeAsync(new Action(() => throw new InvalidOperationException("host")))).Result;
            Assert.False(result.IsCompleted);

            TestHost.Executor.Yield();

            Assert.Equal(hostThread, result.Result);
            Assert.Equal("host", Assert.Throws<AggregateException>(() => failure.Wait()).InnerException.Message);
            Assert.Throws<InvalidOperationException>(() => HostExecute.Initialize(new QueuedExecutor(CancellationToken.None)));
        }
    }
}
