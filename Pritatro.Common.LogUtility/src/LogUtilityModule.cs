/*
 * Registers the performance-measurement types with Autofac for the container built in
 * LogUtilityContainer. Measurers and watches get a new instance on each resolve and are
 * ExternallyOwned, so the container never disposes them and the caller that resolves them must.
 * The manager and the monitor are single instances shared for the container's lifetime.
 */
using Autofac;
using Pritatro.Common.LogUtility.PerformanceMeasurement;

namespace Pritatro.Common.LogUtility
{
    internal class LogUtilityModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // 每次直接创建
            builder.RegisterType<PerformanceMeasurer>()
                .As<IPerformanceMeasurer>()
                .ExternallyOwned();
            builder.RegisterType<AutomaticPerformanceMeasurer>()
                .As<IAutomaticPerformanceMeasurer>()
                .ExternallyOwned();
            builder.RegisterType<PerformanceWatch>()
                .As<IPerformanceWatch>()
                .ExternallyOwned();

            // 全局唯一的公共访问类
            builder.RegisterType<PerformanceMeasurerManager>()
                .As<IPerformanceMeasurerManager>()
                .SingleInstance();


            // Monitor
            builder.RegisterType<PerformanceMonitor>()
                .As<IPerformanceMonitor>()
                .SingleInstance();
        }
    }
}
