/*
 * Checks a process definition given as XML text and collects each problem as a message in a
 * ProcessValidateResult instead of throwing. If the text cannot be parsed into a ProcessModel,
 * that is the only error reported. Otherwise all structural checks run and add their messages, so
 * one definition can yield several errors. An empty Errors list means no check failed.
 */
using System.Xml;
using Bpm.Workflow.Engine.Common;
using Bpm.Workflow.Engine.Xpdl.Entity;

namespace Bpm.Workflow.Engine.Xpdl
{
    public static class ProcessValidator
    {
        /// <summary>
        /// Reports a definition without start or end, flows to or from unknown nodes, and nodes
        /// without an outgoing flow.
        /// </summary>
        public static ProcessValidateResult Validate(ProcessValidateEntity entity)
        {
            var result = new ProcessValidateResult();
            ProcessModel model;
            try
            {
                var xmlDoc = new XmlDocument();
                // A null content becomes an empty string, which LoadXml rejects with an
                // XmlException, so it is reported as unreadable rather than causing a
                // NullReferenceException.
                xmlDoc.LoadXml(entity.XmlContent ?? string.Empty);
                model = new ProcessModel(xmlDoc);
            }
            catch (Exception ex) when (ex is XmlException || ex is XmlDefinitionException || ex is FormatException || ex is ArgumentException)
            {
                result.Errors.Add("The definition cannot be read: " + ex.Message);
                return result;
            }
            if (model.GetStartActivity() == null) result.Errors.Add("The process has no start event.");
            if (model.GetEndActivity() == null) result.Errors.Add("The process has no end event.");
            foreach (var transition in model.Transitions)
            {
                if (model.GetActivity(transition.FromActivityGuid) == null)
                    result.Errors.Add($"Flow {transition.TransitionGuid} leaves the unknown node {transition.FromActivityGuid}.");
                if (model.GetActivity(transition.ToActivityGuid) == null)
                    result.Errors.Add($"Flow {transition.TransitionGuid} leads to the unknown node {transition.ToActivityGuid}.");
            }
            // End nodes are the only nodes allowed to have no outgoing flow.
            foreach (var activity in model.Activities.Where(a => a.ActivityType != ActivityType.EndNode))
            {
                if (model.GetForwardTransitionList(activity.ActivityGuid).Count == 0)
                    result.Errors.Add($"Node {activity.ActivityGuid} has no outgoing flow.");
            }
            return result;
        }
    }
}
