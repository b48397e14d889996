/*
 * Plain serializable holder for the four strings of an IPipeMessage: file path, arguments, hash
 * and executable file name. Serializers writes it as JSON and reads it back, and its full type
 * name and assembly are the only ones both the JSON binder and the binary fallback accept, so
 * renaming or moving this class stops received messages from deserializing.
 */
namespace Pritatro.Common.NamedPipes
{
    /// <summary>
    ///     PipeMessage class. It contains the file path, arguments, hash and executable file name of the program to be executed
    /// </summary>
    [global::System.Serializable]
    public class PipeMessage : IPipeMessage
    {
        /// <summary>
        /// Holds file path
        /// </summary>
        private string filePath;

        /// <summary>
        /// Holds argument information
        /// </summary>
        private string arguments;

        /// <summary>
        /// Holds hash information
        /// </summary>
        private string hash;

        /// <summary>
        /// Holds Executable file name
        /// </summary>
        private string executableFileName;

        /// <summary>
        /// File Path
        /// </summary>
        public string FilePath
        {
            get
            {
                return this.filePath;
            }

            // No validation: null and empty strings are stored as given.
            set
            {
                this.filePath = value;
            }
        }

        /// <summary>
        /// Arguments
        /// </summary>
        public string Arguments
        {
            get
            {
                return this.arguments;
            }

            set
            {
                this.arguments = value;
            }
        }

        /// <summary>
        ///     The Hash of the message.
        /// </summary>
        public string Hash
        {
            get
            {
                return this.hash;
            }

            set
            {
                this.hash = value;
            }
        }

        /// <summary>
        /// The Executable file name
        /// </summary>
        public string ExecutableFileName
        {
            get
            {
                return this.executableFileName;
            }

            set
            {
                this.executableFileName = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PipeMessage" /> class.
        /// </summary>
        public PipeMessage()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PipeMessage" /> class.
        /// </summary>
        /// <param name="filePathVal">File Path</param>
        /// <param name="argumentsVal">Arguments</param>
        /// <param name="hashVal">Hash of pipe message</param>
        /// <param name="executableFileNameVal">Executable file name</param>
        public PipeMessage(string filePathVal, string argumentsVal, string hashVal, string executableFileNameVal)
        {
            // Values are stored unchecked; the parameterless constructor leaves all four null, and
            // JSON deserialization then fills them through the setters.
            this.filePath = filePathVal;
            this.arguments = argumentsVal;
            this.hash = hashVal;
            this.executableFileName = executableFileNameVal;
        }
    }
}
