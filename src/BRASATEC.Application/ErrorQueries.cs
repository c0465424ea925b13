/*
 * ErrorQueryInfo wraps one message, and ErrorQueryList collects them. The list's format overload
 * builds the text with string.Format before wrapping it.
 */
using System.Collections.Generic;

namespace BRASATEC.Application
{
    public class ErrorQueryInfo
    {
        public string Message { get; private set; }

        public ErrorQueryInfo(string strMessage)
        {
            Message = strMessage;
        }

        public override string ToString()
        {
            return Message;
        }
    }

    public class ErrorQueryList : List<ErrorQueryInfo>
    {
        /// <summary>
        /// A plain string argument binds here with empty args, so braces in the text make
        /// string.Format throw a FormatException.
        /// </summary>
        public void Add(string strFormat, params object[] args)
        {
            Add(new ErrorQueryInfo(string.Format(strFormat, args)));
        }
    }

    /// <summary>
    /// An object that can report what is wrong with its settings.
    /// </summary>
    public interface ISupportErrorQueries
    {
        IEnumerable<ErrorQueryInfo> QueryErrors(object obj);
    }
}
