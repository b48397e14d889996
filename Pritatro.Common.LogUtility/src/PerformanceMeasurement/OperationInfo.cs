using System;
using System.Text.RegularExpressions;
using Pritatro.Common.Communication.CommonUtil;

namespace Pritatro.Common.LogUtility.PerformanceMeasurement
{
    /// <summary>
    /// Traited getter and setter of operation info.
    /// </summary>
    public class OperationInfo
    {
        /// <summary>
        /// A word starts with a capital, or with any letter at the start of the text, and then
        /// takes lowercase letters, digits and underscores.
        /// </summary>
        private static readonly Regex _regWord = new Regex(@"(^[a-zA-Z]|[A-Z])[a-z_0-9]*",
            RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Gets or sets the type of the operation.
        /// </summary>
        /// <value>The type of the operation.</value>
        public string OperationType { get; }

        /// <summary>
        /// Gets or sets the name of the stamp. Default is <see cref="OperationType" />
        /// </summary>
        /// <value>The name of the stamp.</value>
        internal string StampName { get; }

        /// <summary>
        /// Gets or sets the parameters.
        /// </summary>
        /// <value>The parameters.</value>
        internal OperationParameters Parameters { get; private set; }

        public OperationInfo(OperationType type, string stampName = null) : this(type.ToString(), stampName)
        {
        }

        public OperationInfo(string type, string stampName = null)
        {
            this.OperationType = type;
            // An empty stamp name falls back to the operation type, so two infos with the same
            // type and no stamp are equal.
            this.StampName = string.IsNullOrEmpty(stampName) ? this.OperationType : stampName;

            this.Parameters = new OperationParameters();
        }

        /// <summary>
        /// 统一管理日志参数种类以及对应名称/值, 只包括基本数据类型
        /// 强烈建议值应该为 "<c>ABC_ADC</c>" 形式定义(大写字母开头, 单词之间以下划线连接)
        /// <para>1) 值会自动剔除前后空白</para>
        /// <para>2) 大小写不敏感</para>
        /// <para>3) CorrectWord -> "Correct Word"</para>
        /// <para>4) "HTMLDocumentID" -> "H T M L Document I D" EXTREMELY DON'T RECOMMENDED!</para>
        /// </summary>
        public class CommonParameters
        {
            /// <summary>
            /// Codeplug Version
            /// </summary>
            public const string CodeplugVersion = "CodeplugVersion";

            /// <summary>
            /// Serial Number
            /// </summary>
            public const string SerialNumber = "SerialNumber";

            /// <summary>
            /// File Path
            /// </summary>
            public const string FilePath = "FilePath";

            /// <summary>
            /// Model Number like "PMUE4339A_1.5_numeric_X323"
            /// </summary>
            public const string ModelNumber = "ModelNumber";

            /// <summary>
            /// Region Name
            /// </summary>
            public const string RegionName = "RegionName";

            /// <summary>
            /// Is Successful
            /// </summary>
            public const string IsSuccessful = "IsSuccessful";

            /// <summary>
            /// StackTrace
            /// </summary>
            public const string StackTrace = "StackTrace";
            /// <summary>
            /// Error Message
            /// </summary>
            public const string ErrorMessage = "ErrorMessage";

            /// <summary>
            /// Feature Display Name like LCDBrightness
            /// </summary>
            public const string FeatureDisplayName = "FeatureDisplayName";

            /// <summary>
            /// Target Firmware version
            /// </summary>
            public const string TargetFirmware = "TargetFirmware";

            /// <summary>
            /// Target Codeplug version
            /// </summary>
            public const string TargetCodeplug = "TargetCodeplug";

            /// <summary>
            /// Successful Message (Message that internal of application wants to use for M&amp;C but won't show it to user)
            /// </summary>
            public const string SuccessfulMessage = "SuccessfulMessage";

            /// <summary>
            /// Final Notification message
            /// </summary>
            public const string NotificationMessage = "NotificationMessage";

            /// <summary>
            /// Report Type
            /// </summary>
            public const string ReportType = "ReportType";

            /// <summary>
            /// This value has a hyphen and a space, so FormatCategory changes it: only "T", "L",
            /// "S" and "Enable" match, giving "T L S Enable".
            /// </summary>
            public const string TlsPskEnable = "TLS-PSK Enable";
        }

        /// <summary>
        /// Common category formatter
        /// </summary>
        /// <param name="original">The original category.</param>
        /// <returns>The category with its words separated by spaces.</returns>
        public static string FormatCategory(string original)
        {
            // Characters that match no word are dropped; for example "SerialNumber" becomes
            // "Serial Number" and "a-b" becomes "a b".
            string newCategory = string.Empty;

            // A null input throws here.
            Match match = _regWord.Match(original);
            while (match != null && match.Success)
            {
                newCategory = newCategory + match.Value + " ";

                int newStartIndex = match.Index + match.Length;
                if (newStartIndex < original.Length)
                {
                    // Matching starts again on the rest of the text, so the "^" in the pattern can
                    // match at each new start.
                    original = original.Substring(newStartIndex);
                    match = _regWord.Match(original);
                }
                else
                {
                    match = null;
                }
            }

            newCategory = newCategory.Trim();

            return newCategory;
        }

        /// <summary>
        /// Adds the or update parameter.
        /// </summary>
        /// <param name="category">The category.</param>
        /// <param name="value">The value.</param>
        /// <returns>OperationInfo.</returns>
        public OperationInfo AddOrUpdateParameter(string category, string value)
        {
            if (this.Parameters == null)
            {
                this.Parameters = new OperationParameters();
            }

            // The category is formatted before it is stored, so the stored key is the spaced
            // upper-case form, for example "SERIAL NUMBER".
            category = FormatCategory(category);
            Parameters.AddOrUpdateParameter(category, value);

            return this;
        }

        /// <summary>
        /// Fails the specified ex.
        /// </summary>
        /// <param name="ex">The ex.</param>
        /// <returns>OperationInfo.</returns>
        public OperationInfo Fail(Exception ex)
        {
            // IsSuccessful is set even when ex is null.
            AddOrUpdateParameter(CommonParameters.IsSuccessful, bool.FalseString);

            if (ex != null)
            {
                AddOrUpdateParameter(CommonParameters.ErrorMessage, ex.Message)
                      .AddOrUpdateParameter(CommonParameters.StackTrace, ex.StackTrace);
            }

            return this;
        }

        /// <summary>
        /// Successes the specified message.
        /// </summary>
        /// <param name="SuccessfulMessage">The message.</param>
        /// <param name="FinalNotificationMessage">The final notification message.</param>
        /// <returns>OperationInfo.</returns>
        public OperationInfo Success(string SuccessfulMessage = "", string FinalNotificationMessage = "")
        {
            AddOrUpdateParameter(CommonParameters.IsSuccessful, bool.TrueString)
              .AddOrUpdateParameter(CommonParameters.SuccessfulMessage, SuccessfulMessage)
              .AddOrUpdateParameter(CommonParameters.NotificationMessage, FinalNotificationMessage);
            return this;
        }


        /// <summary>
        /// Adds the device information to parameters.
        /// </summary>
        /// <param name="deviceInfo">The device information.</param>
        /// <returns>OperationInfo.</returns>
        public OperationInfo AddDeviceInfoToParameters(DeviceInfo deviceInfo)
        {
            AddOrUpdateParameter(CommonParameters.SerialNumber, deviceInfo.SerialNumber)
                .AddOrUpdateParameter(CommonParameters.ModelNumber, (deviceInfo.ModelNumber + "_" + deviceInfo.TanapaNumber))
                .AddOrUpdateParameter(CommonParameters.CodeplugVersion, deviceInfo.CodeplugVersion);

            return this;
        }

        public override bool Equals(object obj)
        {
            OperationInfo otherInfo = obj as OperationInfo;
            if (otherInfo != null)
            {
                // Only the type and the stamp name count; parameters are left out, so two infos
                // with different parameters can still be equal.
                return OperationType.Equals(otherInfo.OperationType) && StampName.Equals(otherInfo.StampName);
            }

            return false;
        }

        public override int GetHashCode()
        {
            // The hash uses the same fields as Equals, so equal infos give the same hash.
            int hashCode = -1824341477;
            hashCode = (hashCode * -1521134295) + OperationType.GetHashCode();
            hashCode = (hashCode * -1521134295) + StampName.GetHashCode();
            return hashCode;
        }
    }
}
