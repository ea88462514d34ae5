/*
 * Returns the model of one process version: a ProcessManager, resolved from the IoC resolver and
 * released when the method ends, looks up the process record. The XPDL document comes from the
 * memory cache, or on a miss from XPDL storage, and is then cached.
 */
using Abp.Dependency;
using Bpm.Workflow.Engine.Business.Manager;
using Bpm.Workflow.Engine.Storage;
using Bpm.Workflow.Engine.Utility;

namespace Bpm.Workflow.Engine.Xpdl
{
    public static class ProcessModelFactory
    {
        /// <summary>
        /// The model of a process version, parsed from its XML, which is cached after the first read.
        /// </summary>
        public static IProcessModel Create(string processGuid, string version, IIocResolver iocResolver)
        {
            using var processManager = iocResolver.ResolveAsDisposable<ProcessManager>();
            var process = processManager.Object.GetByVersion(processGuid, version, true);
            // The cache key is the guid and version of the record that was found, not the raw
            // arguments, so this read and the write below use the same key.
            var xmlDoc = MemoryCachedHelper.GetXpdlCache(process.ProcessGuid, process.Version);
            if (xmlDoc == null)
            {
                xmlDoc = XPDLStorageFactory.CreateXPDLStorage().Read(process);
                MemoryCachedHelper.SetXpdlCache(process.ProcessGuid, process.Version, xmlDoc);
            }
            return new ProcessModel(xmlDoc);
        }
    }
}
