/*
 * Declares a common contract for data links and the payloads of its three events: received bytes
 * with their remote and timestamp, log messages flagged as errors or not, and a client list
 * snapshot.
 */
using System;
using System.Collections.Generic;

namespace CommStudio.Core
{
    #region 事件参数

    public sealed class LinkDataEventArgs : EventArgs
    {
        /// <summary>
        /// Has no initializer, so it stays null until the raiser assigns it.
        /// </summary>
        public byte[] Data;
        public string Remote = "";
        /// <summary>
        /// Set to local time when the object is created, not necessarily when the bytes arrived.
        /// </summary>
        public DateTime Time = DateTime.Now;
    }

    public sealed class LinkLogEventArgs : EventArgs
    {
        public string Message = "";
        public bool IsError;
    }

    public sealed class LinkClientsEventArgs : EventArgs
    {
        /// <summary>
        /// Starts empty rather than null, so handlers can enumerate it directly.
        /// </summary>
        public List<string> Clients = new List<string>();
    }

    #endregion

    /// <summary>链路接口：串口 / TCP 客户端 / TCP 服务端 / UDP 统一的收发与事件。</summary>
    public interface ILink
    {
        bool IsOpen { get; }
        string Describe { get; }
        long TxBytes { get; }
        long RxBytes { get; }
        /// <summary>已连接的远端（TCP 服务端的客户端列表）。</summary>
        List<string> Remotes { get; }

        event EventHandler<LinkDataEventArgs> Received;
        event EventHandler<LinkLogEventArgs> Logged;
        event EventHandler<LinkClientsEventArgs> ClientsChanged;

        void Open();
        void Close();
        /// <summary>发送；target 为空走默认目标（服务端为全部客户端，UDP 为远端地址）。</summary>
        int Send(byte[] data, int offset, int count, string target);
    }
}
