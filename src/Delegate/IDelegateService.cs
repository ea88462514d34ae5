/*
 * Defines what externally compiled handler classes work with: an IExternable handler receives an
 * IDelegateService, which exposes the process and app instance identifiers, runner, task and
 * activity context, process variables, named JSON conditions, the document as a JObject and an IoC
 * resolver, while IExternalService is the bare entry point for automation classes.
 */
using System;
using System.Collections.Generic;
using Abp.Dependency;
using Newtonsoft.Json.Linq;
using Bpm.Flow.Web.Api;

namespace Bpm.Workflow.Engine.Delegate;
/// <summary>
/// 连接器自定义处理类型，典型场景例如：条件分支、自动化、消息连接器执行的自定义【动态编译】外置处理类需要实现的接口
/// </summary>
public interface IExternable {
    void Executable(IDelegateService delegateService);
}

/// <summary>
/// 操作指定的【自动化动态编译】外置类需要实现的业务处理接口
/// </summary>
public interface IExternalService {
    void Execute();
}

public interface IDelegateService {
    long ProcessInstanceId { get; set; }

    long AppInstanceId { get; set; }

    long? RunnerUserId { get; set; }

    int? RunnerTenantId { get; set; }
    /// <summary>
    /// 单据的稿纸所在的工作项目标识
    /// </summary>
    long? TaskId { get; set; }
    /// <summary>
    /// 单据的稿纸所在的工作步骤Guid
    /// <value>
    /// XPDL的原始Guid，不包含"Activity_"前缀
    /// </value>
    /// </summary>
    string ActivityGuid { get; set; }
    /// <summary>
    /// 单据的稿纸所在的工作流程Guid
    /// XPDL的原始Guid，不包含"TemporaryProcess_"前缀
    /// </summary>
    string ProcessGuid { get; set; }
    /// <summary>
    /// <value>
    /// 小数点表示大版本
    /// < / value >
    /// </summary>
    string ProcessVersion { get; set; }

    IIocResolver GetResolver();

    long GetProcessInstanceId();

    /// <summary>
    /// Lookup scoped to one ProcessVariableType; GetVariableThroughly takes only the name, with no
    /// type to narrow it.
    /// </summary>
    string GetVariable(ProcessVariableType variableType, string name);

    string GetVariableThroughly(string name);

    JToken GetCondition(string name);

    /// <summary>
    /// Conditions are keyed by name and read as JToken; the setters below take object, JArray or
    /// long values instead of a JToken.
    /// </summary>
    void SetCondition(string name, JToken value);

    void SetObjectCondition(string name, object value);

    void SetArrayCondition(string name, JArray value);

    void SetLongCondition(string name, long value);

    IDictionary<string, JToken> GetConditionKeyValuePairs();
    JObject GetDocument();

    T GetInstance<T>(long id) where T : class;
}
