/*
 * Carries one received pipe message as raw bytes for MessageReceived handlers, marked serializable
 * so the event arguments can themselves be serialized.
 */
namespace Pritatro.Common.NamedPipes
{
    /// <summary>
    /// Implements a message for inter-process proccess communication
    /// </summary>
    [global::System.Serializable]
    public class MessageEventArgs : global::System.EventArgs
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">Message text</param>
        public MessageEventArgs(byte[] message) 
        {
            _Message = message;
        }

        /// <summary>
        /// Returns message body
        /// </summary>
        public byte[] Message
        {
            get
            {
                return this._Message;
            }
        }

        /// <summary>
        /// Holds the array the constructor was given, so later changes to that array show through
        /// Message.
        /// </summary>
        private readonly byte[] _Message = null;
    }
}
