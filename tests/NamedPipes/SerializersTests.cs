/*
 * Round-trips a PipeMessage through Serializers and checks that the bytes read as UTF-8 JSON and
 * all four values come back unchanged.
 */
using Pritatro.Common.NamedPipes;
using Xunit;

namespace Pritatro.Common.Tests.NamedPipes
{
    public class SerializersTests
    {
        [Fact]
        public void PipeMessageRoundTripsAsJson()
        {
            // The backslashes and quotes here must be escaped in JSON, so this round trip also
            // tests escaping.
            byte[] bytes = Serializers.SerializeMessage(new PipeMessage(@"C:\tools\tool.exe", "--run \"a b\"", "abc123", "tool.exe"));

            IPipeMessage message = Serializers.DeserializeMessage(bytes);

            Assert.StartsWith("{", System.Text.Encoding.UTF8.GetString(bytes));
            Assert.Equal(@"C:\tools\tool.exe", message.FilePath);
            Assert.Equal("--run \"a b\"", message.Arguments);
            Assert.Equal("abc123", message.Hash);
            Assert.Equal("tool.exe", message.ExecutableFileName);
        }
    }
}
