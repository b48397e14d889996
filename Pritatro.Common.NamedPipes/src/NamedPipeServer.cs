/*
 * Hosts a named pipe and turns a client that connects into a NamedPipeConnection whose messages
 * are re-raised as this server's MessageReceived. The constructor creates the pipe with explicit
 * access rules and starts an asynchronous wait; the callback builds the connection, subscribes to
 * it and starts its first read. SendMessage and BeginReadMessage forward to that connection and do
 * nothing before a client has arrived. Setup errors and client arrivals are written to the Windows
 * event log under the source given to the constructor.
 */
namespace Pritatro.Common.NamedPipes
{
    using System;
    using System.Diagnostics;
    using System.IO.Pipes;
    using System.Security.AccessControl;
    using System.Security.Principal;

    /// <summary>
    /// Implements Named Pipe Server
    /// </summary>
    public class NamedPipeServer : NamedPipeBase
    {
        /// <summary>
        /// Used as the event ID of each log entry; it counts up from 1 for each server.
        /// </summary>
        private int eventIndex = 0;
        private readonly object resourceLock;
        private NamedPipeServerStream stream;
        /// <summary>
        /// Null until a client connects, which the null-conditional calls below rely on.
        /// </summary>
        private NamedPipeConnection connection;
        private string eventSrc;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="pipeName">Pipe Name</param>
        public NamedPipeServer(string pipeName, string eventSource) : base(pipeName) 
        {
            this.resourceLock = new object();
            this.eventSrc = eventSource;
            // Errors here are logged, not thrown, so construction succeeds even when the pipe
            // could not be created.
            this.InitiateNamedPipeServer();
        }

        /// <summary>
        /// Creates Named Pipe and sets up callBack to wait for a client
        /// </summary>
        public void InitiateNamedPipeServer()
        {
            try
            {
                lock (this.resourceLock)
                {
                    // Security tuning to allow limited permissions to built-in users and full permission to the network service.
                    var ps = new PipeSecurity();
                    // Built-in users may read and write data and attributes and read permissions,
                    // but get no rights to change permissions, take ownership or create pipe
                    // instances.
                    ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadPermissions, AccessControlType.Allow));
                    ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));

                    // Message mode keeps each write as one unit for the reader; up to four server
                    // instances may share this pipe name.
                    this.stream = new NamedPipeServerStream(this.PipeName, PipeDirection.InOut, 4, PipeTransmissionMode.Message, PipeOptions.Asynchronous, 2, 2, ps);
                    // The stream is passed as async state, so the callback works on this exact
                    // instance even if the field is later replaced.
                    this.stream.BeginWaitForConnection(WaitForConnectionCallBack, this.stream);
                }
            }
            catch (Exception e)
            {
                this.LogEvent("Error: " + e.Message);
            }
        }

        /// <summary>
        /// Returns when pipe is drained
        /// </summary>
        public void WaitForPipeDrain()
        {
            // Blocks until the client has read everything written to the pipe.
            this.stream.WaitForPipeDrain();
        }

        #region Public Functions

        /// <summary>
        /// Sends message to client
        /// </summary>
        /// <param name="message">Message</param>
        public override void SendMessage(byte[] message)
        {
            // Before any client connects the message is silently dropped.
            this.connection?.SendMessage(message);
        }

        /// <summary>
        /// Begin Read Operation
        /// </summary>
        public void BeginReadMessage()
        {
            this.connection?.ReadFromStream();
        }

        #endregion

        #region CallBack functions

        /// <summary>
        /// Async callback function to wait for and accept a new client connection
        /// </summary>
        /// <param name="result">Async Result</param>
        private void WaitForConnectionCallBack(IAsyncResult result)
        {
            var pipeStream = result.AsyncState as NamedPipeServerStream;
            // Completes the wait; the IsConnected check then guards building the connection.
            pipeStream.EndWaitForConnection(result);

            if (pipeStream.IsConnected)
            {
                // Replaces any earlier connection in the field; no new wait is started here, so a
                // further client needs another InitiateNamedPipeServer call.
                this.connection = new NamedPipeConnection(pipeStream, this.PipeName);
                // Subscribing before ReadFromStream ensures the first message cannot arrive while
                // no handler is attached.
                this.connection.MessageReceived += new MessageEventHandler(MessageReceivedHandler);
                this.connection.ReadFromStream();
                this.LogEvent("Client connected to server.");
            }
        }

        /// <summary>
        /// Logs events onto Event Logs
        /// </summary>
        /// <param name="eventString">Event String</param>
        private void LogEvent(string eventString)
        {
            this.eventIndex++;
            // The counter is incremented first, so the first entry gets ID 1.
            EventLog.WriteEntry(this.eventSrc, eventString, EventLogEntryType.Information, this.eventIndex);
        }

        /// <summary>
        /// Handles message received event of NamedPipeConnection
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="args">Event Argument</param>
        private void MessageReceivedHandler(object sender, MessageEventArgs args)
        {
            // Re-raised with the server as sender, so subscribers never see the inner connection.
            this.OnMessageReceived(this, args);
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Dispose resources held by this object
        /// </summary>
        public override void Disconnect()
        {
            try
            {
                // Errors while closing the connection are swallowed, so Dispose still finishes;
                // base.Disconnect is not called, so this server's own subscribers stay until
                // Dispose clears them.
                this.DisposeEx();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cleans up the resources held by this object
        /// </summary>
        public void DisposeEx()
        {
            // Only the accepted connection is closed here, through its own Disconnect.
            if (this.connection != null)
            {
                connection.Disconnect();
            }
        }
        #endregion
    }
}
