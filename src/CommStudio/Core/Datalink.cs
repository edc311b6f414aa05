using System;
using System.Collections.Generic;

namespace CommStudio.Core
{
    #region 事件参数

    public sealed class LinkDataEventArgs : EventArgs
    {
        public byte[] Data;
        public string Remote = "";
        public DateTime Time = DateTime.Now;
    }

    public sealed class LinkLogEventArgs : EventArgs
    {
        public string Message = "";
        public bool IsError;
    }

    public sealed class LinkClientsEventArgs : EventArgs
    {
        public List<string> Clients = new List<string>();
    }

    #endregion
}
