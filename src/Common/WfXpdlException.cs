/*
 * Raised when checks on XPDL definitions fail. Both constructors pass the message, and the inner
 * exception when one is given, to ApplicationException.
 */
using System;

namespace Bpm.Workflow.Engine.Common
{
    /// <summary>
    /// 当操作XPDL定义进行验证时，返回的异常类。
    /// </summary>
    public class WfXpdlException : ApplicationException
    {
        public WfXpdlException(string message)
            : base(message)
        {
        }

        public WfXpdlException(string message, Exception ex)
            : base(message, ex)
        {
        }
    }
}
