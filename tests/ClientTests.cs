/*
 * Drives one CalvoRiaOrderflowClient against a local Service. It expects a join before StartAsync
 * and an empty key to throw, StartAsync to take the prefix the negotiate returned, and a second
 * StartAsync to throw.
 */
using System;
using System.Threading.Tasks;
using CalvoRia.Streaming;
using Xunit;

namespace CalvoRia.Tests
{
    public class ClientTests
    {
        [Fact]
        public async Task Client_JoinsGroupsAndRefusesMisuse()
        {
            using var service = new Service();
            using var client = new CalvoRiaOrderflowClient();

            await Assert.ThrowsAsync<InvalidOperationException>(() => client.JoinOrderflowGroupsAsync("ES_SPX"));
            await Assert.ThrowsAsync<ArgumentException>(() => client.StartAsync("", "tests"));

            await client.StartAsync(service.Key, "tests");
            Assert.Equal(service.Server.Prefix, client.Prefix);
            await client.JoinOrderflowGroupsAsync("ES_SPX");
            await client.JoinGroupAsync("any-group");
            // Joins reach the server asynchronously over the WebSocket, so the count is polled
            // first; the ticker call is expected to expand to the prefixed group, and
            // JoinGroupAsync to pass its name through as given.
            Assert.True(await Host.WaitUntil(() => service.Server.JoinedGroups.Count == 2));
            Assert.Equal(new[] { service.Group("ES_SPX"), "any-group" }, service.Server.JoinedGroups);

            await Assert.ThrowsAsync<InvalidOperationException>(() => client.StartAsync(service.Key, "tests"));
        }
    }
}
