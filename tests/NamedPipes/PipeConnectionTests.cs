using System;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Pritatro.Common.NamedPipes;
using Xunit;

namespace Pritatro.Common.Tests.NamedPipes
{
    /// <summary>
    /// The connection is built on a server stream the test opens in byte mode, as
    /// NamedPipeServer.WaitForConnectionCallBack builds it on the stream it accepts (the server's
    /// own pipe needs ACLs and message mode, which Mono lacks).
    /// </summary>
    public class PipeConnectionTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        [Fact]
        public void ClientAndConnectionExchangeMessagesUntilTheyDisconnect()
        {
            // A unique pipe name keeps parallel or repeated runs from colliding.
            string pipeName = "PritatroTests" + Guid.NewGuid().ToString("N");
            var serverStream = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // The wait starts before the client is created, because the client connects inside its
            // constructor.
            var accepted = serverStream.WaitForConnectionAsync();
            var client = new NamedPipeClient(pipeName);
            Assert.True(accepted.Wait(Wait));
            var connection = new NamedPipeConnection(serverStream, pipeName);

            byte[] atConnection = null;
            var connectionReceived = new ManualResetEventSlim();
            connection.MessageReceived += (sender, e) => { atConnection = e.Message; connectionReceived.Set(); };
            byte[] atClient = null;
            var clientReceived = new ManualResetEventSlim();
            client.MessageReceived += (sender, e) => { atClient = e.Message; clientReceived.Set(); };

            Assert.True(client.IsConnected);
            Assert.True(connection.IsConnected);
            client.SendMessage(Encoding.UTF8.GetBytes("hello"));
            Assert.True(connectionReceived.Wait(Wait));
            Assert.Equal("hello", Encoding.UTF8.GetString(atConnection));

            connection.SendMessage(Serializers.SerializeMessage(new PipeMessage("/usr/bin/tool", "-v", "h1", "tool")));
            // The client reads only after BeginRead, once per message here; the second message
            // needs another call below.
            client.BeginRead();
            Assert.True(clientReceived.Wait(Wait));
            IPipeMessage message = Serializers.DeserializeMessage(atClient);
            Assert.Equal("/usr/bin/tool", message.FilePath);
            Assert.Equal("-v", message.Arguments);
            Assert.Equal("h1", message.Hash);
            Assert.Equal("tool", message.ExecutableFileName);

            // bytes that are no message are read but not raised
            clientReceived.Reset();
            connection.SendMessage(Encoding.UTF8.GetBytes("not a message"));
            client.BeginRead();
            // 500 ms without an event is taken as proof that nothing was raised.
            Assert.False(clientReceived.Wait(TimeSpan.FromMilliseconds(500)));

            // Disconnecting the connection and dropping the client both leave IsConnected false.
            connection.Disconnect();
            client.DropConnection();
            Assert.False(connection.IsConnected);
            Assert.False(client.IsConnected);
        }
    }
}
