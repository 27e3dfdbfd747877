/*
 * Maps an incoming listener request to a handler by the end of its URL path, compared without case
 * under the current culture, and keeps one handler instance per handler type in a shared
 * dictionary. A path ending in ReqHandler._SUFFIX gets a ReqHandler, and a path ending in .zip,
 * .rar or .7z gets a ZipHandler. Anything else gets null, which the host answers with 404.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;

namespace Kingdee.BOS.Schedule.Core
{
    public static class HandlerFactory
    {
        public static HttpHandlerBase CreateHandler(HttpListenerContext ctx)
        {
            if (ctx.Request.Url.AbsolutePath.EndsWith(ReqHandler._SUFFIX, StringComparison.CurrentCultureIgnoreCase))
            {
                return GetHandler<ReqHandler>();
            }

            if (ctx.Request.Url.AbsolutePath.EndsWith(".zip", StringComparison.CurrentCultureIgnoreCase) ||
                ctx.Request.Url.AbsolutePath.EndsWith(".rar", StringComparison.CurrentCultureIgnoreCase) ||
                ctx.Request.Url.AbsolutePath.EndsWith(".7z", StringComparison.CurrentCultureIgnoreCase))
            {
                return GetHandler<ZipHandler>();
            }
            return null;
        }

        private static IDictionary<Type, HttpHandlerBase> instances = new ConcurrentDictionary<Type, HttpHandlerBase>();

        private static HttpHandlerBase GetHandler<T>() where T : HttpHandlerBase
        {
            HttpHandlerBase handler = default(T);

            // A cached reusable handler is returned without taking the lock. Inside the lock an
            // existing instance is returned whatever IsReusable says; only a type seen for the
            // first time gets a new one from its parameterless constructor.
            if (instances.ContainsKey(typeof(T)))
            {
                handler = instances[typeof(T)];
                if (handler.IsReusable)
                {
                    return handler;
                }
            }

            lock (instances)
            {
                if (instances.ContainsKey(typeof(T)))
                {
                    handler = instances[typeof(T)];
                }
                else
                {
                    handler = Activator.CreateInstance<T>();
                    instances.Add(typeof(T), handler);
                }
            }
            return handler;
        }


    }
}
