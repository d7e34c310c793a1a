using System;
using System.Threading;
using Rusty.Domain;
using Rusty.Domain.Commands;
using Xunit;

namespace Rusty.Tests
{
    public class MonitorTests
    {
        private static bool Reports(params int[] secondsSinceSending)
        {
            var client = new Client(null, null, null) { Running = true };
            for (var i = 0; i < secondsSinceSending.Length; i++)
            {
                var request = new PendingRequest(new RawCommand("status"), i * 2, null) { State = RequestState.Sent };
                // Backdating SentAt makes each request look as many seconds old as given.
                request.SentAt = DateTime.Now.AddSeconds(-secondsSinceSending[i]);
                client.Requests[request.RequestId] = request;
            }

            var reported = new ManualResetEventSlim();
            new Domain.Monitor(client, error => reported.Set());
            var result = reported.Wait(1000);
            client.Running = false;
            return result;
        }

        [Fact]
        public void ReportsOnlyWhenTwoRequestsAreOverdue()
        {
            // Two requests 11 and 12 seconds old must be reported. One old request beside a fresh
            // one must not be.
            Assert.True(Reports(11, 12));
            Assert.False(Reports(11, 0));
        }
    }
}
