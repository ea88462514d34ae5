/*
 * Caches parsed process definitions in a named ABP cache, which is resolved from the IoC container
 * on every access, under keys of the form guid@version. A read returns null when the entry is
 * missing or is not an XmlDocument.
 */
using System.Xml;
using Abp.Dependency;
using Abp.Runtime.Caching;

namespace Bpm.Workflow.Engine.Utility
{
    /// <summary>
    /// Parsed process definitions in the "XmlProcessDefinitionCache", by process guid and version.
    /// </summary>
    public static class MemoryCachedHelper
    {
        public const string XpdlCacheName = "XmlProcessDefinitionCache";

        private static ICache XpdlCache => IocManager.Instance.Resolve<ICacheManager>().GetCache(XpdlCacheName);

        private static string Key(string processGuid, string version)
        {
            // Example: guid "abc" with version "2" gives "abc@2"; a null version gives "abc@",
            // because interpolation turns null into empty text.
            return $"{processGuid}@{version}";
        }

        public static XmlDocument GetXpdlCache(string processGuid, string version)
        {
            return XpdlCache.GetOrDefault(Key(processGuid, version)) as XmlDocument;
        }

        public static void SetXpdlCache(string processGuid, string version, XmlDocument xmlDoc)
        {
            XpdlCache.Set(Key(processGuid, version), xmlDoc);
        }

        public static void TryUpdate(string processGuid, string version, XmlDocument xmlDoc)
        {
            // An entry that already exists is removed before the new document is set under the
            // same key.
            if (GetXpdlCache(processGuid, version) != null) XpdlCache.Remove(Key(processGuid, version));
            XpdlCache.Set(Key(processGuid, version), xmlDoc);
        }
    }
}
