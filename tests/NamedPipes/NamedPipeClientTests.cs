/*
 * Checks that a client whose pipe has no server fails in its constructor with a CommonException
 * carrying MessageQueueAccessExceptionErrorCode, and that LoggerUtil.ExportExceptionInfo writes
 * that code into the exported text.
 */
using Pritatro.Common.CustomException;
using Pritatro.Common.LogUtility;
using Pritatro.Common.NamedPipes;
using Xunit;

namespace Pritatro.Common.Tests.NamedPipes
{
    public class NamedPipeClientTests
    {
        [Fact]
        public void ClientWithNoServerThrowsCommonExceptionThatLogsItsErrorId()
        {
            var ex = Assert.Throws<CommonException>(() => new NamedPipeClient("PritatroTestsNoServer"));

            Assert.Equal(CommonErrorCode.MessageQueueAccessExceptionErrorCode, ex.ErrorId);
            Assert.Contains("<ErrorID>: MessageQueueAccessExceptionErrorCode", LoggerUtil.ExportExceptionInfo(ex));
        }
    }
}
