/*
 * Holds the shared state for links: subclasses supply opening, closing, sending and state, while
 * this base keeps byte counters and three events. Subclasses call the protected Raise helpers to
 * publish received data, log lines and client-list changes, and each helper swallows handler
 * exceptions.
 */
using System;
using System.Collections.Generic;

namespace CommStudio.Core
{
    /// <summary>链路抽象基类（事件与收发计数）。</summary>
    public abstract class LinkBase : ILink
    {
        /// <summary>
        /// Subclasses update _tx themselves; _rx grows only through RaiseReceived.
        /// </summary>
        protected long _tx, _rx;

        public abstract bool IsOpen { get; }
        public abstract string Describe { get; }
        public long TxBytes { get { return _tx; } }
        public long RxBytes { get { return _rx; } }

        /// <summary>
        /// Returns a fresh empty list on every call unless overridden.
        /// </summary>
        public virtual List<string> Remotes { get { return new List<string>(); } }

        public event EventHandler<LinkDataEventArgs> Received;
        public event EventHandler<LinkLogEventArgs> Logged;
        public event EventHandler<LinkClientsEventArgs> ClientsChanged;

        public abstract void Open();
        public abstract void Close();
        public abstract int Send(byte[] data, int offset, int count, string target);

        protected void RaiseReceived(byte[] data, string remote)
        {
            // Counting happens before any handler runs, so a failing handler still leaves the
            // bytes counted.
            _rx += data.Length;
            // The local copy keeps an unsubscribe between the null check and the call from causing
            // a null invocation.
            EventHandler<LinkDataEventArgs> h = Received;
            if (h != null) { try { h(this, new LinkDataEventArgs { Data = data, Remote = remote }); } catch { } }
        }
        protected void RaiseLog(string msg, bool isError)
        {
            EventHandler<LinkLogEventArgs> h = Logged;
            if (h != null) { try { h(this, new LinkLogEventArgs { Message = msg, IsError = isError }); } catch { } }
        }
        protected void RaiseClients(List<string> list)
        {
            EventHandler<LinkClientsEventArgs> h = ClientsChanged;
            if (h != null) { try { h(this, new LinkClientsEventArgs { Clients = list }); } catch { } }
        }

        /// <summary>
        /// Any exception from Thread.Sleep, such as an interruption, is discarded.
        /// </summary>
        protected static void Sleep(int ms) { try { System.Threading.Thread.Sleep(ms); } catch { } }
    }
}
