using Bpm.Workflow.Engine.Delegate;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Bpm.Workflow.Engine.Common
{
    /// <summary>
    /// 业务流程引擎处理参数
    /// </summary>
    public class MessageWfAppRunner
    {
        /// <summary>
        /// 流程应用名称
        /// </summary>
        public string AppName { get; set; }
        /// <summary>
        /// 应用系统内流程实例Id（关联业务实例），当启动流程时，AppInstanceId为初值0或-1
        /// </summary>
        public long AppInstanceId { get; set; }
        /// <summary>
        /// 应用系统内流程实例编码
        /// </summary>
        public string AppInstanceCode { get; set; }
        /// <summary>
        /// 父流程的流程实例Id
        /// </summary>
        public long? ParentProcessInstanceId { get; set; }
        /// <summary>
        /// 父流程节点的Guid
        /// </summary>
        public string ParentProcessGuid { get; set; }
        /// <summary>
        /// 当前流程Guid
        /// </summary>
        public string ProcessGuid { get; set; }

        /// <summary>
        /// 当前流程Code
        /// </summary>
        public string ProcessCode { get; set; }

        /// <summary>
        /// 关联任务Id  
        /// </summary>
        public long? TaskId { get; set; }
        /// <summary>
        /// 租户ID
        /// </summary>
        public int? TenantId { get; set; }
        /// <summary>
        /// 用户Id
        /// </summary>
        public long UserId { get; set; }
        /// <summary>
        /// 被记录的前驱用户Id
        /// </summary>
        public long? SenderUserId { get; set; }
        /// <summary>
        /// 被记录的前驱用户名
        /// </summary>
        public string SenderUserName { get; set; }
        /// <summary>
        /// 用户名
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// 驳回原因
        /// </summary>
        public string SendBackReason { get; set; }

        //自由流程中用到的属性
        /// <summary>
        /// 任务是否逾期
        /// </summary>
        public string TaskOverdue { get; set; }

        /// <summary>
        /// 发票是否缴纳
        /// </summary>
        public string PaidInvoice { get; set; }

        /// <summary>
        /// 流程是否逾期
        /// </summary>
        public DateTime? ProcessOverdue { get; set; }

        /// <summary>
        /// 引擎返回的判断条件值（流程的下个转移或者下个节点需要依此条件做路由）
        /// </summary>
        private readonly IDictionary<string, JToken> conditions = new Dictionary<string, JToken>();

        /// <summary>
        /// 引擎返回的判断条件值（流程的下个转移或者下个节点需要依此条件做路由）
        /// </summary>
        public IDictionary<string, JToken> Conditions => conditions;

        /// <summary>
        /// 设置条件
        /// </summary>
        /// <param name="source">条件字典</param>
        /// <param name="clearFirst">是否首先删除所有现有条件</param>
        public void SetConditions(IDictionary<string, JToken> source, bool clearFirst = true)
        {
            // With clearFirst true, the default, the call replaces all conditions. With false it
            // merges, and matching keys are overwritten.
            if (clearFirst) conditions.Clear();

            // Clearing runs before this null check, so SetConditions(null) with clearFirst true
            // empties the conditions.
            if (source is null) return;

            // Entries are copied into the existing dictionary. The Conditions reference callers
            // already hold stays the same object and shows the new values.
            foreach (var iter in source)
            {
                // A null value is stored as a JSON null token, so every key in source is kept and
                // readers never get a C# null.
                conditions[iter.Key] = iter.Value ?? JValue.CreateNull();
            }
        }

        /// <summary>
        /// WEB前端添加的动态表单条件字段
        /// </summary>
        private readonly IDictionary<string, string> dynamicVariables = new Dictionary<string, string>();

        /// <summary>
        /// WEB前端添加的动态表单条件属性
        /// </summary>
        public IDictionary<string, string> DynamicVariables => dynamicVariables;

        /// <summary>
        /// 前端节点控件参数设置信息
        /// </summary>
        public ControlParameterSheet ControlParameterSheet { get; set; }
        /// <summary>
        /// 设置下个节点处理人。 key=节点Id， value=处理人集合
        /// </summary>
        public IDictionary<string, PerformerList> NextActivityPerformers { get; set; }
        /// <summary>
        /// 是否是全局工单
        /// </summary>
        public bool IsGlobal { get; set; } = false;
        /// <summary>
        /// 当前实例流程版本
        /// </summary>
        public int Version { get; set; } = 0;
        /// <summary>
        /// 下一个节点处理人获取类型
        /// </summary>
        public NextPerformerIntType NextPerformerType { get; set; }
        /// <summary>
        /// 来自其他引擎的请求消息
        /// </summary>
        public string MessageTopic { get; set; }
        /// <summary>
        /// 移交flowable的定义流程（只保存流程，不启动）
        /// </summary>
        public int? FileProcessId { get; set; }

        /// <summary>
        /// 代理事件队列
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        internal DelegateEventList DelegateEventList = new DelegateEventList();
    }
}
