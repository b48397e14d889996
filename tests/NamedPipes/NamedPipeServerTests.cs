using System.Text;
using Pritatro.Common.NamedPipes;
using Xunit;

namespace Pritatro.Common.Tests.NamedPipes
{
    public class NamedPipeServerTests
    {
        [Fact]
        public void ServerWithNoClientYetIgnoresSendAndRead()
        {
            // on Windows the server waits for a client; under Mono it cannot open its pipe
            using (var server = new NamedPipeServer("PritatroTestsNoClient", "Pritatro Tests"))
            {
                server.SendMessage(Encoding.UTF8.GetBytes("early"));
                server.BeginReadMessage();
            }
        }
    }
}
