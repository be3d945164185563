/*
 * In-process stand-in for the statistics services gateway client and the gateway service behind
 * it; the real client cannot be had here. It keeps one session and a queue of event texts in
 * memory, answers in the JSON and plain-text forms the view model reads, and raises the
 * asynchronous replies from thread-pool threads. Only the members the project calls are here.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Five9CommonLib
{
    public class Five9ServicesGateway
    {
        public enum StatisticType
        {
            ACD_STATUS,
            AGENT_STATE,
            AGENT_STATISTICS,
            CAMPAIGN_STATE,
            AUTODIAL_CAMPAIGN_STATISTICS,
            INBOUND_CAMPAIGN_STATISTICS,
            OUTBOUND_CAMPAIGN_STATISTICS,
            OUTBOUND_CAMPAIGN_MANAGER
        }

        public class Five9WSEventArgs : EventArgs
        {
            public Five9WSEventArgs(object data)
            {
                Data = data;
            }

            public object Data { get; private set; }
        }

        public event EventHandler<Five9WSEventArgs> Registered;
        public event EventHandler<Five9WSEventArgs> Unregistered;
        public event EventHandler<Five9WSEventArgs> VersionReceived;
        public event EventHandler<Five9WSEventArgs> EventReceived;

        private readonly object _lock = new object();
        private readonly Queue<string> _events = new Queue<string>();
        private string _sessionId;

        public Five9ServicesGateway(Uri uri)
        {
            BaseUri = uri;
        }

        public Uri BaseUri { get; private set; }

        /// <summary>
        /// Opens a session and answers {"SessionId": ...}, or {"Exception": ...} when a field is
        /// missing; Registered carries the same text before it is returned.
        /// </summary>
        public string Register(string domain, string username, string password)
        {
            string result;
            if (string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                result = "{\"Exception\": \"Domain, username and password are required\"}";
            }
            else
            {
                lock (_lock)
                {
                    _sessionId = Guid.NewGuid().ToString("N");
                    result = "{\"SessionId\": \"" + _sessionId + "\"}";
                }
            }
            Raise(Registered, result);
            return result;
        }

        public void RegisterAsync(string domain, string username, string password)
        {
            ThreadPool.QueueUserWorkItem(state => Register(domain, username, password));
        }

        public string Version()
        {
            return typeof(Five9ServicesGateway).Assembly.GetName().Version.ToString();
        }

        public void VersionAsync()
        {
            ThreadPool.QueueUserWorkItem(state => Raise(VersionReceived, Version()));
        }

        public void Unregister()
        {
            lock (_lock)
            {
                _sessionId = null;
            }
            Raise(Unregistered, null);
        }

        public void UnregisterAsync()
        {
            ThreadPool.QueueUserWorkItem(state => Unregister());
        }

        /// <summary>
        /// Answers one poll through EventReceived: the oldest queued event text, "Queue Empty", or
        /// an unknown-session exception when no session is open.
        /// </summary>
        public void GetEventsAsync()
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                string reply;
                lock (_lock)
                {
                    if (_sessionId == null)
                    {
                        reply = "Exception: Unknown Session";
                    }
                    else if (_events.Count == 0)
                    {
                        reply = "Queue Empty";
                    }
                    else
                    {
                        reply = _events.Dequeue();
                    }
                }
                Raise(EventReceived, reply);
            });
        }

        public void Subscribe(StatisticType statType, string columnNames)
        {
            lock (_lock)
            {
                _events.Enqueue("Subscribed " + statType + ": " + columnNames);
            }
        }

        private void Raise(EventHandler<Five9WSEventArgs> handler, string data)
        {
            if (handler != null)
            {
                handler(this, new Five9WSEventArgs(data));
            }
        }
    }
}
