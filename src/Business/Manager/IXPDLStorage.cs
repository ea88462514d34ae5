/*
 * Reads a Process into an XmlDocument; saves one to a file path.
 */
using System.Xml;

namespace Bpm.Workflow.Engine.Business.Manager;
public interface IXPDLStorage {
    XmlDocument Read(Process entity);

    void Save(string filePath, XmlDocument xmlDoc);
}
