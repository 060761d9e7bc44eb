/*
 * Turns the four Callback delegates into plain lists: error codes in the order reported, send and
 * receive progress as pairs of done and total, and the last ResponseData delivered. Every delegate
 * ignores the Guid. Run creates a new Recorder each time, so lists never mix runs.
 */
using System;
using System.Collections.Generic;

namespace Com.Zenvalor.Phoebe.NetLink.Tests
{
    /// <summary>
    /// 记录Callback收到的错误码、进度和应答
    /// </summary>
    public sealed class Recorder
    {
        public List<ErrorCode> Errors = new List<ErrorCode>();
        public List<long[]> Sends = new List<long[]>();
        public List<long[]> Revs = new List<long[]>();
        public ResponseData Response = null;
        public Callback Callback;

        public Recorder()
        {
            Callback = new Callback(
                (clGuid, errorCode, clRequestData) => Errors.Add(errorCode),
                (clGuid, lDataHasSend, lDataTotal) => Sends.Add(new long[] { lDataHasSend, lDataTotal }),
                (clGuid, lDataHasRev, lDataTotal) => Revs.Add(new long[] { lDataHasRev, lDataTotal }),
                (clGuid, clResponseData) => Response = clResponseData);
        }
    }
}
