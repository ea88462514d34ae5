/*
 * ABP module that loads after BpmCoreModule. Before initialization it gives two named caches a
 * one-day sliding expiry. During initialization it registers the executing assembly's types with
 * the IoC container by convention.
 */
using System;
using Abp.Modules;
using Abp.Reflection.Extensions;
using System.Reflection;

namespace Bpm.Workflow.Engine
{
    [DependsOn(typeof(BpmCoreModule))]
    public class BpmWorkflowEngineApplicationModule : AbpModule
    {
        public override void PreInitialize()
        {
            // Sliding expiry: an entry is dropped after one day without access, and each read
            // restarts that day.
            Configuration.Caching.Configure("ProcessEntityCache", cache =>
                cache.DefaultSlidingExpireTime = TimeSpan.FromDays(1)
            );

            Configuration.Caching.Configure("XmlProcessDefinitionCache", cache =>
                cache.DefaultSlidingExpireTime = TimeSpan.FromDays(1)
            );
        }

        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(Assembly.GetExecutingAssembly());
        }
    }
}
