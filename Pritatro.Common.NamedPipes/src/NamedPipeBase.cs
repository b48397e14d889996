/*
 * Shared base for the pipe client, the server and each per-client connection. It holds the pipe
 * name and a MessageReceived event whose every change and raise is guarded by one lock. Subclasses
 * read bytes on callback threads and call OnMessageReceived. Dispose clears the handlers and then
 * calls the virtual Disconnect, which subclasses override to close their own streams.
 */
namespace Pritatro.Common.NamedPipes
{
    using System;
    
    using System.IO.Pipes;

    /// <summary>
    /// Base class for Named Pipe Client and Servers
    /// </summary>
    public abstract class NamedPipeBase : IDisposable
    {
        /// <summary>
        /// Default Buffer Size
        /// </summary>
        public static readonly int BUFFER_SIZE = 65536;

        /// <summary>
        /// Backing delegate for MessageReceived; adding, removing and raising all take eventLock,
        /// so a subscriber change cannot overlap a raise from a read callback.
        /// </summary>
        private MessageEventHandler messageReceived;
        private object eventLock = new object();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="pipeName">Pipe Name</param>
        protected NamedPipeBase(string pipeName)
        {
            this.PipeName = pipeName;
        }

        #region Public Propeties, Events, Functions

        /// <summary>
        /// Returns named pipe name
        /// </summary>
        public string PipeName { get; }

        /// <summary>
        /// Handles message receive.
        /// </summary>
        public event MessageEventHandler MessageReceived
        {
            add   
            {            
                lock (this.eventLock)
                {
                    this.messageReceived += value;
                }
            }

            remove
            {
                lock (this.eventLock)
                {
                    this.messageReceived -= value;
                }
            }
        }

        /// <summary>
        /// Sends message to counter part
        /// </summary>
        /// <param name="message"></param>
        public abstract void SendMessage(byte[] message);

        /// <summary>
        /// Disconnects itself
        /// </summary>
        public virtual void Disconnect()
        {
            lock (this.eventLock)
            {
                // Only detaches subscribers; overrides that close a stream call this first.
                this.messageReceived = null;
            }
        }
        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Dispose resources held by this object
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Dispose resources held by this object
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cleared here without the lock and again inside Disconnect under it; because
                // Disconnect is virtual, the subclass override runs at this point.
                this.messageReceived = null;

                // A connection or a server closes its pipe as it disconnects.
                this.Disconnect();
            }
        }

        #endregion

        #region Protected

        /// <summary>
        /// Raises MessageReceived event
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="args">Event Argument</param>
        protected virtual void OnMessageReceived(object sender, MessageEventArgs args)
        {
            // The lock stays held while handlers run, so a subscriber change from another thread
            // waits until they return; the sender argument is ignored and this object is passed
            // instead.
            lock (this.eventLock)
            {
                if (this.messageReceived != null)
                {
                    this.messageReceived(this, args);
                }
            }
        }

        #endregion

    }
}
