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

        private static NamedPipeConnection Connect(out NamedPipeClient client)
        {
            string pipeName = "PritatroTests" + Guid.NewGuid().ToString("N");
            var serverStream = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            var accepted = serverStream.WaitForConnectionAsync();
            client = new NamedPipeClient(pipeName);
            Assert.True(accepted.Wait(Wait));
            return new NamedPipeConnection(serverStream, pipeName);
        }

        [Fact]
        public void ClientAndConnectionExchangeMessagesUntilTheyDisconnect()
        {
            // the client writes at once: the message waits until the connection has its handler
            // and starts reading, as the server does
            NamedPipeConnection connection = Connect(out NamedPipeClient client);
            client.SendMessage(Encoding.UTF8.GetBytes("hello"));
            Thread.Sleep(200);

            byte[] atConnection = null;
            var connectionReceived = new ManualResetEventSlim();
            connection.MessageReceived += (sender, e) => { atConnection = e.Message; connectionReceived.Set(); };
            byte[] atClient = null;
            var clientReceived = new ManualResetEventSlim();
            client.MessageReceived += (sender, e) => { atClient = e.Message; clientReceived.Set(); };

            Assert.True(client.IsConnected);
            Assert.True(connection.IsConnected);
            connection.ReadFromStream();
            Assert.True(connectionReceived.Wait(Wait));
            Assert.Equal("hello", Encoding.UTF8.GetString(atConnection));

            connection.SendMessage(Serializers.SerializeMessage(new PipeMessage("/usr/bin/tool", "-v", "h1", "tool")));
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
            Assert.False(clientReceived.Wait(TimeSpan.FromMilliseconds(500)));

            connection.Disconnect();
            client.DropConnection();
            Assert.False(connection.IsConnected);
            Assert.False(client.IsConnected);
        }

        [Fact]
        public void DisposeClosesThePipeWhileAWriteIsPending()
        {
            NamedPipeConnection disposed = Connect(out NamedPipeClient peer);
            disposed.Dispose();
            Assert.False(disposed.IsConnected);
            peer.Dispose();

            // more than the pipe holds: the write is still pending when the client goes, and
            // fails without ending the process
            NamedPipeConnection connection = Connect(out NamedPipeClient client);
            connection.SendMessage(new byte[4 << 20]);
            client.Dispose();
            Assert.False(client.IsConnected);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (connection.IsConnected && watch.Elapsed < Wait)
            {
                Thread.Sleep(50);
            }

            Assert.False(connection.IsConnected);
            connection.Dispose();
        }
    }
}
