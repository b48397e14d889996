/*
 * Gathers one finished measurement and facts about the host into a flat data contract for the
 * ".ElasticSearch" log event. The constructor copies the operation's type, stamp name and
 * parameters, and the watch's duration, system state and overall details, from a
 * PerformanceMeasurer. It then reads process, time zone, culture, machine, entry-assembly and
 * operating-system values. Only the DataMember properties are serialized.
 * PerformanceMeasurer.LogPerformance parses that JSON into event properties and adds the entries
 * of the three dictionaries separately.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.Serialization;

namespace Pritatro.Common.LogUtility.PerformanceMeasurement
{
    [DataContract]
    internal class PerformanceLogElasticSearch
    {
        [DataMember]
        public string OperationType { get; private set; }

        [DataMember]
        public string OperationDetail { get; private set; }

        [DataMember]
        public string Duration { get; private set; }

        [DataMember]
        public int ProcessID { get; private set; }

        [DataMember]
        public string OSVersion { get; private set; }

        [DataMember]
        public string LocalTimeZone { get; private set; }

        [DataMember]
        public string Language { get; private set; }

        [DataMember]
        public int ProcessorCount { get; private set; }

        [DataMember]
        public string ComputerName { get; private set; }

        [DataMember]
        public string CountryCode { get; private set; }

        [DataMember]
        public string CPSVersion { get; private set; }

        public IDictionary<string, string> Parameters { get; }

        public IDictionary<string, string> SystemStateDetails { get; }

        public IDictionary<string, string> OverallPerformanceDetails { get; }

        public PerformanceLogElasticSearch(PerformanceMeasurer result)
        {
            OperationType = result.OperationInfo.OperationType;
            // OperationDetail holds the stamp name, the same text that begins each "Starts" and
            // "Stops" line the measurer logs.
            OperationDetail = result.OperationInfo.StampName;
            Duration = result.Watch.Duration;
            SystemStateDetails = result.Watch.SystemState;
            OverallPerformanceDetails = result.Watch.OverallState;
            Parameters = result.OperationInfo.Parameters.ParaList;
            // The Process object is disposed as soon as its Id is read, because nothing else here
            // needs it.
            using (var process = Process.GetCurrentProcess())
            {
                ProcessID = process.Id;
            }

            // StandardName is the zone's standard-time name, and it is reported even while
            // daylight saving time is in effect.
            LocalTimeZone = TimeZone.CurrentTimeZone.StandardName;
            ProcessorCount = Environment.ProcessorCount;
            ComputerName = Environment.MachineName;
            // InstalledUICulture is the culture the operating system was installed with, not the
            // calling thread's culture.
            var cultureInfo = CultureInfo.InstalledUICulture;
            Language = cultureInfo.DisplayName;
            // RegionInfo needs a specific culture, so a neutral UI culture is made specific first.
            // The invariant culture has no region and leaves CountryCode empty.
            var specificCulture = CultureInfo.CreateSpecificCulture(cultureInfo.Name);
            CountryCode = specificCulture.Name.Length == 0 ? string.Empty : new RegionInfo(specificCulture.Name).TwoLetterISORegionName;
            // GetEntryAssembly is null when there is no managed entry point, and so is CPSVersion.
            var assembly = Assembly.GetEntryAssembly();
            CPSVersion = assembly?.GetName().Version.ToString();

            // Asks WMI for the operating system's Caption. OSVersion takes the first result and is
            // null when the query returns no instance. A failure here lands in the try block of
            // the caller's LogPerformance.
            using (var searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
            using (var collection = searcher.Get())
            {
                OSVersion = collection
                    .Cast<ManagementObject>()
                    .Select(x => x.GetPropertyValue("Caption")).FirstOrDefault()
                    ?.ToString();
            }
        }
    }
}
