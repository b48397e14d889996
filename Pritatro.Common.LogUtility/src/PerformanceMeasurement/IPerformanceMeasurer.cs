/*
 * Declares the kinds of operation a measurement can be tagged with, and the contract for a
 * measurer that can be paused, resumed and stopped and can open nested sub-measurers, each
 * returned as a measurer of its own.
 */
using System;

namespace Pritatro.Common.LogUtility.PerformanceMeasurement
{
    public enum OperationType
    {
        /// <summary>
        /// Being first and having no explicit value, this member is 0, so it is also the default of
        /// an unassigned OperationType.
        /// </summary>
        UncategorizedOperation,    //unnamed operating of non of the following types.
        /// <summary>
        /// Members have implicit consecutive values, so inserting one before others renumbers every
        /// member after it.
        /// </summary>
        Open,
        Read,
        Unpack,
        Write,
        Clone,
        Pack,
        DeviceUpdate,
        LanguagePack,
        VoiceAnnouncement,
        Report,
        SwitchView,
        AssignConfiguration,
        SaveArchive,
        DeviceRecover,
        BatchOperation,
        ImportArchive,
        ImportConfiguration,
        ImportCsv,
        RegisterDevice,
        ActivateDevice,
        ParsePackages,
        Gui,
        Command,
        AssignLicense,
        CreateDatabase,
        Import,
        ViewLoad,
        RecoverDeviceLicense,
        CACertificates
    }
    /// <summary>
    ///  Only User Layer can break down the long time operation into smaller one(s).
    /// </summary>
    public interface IPerformanceMeasurer
    {
        OperationInfo OperationInfo { get; }
        /// <summary>
        /// Nullable, so a measurer may report no duration at all.
        /// </summary>
        TimeSpan? OperationDuration { get; }
        IPerformanceMeasurer StartSubMeasurer(OperationInfo operation);
        IPerformanceMeasurer StartSubMeasurer(string operationName);
        IAutomaticPerformanceMeasurer StartAutomaticSubMeasurer(OperationInfo operation);
        IAutomaticPerformanceMeasurer StartAutomaticSubMeasurer(string operationName);
        void Pause();
        void Resume();
        void Stop();
    }
}
