/*
 * Base type for request handlers. Process runs the overridable OnProcess and then, if anyone has
 * subscribed, raises OnEndProcess with empty event args. IsReusable defaults to true, which lets
 * the factory hand one shared instance to every request.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Kingdee.BOS.Schedule.Core
{
    public class HttpHandlerBase
    {
        public virtual bool IsReusable
        {
            get { return true; }
        }

        public void Process(HttpListenerContext ctx)
        {
            // If OnProcess throws, the completion event is not raised and the exception reaches
            // the caller.
            OnProcess(ctx);
            if (eProcessCompleted != null)
            {
                eProcessCompleted(this, new EventArgs());
            }
        }

        protected virtual void OnProcess(HttpListenerContext ctx)
        {

        }

        EventHandler eProcessCompleted;

        public event EventHandler OnEndProcess
        {
            add
            {
                // Subscribes without a lock. The delegate list that was read is combined with the
                // new handler and swapped in only if the field still holds that list; if another
                // thread changed it meanwhile, the loop retries with the newer list. Remove works
                // the same way.
                EventHandler handler = eProcessCompleted;
                EventHandler PreviousHandler;
                do
                {
                    PreviousHandler = handler;
                    EventHandler NewHandler = (EventHandler)Delegate.Combine(
                        PreviousHandler, value);

                    handler = System.Threading.Interlocked.CompareExchange(
                        ref eProcessCompleted, NewHandler, PreviousHandler);
                }
                while (handler != PreviousHandler);
            }
            remove
            {
                EventHandler handler = eProcessCompleted;
                EventHandler PreviousHandler;
                do
                {
                    PreviousHandler = handler;
                    EventHandler NewHandler = (EventHandler)Delegate.Remove(
                        PreviousHandler, value);

                    handler = System.Threading.Interlocked.CompareExchange(
                        ref eProcessCompleted, NewHandler, PreviousHandler);
                }
                while (handler != PreviousHandler);
            }
        }
    }
}
