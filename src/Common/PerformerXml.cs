/*
 * A plain holder for a performer entry's id, name and type.
 */
using System;

namespace Bpm.Workflow.Engine.Common
{
    public class PerformerXml
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
    }
}
