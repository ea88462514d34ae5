/*
 * Both constructors only pass the message, and the inner exception when one is given, to
 * ApplicationException. They add no state of their own.
 */
using System;

namespace Bpm.Workflow.Engine.Common
{
    /// <summary>
    /// 当启动工作流程实例和运行流程实例发生错误时，返回的异常类。
    /// </summary>
    public class WorkflowException : ApplicationException
    {
        public WorkflowException(string message) : base(message)
        {
        }

        public WorkflowException(string message, Exception ex)
            : base(message, ex)
        {
        }
    }
}
