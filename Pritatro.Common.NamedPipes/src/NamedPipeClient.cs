/*
 * Connects to a named pipe on the local machine as soon as it is constructed, then sends raw bytes
 * and reads replies. Both directions are asynchronous: SendMessage starts a write whose callback
 * does nothing, and BeginRead starts a single read of up to BUFFER_SIZE bytes whose callback trims
 * the data and raises MessageReceived. Each BeginRead call yields at most one event, so callers
 * call it again to keep receiving. Disposing clears handlers and then closes the stream.
 */
namespace Pritatro.Common.NamedPipes
{
    using System;
    using System.IO.Pipes;
    using CustomException;

    /// <summary>
    /// Implements Named Pipe Clients
    /// </summary>
    public class NamedPipeClient : NamedPipeBase
    {
        private PipeStream pipeStream;
        private readonly object resourceLock;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="pipeName">Pipe Name</param>
        public NamedPipeClient(string pipeName) : base(pipeName) 
        {
            this.resourceLock = new object();
            // Runs inside the constructor, so a client that cannot reach a server within one
            // second is never created and the CommonException reaches the caller.
            this.Connect();
        }

        /// <summary>
        /// Returns if client is currently connected to a pipe server
        /// </summary>
        public bool IsConnected
        {
            get
            {
                lock (this.resourceLock)
                {
                    return this.pipeStream.IsConnected;
                }
            }
        }

        #region Public Functions
        /// <summary>
        /// Sends message to server
        /// </summary>
        /// <param name="message">Message</param>
        public override void SendMessage(byte[] message) 
        {
            lock(this.resourceLock)
            {
                if (this.pipeStream.IsConnected)
                {
                    // A null message becomes an empty array, so BeginWrite always gets a buffer,
                    // with length zero in that case.
                    message = (message == null) ? new byte[0] : message;
                    this.pipeStream.BeginWrite(message, 0, message.Length, EndWrite, null);
                    this.pipeStream.Flush();
                }
            }
        }

        /// <summary>
        /// Drop Connection
        /// </summary>
        public void DropConnection()
        {
            // Takes no lock and leaves handlers in place; Dispose calls this only after the base
            // has cleared them.
            this.pipeStream.Close();
        }
        #endregion

        /// <summary>
        /// Connect
        /// </summary>
        private void Connect()
        {
            lock(this.resourceLock)
            {
                // The "." server name targets the local machine; Asynchronous opens the handle for
                // the overlapped Begin and End calls used below.
                this.pipeStream = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);

                // A newly created client stream starts unconnected, so the timed Connect always
                // runs here.
                if(!this.pipeStream.IsConnected)
                {
                    try
                    {
                        ((NamedPipeClientStream)this.pipeStream).Connect(1000);
                    }
                    catch (Exception ex)
                    {
                        // Only the inner exception's message text is passed on.
                        throw new CommonException(CommonErrorCode.MessageQueueAccessExceptionErrorCode, ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Returns number of server instances accessible at the client end
        /// </summary>
        /// <returns></returns>
        public int NumberOfServerInstances()
        {
            int numberOfServerInstances = 0;

            // Reports 0 when not connected rather than querying the stream.
            if (this.pipeStream.IsConnected)
            {
                numberOfServerInstances = ((NamedPipeClientStream)this.pipeStream).NumberOfServerInstances;
            }

            return numberOfServerInstances;
        }

        /// <summary>
        /// Begin read
        /// </summary>
        public void BeginRead()
        {
            if (this.pipeStream != null && this.pipeStream.IsConnected)
            {
                byte[] buffer = new byte[BUFFER_SIZE];
                // The buffer travels as the async state so EndRead can copy from it; one read
                // returns at most BUFFER_SIZE bytes.
                this.pipeStream.BeginRead(buffer, 0, BUFFER_SIZE, EndRead, buffer);
            }
        }

        /// <summary>
        /// Async callback function
        /// </summary>
        /// <param name="result">Async Result</param>
        private void EndRead(IAsyncResult result)
        {
            try
            {
                byte[] buffer = (byte[])result.AsyncState;
                // EndRead returns 0 once the server has closed its end, and that case raises no
                // event.
                int length = this.pipeStream.EndRead(result);

                // Only the bytes actually read are copied, e.g. 120 bytes read into the 65536-byte
                // buffer give a 120-byte message.
                if (length > 0)
                {
                    // Copy message in to right buffer size
                    byte[] message = new byte[length];
                    Array.Copy(buffer, 0, message, 0, length);
                    Serializers.DeserializeMessage(message);
                    this.OnMessageReceived(this, new MessageEventArgs(message));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Dispose resources held by this object, closing the pipe
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // The base clears handlers and calls Disconnect first, then the stream is closed.
            base.Dispose(disposing);
            if (disposing)
            {
                this.DropConnection();
            }
        }

        /// <summary>
        /// Async callback function
        /// </summary>
        /// <param name="result"></param>
        private void EndWrite(IAsyncResult result)
        {
        }
    }
}
