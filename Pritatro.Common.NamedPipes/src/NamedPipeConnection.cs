/*
 * Wraps one already connected pipe stream handed over by the server and relays its traffic.
 * ReadFromStream starts one asynchronous read whose callback trims the buffer and raises
 * MessageReceived. SendMessage starts an asynchronous write that EndWrite completes and flushes
 * under the same lock. Disconnect clears handlers, flushes if the peer is still there, and closes
 * and disposes the stream, so a connection is used for one client only.
 */
namespace Pritatro.Common.NamedPipes
{
    using System;
    using System.IO;
    using System.IO.Pipes;

    /// <summary>
    /// Implements Client/Server logic of a Named Pipe
    /// </summary>
    public class NamedPipeConnection : NamedPipeBase
    {
        private PipeStream stream;
        private readonly object resourceLock;

        /// <summary>
        /// Constructor to allocate private resources. Reading starts with ReadFromStream, once
        /// MessageReceived has its handler.
        /// </summary>
        /// <param name="pipeStream">Stream</param>
        /// <param name="pipeName">Pipename</param>
        public NamedPipeConnection(PipeStream pipeStream, string pipeName) : base(pipeName) 
        {
            this.resourceLock = new object();
            // The connection owns this stream from here on: Disconnect closes and disposes it.
            this.stream = pipeStream;
        }

        /// <summary>
        /// Start async read operation
        /// </summary>
        /// <param name="pipeStream">Pipe Stream to read from</param>
        public void ReadFromStream(PipeStream pipeStream)
        {
            byte[] buffer = new byte[BUFFER_SIZE];
            // The buffer is passed as async state so EndRead can copy from it; each call yields at
            // most one MessageReceived event.
            pipeStream.BeginRead(buffer, 0, BUFFER_SIZE, EndRead, buffer);
        }

        /// <summary>
        /// Read from active Pipe Stream
        /// </summary>
        public void ReadFromStream()
        {
            this.ReadFromStream(this.stream);
        }

        /// <summary>
        /// Returns if connection is still alive
        /// </summary>
        public bool IsConnected => this.stream.IsConnected;

        #region Public Functions

        /// <summary>
        /// Sends message to client
        /// </summary>
        /// <param name="message">Message</param>
        public override void SendMessage(byte[] message)
        {
            lock (this.resourceLock)
            {
                if (this.stream.IsConnected)
                {
                    message = (message == null) ? new byte[0] : message;
                    // No flush here; EndWrite flushes once the write has completed.
                    this.stream.BeginWrite(message, 0, message.Length, EndWrite, null);
                }
            }
        }

        /// <summary>
        /// Disconnects from this connection
        /// </summary>
        public override void Disconnect()
        {
            lock (this.resourceLock)
            {
                base.Disconnect();
                if (this.stream.IsConnected)
                {
                    // Flush is skipped once the client has gone, leaving only the close.
                    this.stream.Flush();
                }

                // After this the stream is released; the server builds a new connection for each
                // accepted client.
                this.stream.Close();
                this.stream.Dispose();
            }
        }

        #endregion

        #region CallBack Functions

        /// <summary>
        /// Handles async read event
        /// </summary>
        /// <param name="result">Async Result</param>
        private void EndRead(IAsyncResult result)
        {
            try
            {
                byte[] buffer = (byte[])result.AsyncState;
                int length = this.stream.EndRead(result);

                // A zero-length read means the client closed its end, so no event is raised.
                if (length > 0)
                {
                    // Copy message in to right buffer size
                    byte[] message = new byte[length];
                    Array.Copy(buffer, 0, message, 0, length);
                    this.OnMessageReceived(this, new MessageEventArgs(message));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Handles end write event
        /// </summary>
        /// <param name="result">Async Result</param>
        private void EndWrite(IAsyncResult result)
        {
            // Shares resourceLock with SendMessage and Disconnect, so finishing a write cannot
            // overlap closing the stream.
            lock (this.resourceLock)
            {
                try
                {
                    stream.EndWrite(result);
                    stream.Flush();
                }
                catch
                {
                }
            }
        }

        #endregion
    }
}
