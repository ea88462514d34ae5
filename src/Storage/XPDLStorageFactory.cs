/*
 * Provides the storage that reads process definitions. The factory builds a DatabaseXPDLStorage
 * each time it is called, whose Read parses the XmlContent held on a Process row into an
 * XmlDocument and whose Save writes a document to a file path.
 */
using System.Xml;
using Bpm.Workflow.Engine.Business.Manager;
using Bpm.Workflow.Engine.Common;

namespace Bpm.Workflow.Engine.Storage
{
    public static class XPDLStorageFactory
    {
        public static IXPDLStorage CreateXPDLStorage()
        {
            return new DatabaseXPDLStorage();
        }
    }

    /// <summary>
    /// Reads a definition from its process row; saves a document to a file.
    /// </summary>
    public class DatabaseXPDLStorage : IXPDLStorage
    {
        public XmlDocument Read(Process entity)
        {
            // A null entity and blank content both raise WfXpdlException before any parsing; the
            // ?. operators keep the message from failing on a null entity.
            if (string.IsNullOrWhiteSpace(entity?.XmlContent))
            {
                throw new WfXpdlException($"Process {entity?.ProcessGuid} version {entity?.Version} has no XML definition.");
            }
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(entity.XmlContent);
            return xmlDoc;
        }

        public void Save(string filePath, XmlDocument xmlDoc)
        {
            xmlDoc.Save(filePath);
        }
    }
}
