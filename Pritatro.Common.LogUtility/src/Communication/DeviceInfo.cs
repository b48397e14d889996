namespace Pritatro.Common.Communication.CommonUtil
{
    /// <summary>
    /// Identity of a device, as OperationInfo.AddDeviceInfoToParameters records it.
    /// </summary>
    public class DeviceInfo
    {
        /// <summary>
        /// Gets or sets the serial number.
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the model number.
        /// </summary>
        public string ModelNumber { get; set; }

        /// <summary>
        /// Gets or sets the Tanapa number.
        /// </summary>
        public string TanapaNumber { get; set; }

        /// <summary>
        /// Gets or sets the codeplug version.
        /// </summary>
        public string CodeplugVersion { get; set; }
    }
}
