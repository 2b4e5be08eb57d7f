/*
 * The queue that every MCMessage.Send goes through. AddToQueue may be called from any thread. A
 * background loop posts each batch to the main thread, where the requests that are due are sent in
 * priority order (High, then Medium, then Low, each in the order queued) by calling their
 * SendRequest. A request's minDelay holds it back at least that many seconds, and its
 * ShouldSendRequestCallback is asked just before sending: false drops it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CompanionApp
{
    public class MCRequestHandler
    {
        public delegate bool ShouldSendRequestCallback();

        private class QueuedRequest
        {
            public MCMessage Request;
            public MCRequestPriority Priority;
            public DateTime SendAfter;
            public ShouldSendRequestCallback Callback;
            public long Order;
        }

        private readonly List<QueuedRequest> mQueue = new List<QueuedRequest>();
        private long mNextOrder;
        private MCAPISubscriber mSubscriber;
        private BackgroundUpdate mUpdate;

        public MCRequestHandler(MCAPISubscriber subscriber)
        {
            mSubscriber = subscriber;
            mUpdate = new BackgroundUpdate(50, Update, true);
        }

        /// <summary>
        /// Requests sent that still wait for their answer.
        /// </summary>
        public int PendingRequests { get { return mSubscriber.PendingRequests; } }

        /// <summary>
        /// Requests not yet sent.
        /// </summary>
        public int QueuedRequests { get { lock (mQueue) { return mQueue.Count; } } }

        public void AddToQueue(MCMessage request, MCRequestPriority priority, float minDelay, ShouldSendRequestCallback callback)
        {
            lock (mQueue)
            {
                mQueue.Add(new QueuedRequest()
                {
                    Request = request,
                    Priority = priority,
                    SendAfter = DateTime.UtcNow.AddSeconds(minDelay),
                    Callback = callback,
                    Order = mNextOrder++,
                });
            }
        }

        /// <summary>
        /// Drops every request that has not been sent yet.
        /// </summary>
        public void Clear()
        {
            lock (mQueue)
            {
                mQueue.Clear();
            }
        }

        public void UnInit()
        {
            mUpdate.UnInit();
            mUpdate = null;
            Clear();
        }

        private void Update()
        {
            CompanionApp app = CompanionApp.Get();
            if (app == null)
            {
                return;
            }
            app.Platform.CallOnMainThread(SendDueRequests);
        }

        private void SendDueRequests()
        {
            List<QueuedRequest> due;
            lock (mQueue)
            {
                DateTime now = DateTime.UtcNow;
                due = mQueue.Where(q => q.SendAfter <= now).OrderByDescending(q => q.Priority).ThenBy(q => q.Order).ToList();
                mQueue.RemoveAll(q => q.SendAfter <= now);
            }

            try
            {
                foreach (QueuedRequest queued in due)
                {
                    if (queued.Callback == null || queued.Callback())
                    {
                        queued.Request.SendRequest();
                    }
                }
            }
            finally
            {
                mUpdate?.UpdateComplete();
            }
        }
    }
}
