using System;

namespace Pritatro.Common.CustomException
{
    /// <summary>
    /// Error codes carried by <see cref="CommonException"/>.
    /// </summary>
    public enum CommonErrorCode
    {
        /// <summary>
        /// The message channel (a named pipe) could not be reached.
        /// </summary>
        MessageQueueAccessExceptionErrorCode
    }

    /// <summary>
    /// Exception shared by the common libraries; ErrorId tells callers and logs what failed.
    /// </summary>
    [Serializable]
    public class CommonException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CommonException"/> class.
        /// </summary>
        /// <param name="errorId">The error code.</param>
        /// <param name="message">The message.</param>
        public CommonException(CommonErrorCode errorId, string message) : base(message)
        {
            this.ErrorId = errorId;
        }

        /// <summary>
        /// Gets the error code.
        /// </summary>
        public CommonErrorCode ErrorId { get; }
    }
}
