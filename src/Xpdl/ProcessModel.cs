/*
 * Parses a BPMN 2.0 document into flat lists of activities and sequence flows, and answers routing
 * questions over them. The constructor visits every descendant of the first process element once:
 * sequenceFlow elements become TransitionEntity items and recognised node elements become
 * ActivityEntity items. Contents of sub-processes land in the same lists and are tied to their
 * container through ParentGuid. Lookups search these lists by guid, SelectTransitions picks
 * outgoing flows by gateway type, and Evaluate compiles flow conditions with
 * System.Linq.Dynamic.Core. GetNextActivityTree combines these to find the tasks and end events a
 * step leads to.
 */
using System.Linq.Dynamic.Core;
using System.Linq.Dynamic.Core.Exceptions;
using System.Linq.Expressions;
using System.Xml;
using System.Xml.Linq;
using Bpm.Workflow.Engine.Common;
using Bpm.Workflow.Engine.Xpdl.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Bpm.Workflow.Engine.Xpdl
{
    /// <summary>
    /// A process definition read from BPMN 2.0 XML. Attributes that BPMN has no name for (codes,
    /// service settings, performers) are in the namespace <see cref="ExtensionNamespace"/>.
    /// </summary>
    public class ProcessModel : IProcessModel
    {
        public const string ExtensionNamespace = "urn:bpm:workflow";

        /// <summary>
        /// XNamespace converts implicitly from the string, so Ext + "code" names the attribute code
        /// in the extension namespace, while standard attributes such as id are read without a
        /// namespace.
        /// </summary>
        private static readonly XNamespace Ext = ExtensionNamespace;

        /// <summary>
        /// Both lists are filled once by the constructor, in document order; lookups take the first
        /// match, so an earlier element wins when ids repeat.
        /// </summary>
        public IList<ActivityEntity> Activities { get; } = new List<ActivityEntity>();

        public IList<TransitionEntity> Transitions { get; } = new List<TransitionEntity>();

        public ProcessModel(XmlDocument xmlDoc)
        {
            // The match is on local name only, so the process element is found whatever namespace
            // or prefix the document uses; only the first one is read. XmlNodeReader feeds the
            // XmlDocument into LINQ to XML.
            var process = XDocument.Load(new XmlNodeReader(xmlDoc)).Descendants().FirstOrDefault(e => e.Name.LocalName == "process")
                ?? throw new XmlDefinitionException("The definition has no process element.");
            // Descendants recurses, so elements inside a subProcess are visited too; the
            // subProcess element itself becomes an activity as well. Other elements, such as
            // extensionElements or conditionExpression, map to Unknown and are skipped.
            foreach (var element in process.Descendants())
            {
                var activityType = ToActivityType(element.Name.LocalName, out var gatewayType);
                if (element.Name.LocalName == "sequenceFlow")
                {
                    // Condition is the trimmed text of the conditionExpression child, or null when
                    // there is none, which makes this a default flow for SelectTransitions.
                    Transitions.Add(new TransitionEntity
                    {
                        TransitionGuid = (string)element.Attribute("id"),
                        FromActivityGuid = (string)element.Attribute("sourceRef"),
                        ToActivityGuid = (string)element.Attribute("targetRef"),
                        Condition = element.Elements().FirstOrDefault(c => c.Name.LocalName == "conditionExpression")?.Value.Trim()
                    });
                }
                else if (activityType != ActivityType.Unknown)
                {
                    Activities.Add(ReadActivity(element, activityType, gatewayType));
                }
            }
        }

        /// <summary>
        /// Only the three gateway names set gatewayType; every other name leaves it as None. Both
        /// task and userTask map to Task, and any name not listed here maps to Unknown.
        /// </summary>
        private static ActivityType ToActivityType(string localName, out GatewayType gatewayType)
        {
            gatewayType = GatewayType.None;
            switch (localName)
            {
                case "exclusiveGateway":
                    gatewayType = GatewayType.Exclusive;
                    return ActivityType.GatewayNode;
                case "parallelGateway":
                    gatewayType = GatewayType.Parallel;
                    return ActivityType.GatewayNode;
                case "inclusiveGateway":
                    gatewayType = GatewayType.Inclusive;
                    return ActivityType.GatewayNode;
                case "startEvent":
                    return ActivityType.StartNode;
                case "endEvent":
                    return ActivityType.EndNode;
                case "task":
                case "userTask":
                    return ActivityType.Task;
                case "serviceTask":
                    return ActivityType.ServiceNode;
                case "subProcess":
                    return ActivityType.SubProcess;
                default:
                    return ActivityType.Unknown;
            }
        }

        /// <summary>
        /// Casting a missing attribute to string gives null. ParentGuid is the id of the nearest
        /// enclosing subProcess, or null at the top level. A receiverType that is absent or not a
        /// member name of the enum falls back to Default.
        /// </summary>
        private static ActivityEntity ReadActivity(XElement element, ActivityType activityType, GatewayType gatewayType)
        {
            var activity = new ActivityEntity
            {
                ActivityGuid = (string)element.Attribute("id"),
                ActivityName = (string)element.Attribute("name"),
                ActivityCode = (string)element.Attribute(Ext + "code"),
                ActivityType = activityType,
                GatewayType = gatewayType,
                ParentGuid = (string)element.Ancestors().FirstOrDefault(a => a.Name.LocalName == "subProcess")?.Attribute("id"),
                ReceiverType = Enum.TryParse<ReceiverType>((string)element.Attribute(Ext + "receiverType"), out var receiverType) ? receiverType : ReceiverType.Default
            };
            // Performers are read from ext:performer elements anywhere under the node's own
            // extensionElements. The (long) cast throws when id is missing or not a number, and
            // that failure stops the whole parse.
            var performers = element.Elements().Where(e => e.Name.LocalName == "extensionElements").Descendants(Ext + "performer");
            foreach (var performer in performers)
            {
                activity.Performers.Add(new PerformerXml
                {
                    Type = (string)performer.Attribute("type"),
                    Id = (long)performer.Attribute("id"),
                    Name = (string)performer.Attribute("name")
                });
            }
            // Only service tasks get a ServiceEntity; on every other node it stays null. A missing
            // crudOperation means Select, and the parse ignores case, so "update" gives Update,
            // while an unknown value throws.
            if (activityType == ActivityType.ServiceNode)
            {
                activity.ServiceEntity = new ServiceEntity
                {
                    ResourceKey = (string)element.Attribute(Ext + "resourceKey"),
                    CrudOperation = Enum.Parse<CrudOperation>((string)element.Attribute(Ext + "crudOperation") ?? nameof(CrudOperation.Select), true),
                    Where = (string)element.Attribute(Ext + "where"),
                    SetValues = (string)element.Attribute(Ext + "setValues")
                };
            }
            return activity;
        }

        /// <summary>
        /// A linear search that returns null when no activity has the guid.
        /// </summary>
        public ActivityEntity GetActivity(string activityGuid)
        {
            return Activities.FirstOrDefault(a => a.ActivityGuid == activityGuid);
        }

        /// <summary>
        /// The default null matches the top-level start event, because top-level activities have a
        /// null ParentGuid.
        /// </summary>
        public ActivityEntity GetStartActivity(string subProcessGuid = null)
        {
            return Activities.FirstOrDefault(a => a.ActivityType == ActivityType.StartNode && a.ParentGuid == subProcessGuid);
        }

        /// <summary>
        /// Only a top-level end event counts; end events inside sub-processes are passed over.
        /// </summary>
        public ActivityEntity GetEndActivity()
        {
            return Activities.FirstOrDefault(a => a.ActivityType == ActivityType.EndNode && a.ParentGuid == null);
        }

        /// <summary>
        /// Walks from the top-level start event along each node's first outgoing flow until it
        /// reaches a Task, entering each sub-process at its own start event. Gateways are passed
        /// along their first flow, and conditions are not checked. The visited set makes a cycle
        /// without any task return null instead of looping forever, and a node with no outgoing
        /// flow also ends the walk with null.
        /// </summary>
        public ActivityEntity GetFirstActivity()
        {
            var visited = new HashSet<string>();
            var activity = GetStartActivity();
            while (activity != null && visited.Add(activity.ActivityGuid))
            {
                if (activity.ActivityType == ActivityType.Task) return activity;
                activity = activity.ActivityType == ActivityType.SubProcess
                    ? GetStartActivity(activity.ActivityGuid)
                    : GetNextActivity(activity.ActivityGuid);
            }
            return null;
        }

        /// <summary>
        /// Takes the first flow in document order and ignores both conditions and gateway type.
        /// Returns null when there is no outgoing flow or its target is not a known activity.
        /// </summary>
        public ActivityEntity GetNextActivity(string activityGuid)
        {
            var transition = GetForwardTransitionList(activityGuid).FirstOrDefault();
            return transition == null ? null : GetActivity(transition.ToActivityGuid);
        }

        public IList<ActivityEntity> GetTaskActivityList()
        {
            // Keeps top-level tasks only, leaving out tasks inside sub-processes.
            return Activities.Where(a => a.ActivityType == ActivityType.Task && a.ParentGuid == null).ToList();
        }

        public IList<ActivityEntity> GetAllTaskActivityList()
        {
            return Activities.Where(a => a.ActivityType == ActivityType.Task).ToList();
        }

        public IList<TransitionEntity> GetForwardTransitionList(string activityGuid)
        {
            return Transitions.Where(t => t.FromActivityGuid == activityGuid).ToList();
        }

        public IList<TransitionEntity> GetBackwardTransitionList(string activityGuid)
        {
            return Transitions.Where(t => t.ToActivityGuid == activityGuid).ToList();
        }

        /// <summary>
        /// An exclusive gateway takes the first flow whose condition holds, else its default flow
        /// (one without condition); a parallel gateway takes all flows; an inclusive gateway and any
        /// other node take every flow whose condition holds, else the default flows.
        /// </summary>
        public IList<TransitionEntity> SelectTransitions(ActivityEntity activity, IDictionary<string, string> conditions)
        {
            var transitions = GetForwardTransitionList(activity.ActivityGuid);
            // A parallel gateway returns every outgoing flow without evaluating any condition.
            if (activity.GatewayType == GatewayType.Parallel) return transitions;
            // Only flows with a non-blank condition are evaluated, and a condition that fails to
            // parse counts as false.
            var holding = transitions.Where(t => !string.IsNullOrWhiteSpace(t.Condition) && Evaluate(t.Condition, conditions)).ToList();
            var defaults = transitions.Where(t => string.IsNullOrWhiteSpace(t.Condition)).ToList();
            if (activity.GatewayType == GatewayType.Exclusive)
            {
                // Holding flows come first, so a true condition beats the default. Example: flows
                // A (amount > 1000), B (amount > 500) and C (no condition), with amount "800":
                // holding is [B], so B is taken. With "100", holding is empty and C is taken. With
                // no default flow, the result is empty.
                return holding.Concat(defaults).Take(1).ToList();
            }
            // An inclusive gateway with at least one holding flow returns only those flows.
            // Otherwise, it and every other node type return the holding flows plus all default
            // flows. So a task with a single flow that has no condition always follows that flow.
            return activity.GatewayType == GatewayType.Inclusive && holding.Count > 0 ? holding : holding.Concat(defaults).ToList();
        }

        /// <summary>
        /// The task and end nodes reached from the activity, passing through gateways, service tasks
        /// and sub-process boundaries.
        /// </summary>
        public NextActivityTree GetNextActivityTree(string activityGuid, long? taskId, IDictionary<string, string> conditions)
        {
            var tree = new NextActivityTree();
            // A fresh visited set is made for each call and shared down the recursion, so each
            // activity is expanded at most once, which ends cycles.
            CollectNextSteps(GetActivity(activityGuid), conditions, tree.StepList, new HashSet<string>());
            return tree;
        }

        /// <summary>
        /// A depth-first walk that stops at tasks and at top-level end events and expands
        /// everything else. An end event inside a sub-process continues with the flows leaving the
        /// sub-process node, a sub-process target is entered at its start event, and gateways and
        /// service tasks are expanded through their own SelectTransitions. Example: T1 leads to an
        /// exclusive gateway G with flows to T2 (approved == true) and to End (no condition). With
        /// approved "true" the steps are [T2]; with "false" they are [End].
        /// </summary>
        private void CollectNextSteps(ActivityEntity from, IDictionary<string, string> conditions, IList<NodeView> steps, HashSet<string> visited)
        {
            // A null activity covers a missing target or a missing parent; an activity already
            // visited is not expanded again.
            if (from == null || !visited.Add(from.ActivityGuid)) return;
            foreach (var transition in SelectTransitions(from, conditions))
            {
                var to = GetActivity(transition.ToActivityGuid);
                if (to == null) continue;
                if (to.ActivityType == ActivityType.Task || (to.ActivityType == ActivityType.EndNode && to.ParentGuid == null))
                {
                    // Steps are de-duplicated by guid, so a task reached by two branches is listed
                    // once.
                    if (steps.All(s => s.ActivityGuid != to.ActivityGuid)) steps.Add(ToNodeView(to));
                }
                else if (to.ActivityType == ActivityType.EndNode)
                {
                    CollectNextSteps(GetActivity(to.ParentGuid), conditions, steps, visited);
                }
                else if (to.ActivityType == ActivityType.SubProcess)
                {
                    CollectNextSteps(GetStartActivity(to.ActivityGuid), conditions, steps, visited);
                }
                else
                {
                    CollectNextSteps(to, conditions, steps, visited);
                }
            }
        }

        public static NodeView ToNodeView(ActivityEntity activity)
        {
            return new NodeView
            {
                ActivityGuid = activity.ActivityGuid,
                ActivityName = activity.ActivityName,
                ActivityCode = activity.ActivityCode,
                ActivityType = activity.ActivityType,
                Performers = activity.Performers,
                ReceiverType = activity.ReceiverType
            };
        }

        public IList<PerformerXml> GetActivityPerformers(string activityGuid)
        {
            // An unknown guid gives a new empty list rather than null.
            return GetActivity(activityGuid)?.Performers ?? new List<PerformerXml>();
        }

        public IList<PerformerXml> GetPerformers()
        {
            // Gathers the performers of every activity and keeps the first of each Type and Id
            // pair, so a performer used on several nodes appears once, with the Name from its
            // first occurrence.
            return Activities.SelectMany(a => a.Performers)
                .GroupBy(p => new { p.Type, p.Id })
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// Evaluates a condition such as <c>amount &gt; 1000 &amp;&amp; dept == "HR"</c> over the
        /// conditions, whose values are JSON text. A condition that names an unknown variable, or
        /// does not parse, does not hold.
        /// </summary>
        public static bool Evaluate(string expression, IDictionary<string, string> conditions)
        {
            var parameters = new List<ParameterExpression>();
            var values = new List<object>();
            // Each variable becomes a typed lambda parameter whose type comes from its parsed
            // value. Example: {"amount": "1500", "dept": "\"HR\""} gives a long amount and a
            // string dept, so amount > 1000 && dept == "HR" holds.
            foreach (var condition in conditions ?? new Dictionary<string, string>())
            {
                // Keys that are not identifiers, such as "order-no", are skipped because they
                // cannot be parameter names; an expression that uses such a key then fails to
                // parse and yields false.
                if (!System.Text.RegularExpressions.Regex.IsMatch(condition.Key, @"^[A-Za-z_]\w*$")) continue;
                var value = ToValue(condition.Value);
                // A null value has no runtime type, so its parameter is typed as object.
                parameters.Add(Expression.Parameter(value?.GetType() ?? typeof(object), condition.Key));
                values.Add(value);
            }
            try
            {
                // Identifiers in the expression bind to these parameters by name, and the expected
                // result type is bool.
                var lambda = DynamicExpressionParser.ParseLambda(parameters.ToArray(), typeof(bool), expression);
                // The expression is compiled anew on every call; DynamicInvoke passes the values
                // in the same order as the parameters were added.
                var result = lambda.Compile().DynamicInvoke(values.ToArray());
                return result is bool && (bool)result;
            }
            catch (ParseException)
            {
                // Only parse errors and InvalidOperationException are turned into false; any other
                // exception leaves the method.
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Turns JSON text into a CLR value: integers become long, other numbers double, booleans
        /// bool, strings their unquoted text, and JSON null becomes null. Arrays, objects and text
        /// that is not valid JSON, such as an unquoted word, are kept as the raw string.
        /// </summary>
        private static object ToValue(string json)
        {
            if (json == null) return null;
            try
            {
                var token = JToken.Parse(json);
                switch (token.Type)
                {
                    case JTokenType.Integer:
                        return token.Value<long>();
                    case JTokenType.Float:
                        return token.Value<double>();
                    case JTokenType.Boolean:
                        return token.Value<bool>();
                    case JTokenType.String:
                        return token.Value<string>();
                    case JTokenType.Null:
                        return null;
                    default:
                        return json;
                }
            }
            catch (JsonReaderException)
            {
                return json;
            }
        }
    }
}
