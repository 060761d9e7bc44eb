/*
 * Holds the caller's four delegates for error codes, send progress, receive progress and response
 * data, and forwards each Execute call to the matching delegate with its arguments unchanged. The
 * delegates are fixed at construction. Every Execute method calls its delegate without a null
 * check, so all four must be supplied.
 */
using System;

namespace Com.Zenvalor.Phoebe.NetLink
{
    /// <summary>
    /// 回调对象，将协议栈的状态交给调用者给出的委托
    /// </summary>
    public class Callback
    {
        /// <summary>
        /// 错误码委托
        /// </summary>
        public delegate void ErrorDelegate(Guid clGuid, ErrorCode errorCode, RequestData clRequestData);
        /// <summary>
        /// 发送进度委托
        /// </summary>
        public delegate void SendDelegate(Guid clGuid, long lDataHasSend, long lDataTotal);
        /// <summary>
        /// 接收进度委托
        /// </summary>
        public delegate void RevDelegate(Guid clGuid, long lDataHasRev, long lDataTotal);
        /// <summary>
        /// 应答数据委托
        /// </summary>
        public delegate void ResponseDelegate(Guid clGuid, ResponseData clResponseData);

        /// <summary>
        /// Each field is assigned only in the constructor, and null stays there unless the caller
        /// passes a delegate.
        /// </summary>
        private ErrorDelegate m_clErrorDelegate = null;
        private SendDelegate m_clSendDelegate = null;
        private RevDelegate m_clRevDelegate = null;
        private ResponseDelegate m_clResponseDelegate = null;

        /// <summary>
        /// 以调用者给出的错误码、发送进度、接收进度和应答数据委托构造
        /// </summary>
        public Callback(ErrorDelegate clErrorDelegate, SendDelegate clSendDelegate, RevDelegate clRevDelegate, ResponseDelegate clResponseDelegate)
        {
            m_clErrorDelegate = clErrorDelegate;
            m_clSendDelegate = clSendDelegate;
            m_clRevDelegate = clRevDelegate;
            m_clResponseDelegate = clResponseDelegate;
        }

        /// <summary>
        /// 返回错误码
        /// </summary>
        public void ExecuteErrorDelegate(Guid clGuid, ErrorCode errorCode, RequestData clRequestData)
        {
            // A null error delegate throws NullReferenceException here; the other Execute methods
            // behave the same way.
            m_clErrorDelegate(clGuid, errorCode, clRequestData);
        }

        /// <summary>
        /// 返回发送进度
        /// </summary>
        public void ExecuteSendDelegate(Guid clGuid, long lDataHasSend, long lDataTotal)
        {
            m_clSendDelegate(clGuid, lDataHasSend, lDataTotal);
        }

        /// <summary>
        /// 返回接收进度
        /// </summary>
        public void ExecuteRevDelegate(Guid clGuid, long lDataHasRev, long lDataTotal)
        {
            m_clRevDelegate(clGuid, lDataHasRev, lDataTotal);
        }

        /// <summary>
        /// 返回应答数据
        /// </summary>
        public void ExecuteResponseDelegate(Guid clGuid, ResponseData clResponseData)
        {
            m_clResponseDelegate(clGuid, clResponseData);
        }
    }
}
