/*
 * Checks that a chat message sent by one client reaches another through a server that relays it. A
 * discoverable loopback server attaches a relay to each new connection. Two clients find it by
 * name; one listens, the other sends a ChatMessage field, and the listener rebuilds it from the
 * relayed message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GroupLab.iNetwork;
using GroupLab.iNetwork.Tcp;
using iTransferrableClient;
using Xunit;

public class ChatRelayTest
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task ChatMessageFromOneClientReachesTheOtherThroughTheChatServersRelay()
    {
        string name = "Chat-" + Guid.NewGuid();
        // Port 0 lets the system choose a free port, which Start publishes under the Guid-suffixed
        // name, so separate runs never find each other's server.
        Server server = new Server(name, 0) { IsDiscoverable = true };
        CountdownEvent connected = new CountdownEvent(2);
        server.Connection += (sender, e) =>
        {
            if (e.ConnectionEvent == ConnectionEvents.NewConnection)
            {
                // As ChatServer relays a "ChatMessage" to every client.
                e.Connection.MessageReceived += (client, msg) =>
                {
                    if (msg.Name == "ChatMessage")
                    {
                        server.BroadcastMessage(msg, null);
                    }
                };
                connected.Signal();
            }
        };
        server.Start();
        try
        {
            Connection alice = await Discover(name);
            Connection bob = await Discover(name);
            TaskCompletionSource<Message> received = new TaskCompletionSource<Message>();
            bob.MessageReceived += (sender, msg) => received.TrySetResult(msg);
            bob.Start();
            // Both Connected events mean both clients are in the server's list with relays
            // attached, so alice's message is relayed and the broadcast includes bob.
            Assert.True(connected.Wait(Timeout));

            // As iTransferrableClient's SendMessage sends it.
            Message chat = new Message("ChatMessage");
            chat.AddField("chatmsg", new ChatMessage("alice", "hello bob"));
            alice.SendMessage(chat);

            Message relayed = await received.Task.WaitAsync(Timeout);
            // The field crossed the relay as its stored string values, so GetField rebuilds a
            // ChatMessage through its NetworkStreamInfo constructor.
            ChatMessage chatmsg = relayed.GetField("chatmsg", typeof(ChatMessage)) as ChatMessage;
            Assert.Equal("alice", chatmsg.GetUsername());
            Assert.Equal("hello bob", chatmsg.GetMessage());
        }
        finally
        {
            server.Stop();
        }
    }

    private static async Task<Connection> Discover(string name)
    {
        TaskCompletionSource<Connection> found = new TaskCompletionSource<Connection>();
        // The handler gets null when no server is found within five seconds, which the assert
        // below turns into a failure.
        Connection.Discover(name, connection => found.SetResult(connection));
        Connection discovered = await found.Task.WaitAsync(Timeout);
        Assert.NotNull(discovered);
        return discovered;
    }
}
