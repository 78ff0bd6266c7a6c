/*
 * Keeps a process-wide list of connected socket clients, one entry per resource Guid. Each entry
 * has its own wire parse state, so partially received messages build up separately for each
 * connection. Open adds an entry, GetClientInfoByResource finds one, and Close removes it; every
 * access to the shared list goes through SyncRoot.
 */
using System;
using System.Collections.Generic;
using xEngine;
using xEngine.Framework;
using xEngine.Connector.ServerSocket;

namespace QueryServer
{
    public class xClientInfo
    {
        private readonly Logger m_log;

        public readonly Guid m_clientGuid = Guid.Empty;
        public Guid gGuid = Guid.Empty;
        public String name = String.Empty;
        /// <summary>
        /// Collects a client's incoming bytes across calls until a complete message can be parsed.
        /// </summary>
        public xWireParseState m_ps = new xWireParseState();

        public xClientInfo(Guid resource_, Logger log = null)
        {
            m_clientGuid = resource_;
            m_log = log;
        }
    }

    public static class xClientDS
    {
        public static readonly object SyncRoot = new object();
        public static List<xClientInfo> m_clients = new List<xClientInfo>();

        /// <summary>
        /// Gets the Client info by Resource Guid. Returns null if resource is not found
        /// </summary>
        public static xClientInfo GetClientInfoByResource(Guid resource_)
        {
            lock (SyncRoot)
            {
                // Find returns the first match or null, so if the same Guid was opened twice only
                // the earliest entry is seen.
                return m_clients.Find(
                itm => itm.m_clientGuid == resource_);
                
            }
            
        }

        public static void Open(Guid resource_, Logger log_ = null)
        {
            lock (SyncRoot)
            {
                m_clients.Add(new xClientInfo(resource_, log_));
            }
        }

        public static void Close(Guid resource_)
        {
            xClientInfo client = GetClientInfoByResource(resource_);
            if (client != null)
            {
                lock (SyncRoot)
                {
                    m_clients.Remove(client);
                    
                }
            }
        }

    }
}
