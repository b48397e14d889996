namespace Pritatro.Common.NamedPipes
{
    /// <summary>
    ///                 This interface contains common properties for all version of pipe message.
    ///                 This interface is in the lowest level to be usedin the plugins.
    /// </summary>
    public interface IPipeMessage
    {
        /// <summary>
        /// The Path of the file that is going to be executed
        /// </summary>        
        string FilePath { get; set; }

        /// <summary>
        /// The argument part of the message which is the argument to the command line program which will be executed.
        /// </summary>
        string Arguments { get; set; }

        /// <summary>
        /// The hash part of the message which will be used.
        /// </summary>
        string Hash { get; set; }

        /// <summary>
        /// The name of the executable file.
        /// </summary>
        string ExecutableFileName { get; set; }
    }
}
