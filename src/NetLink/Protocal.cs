/*
 * Declares two abstract operations for subclasses to implement: proxy setup and a transport call
 * taking a Guid, request data and a callback.
 */
using System;

namespace Com.Zenvalor.Phoebe.NetLink {
    public abstract class Protocal {

        public abstract void SetProxy();//代理

        public abstract void Transport(Guid clGuid, RequestData clRequestData, Callback clCallback);

    }

}
