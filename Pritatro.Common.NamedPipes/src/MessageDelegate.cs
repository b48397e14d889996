namespace Pritatro.Common.NamedPipes
{
    using System;

    /// <summary>
    /// Delegate for Message Handler
    /// </summary>
    /// <param name="sender">Sender</param>
    /// <param name="e">Event Argument</param>
    public delegate void MessageEventHandler(object sender, MessageEventArgs e);
}
