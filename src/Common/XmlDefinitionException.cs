/*
 * Raised when XML format checks fail. Both constructors pass the message, and the inner exception
 * when one is given, to ApplicationException.
 */
using System;

namespace Bpm.Workflow.Engine.Common
{
    /// <summary>
    /// 当操作验证XML格式合法性时，返回的异常类。
    /// </summary>
    public class XmlDefinitionException : ApplicationException
    {
        public XmlDefinitionException(string message)
            : base(message)
        {
        }

        public XmlDefinitionException(string message, Exception ex)
            : base(message, ex)
        {
        }
    }
}
