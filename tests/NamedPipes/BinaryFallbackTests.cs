/*
 * Checks that Serializers.DeserializeMessage reads back a PipeMessage written by BinaryFormatter
 * with all four fields intact. Any other root type is refused with a SerializationException.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Pritatro.Common.NamedPipes;
using Xunit;

namespace Pritatro.Common.Tests.NamedPipes
{
    public class BinaryFallbackTests
    {
        /// <summary>
        /// BinaryFormatter only produces the test input here.
        /// </summary>
        private static byte[] WriteWithBinaryFormatter(object graph)
        {
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, graph);
                return stream.ToArray();
            }
        }

        [Fact]
        public void PipeMessageWrittenByBinaryFormatterComesBackWithItsFields()
        {
            // A Windows path with backslashes checks that strings come back unchanged.
            var bytes = WriteWithBinaryFormatter(new PipeMessage(@"C:\tools\tool.exe", "--run 1", "abc123", "tool.exe"));

            IPipeMessage message = Serializers.DeserializeMessage(bytes);

            Assert.IsType<PipeMessage>(message);
            Assert.Equal(@"C:\tools\tool.exe", message.FilePath);
            Assert.Equal("--run 1", message.Arguments);
            Assert.Equal("abc123", message.Hash);
            Assert.Equal("tool.exe", message.ExecutableFileName);
        }

        [Fact]
        public void TypeOutsideTheAllowedSetIsRefused()
        {
            // Version serializes as an object of a type other than PipeMessage, and a string as a
            // value with no fields. Both are refused.
            Assert.Throws<SerializationException>(() => Serializers.DeserializeMessage(WriteWithBinaryFormatter(new Version(1, 2))));
            Assert.Throws<SerializationException>(() => Serializers.DeserializeMessage(WriteWithBinaryFormatter("not a message")));
        }
    }
}
