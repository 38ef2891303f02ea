// Stand-in for the OWIN interfaces (Owin), the OWIN self-host (Microsoft.Owin.Hosting) and the CORS middleware
// (Microsoft.Owin.Cors): a startup class configures a pipeline of middlewares over HttpListener requests, served
// through the http.sys port-sharing stand-in (HttpSys). Only what SignalRHubStartup and WebPipeline call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using HttpSys;

namespace Owin
{
    /// <summary>One request as it travels the pipeline: Path is what is left after the mapped PathBase.</summary>
    public class OwinContext
    {
        public HttpListenerContext Http { get; set; }
        public string PathBase { get; set; }
        public string Path { get; set; }
    }

    public interface IAppBuilder
    {
        IAppBuilder Use(Action<OwinContext, Action> middleware);
    }

    public class AppBuilder : IAppBuilder
    {
        private readonly List<Action<OwinContext, Action>> _middlewares = new List<Action<OwinContext, Action>>();

        public IAppBuilder Use(Action<OwinContext, Action> middleware)
        {
            _middlewares.Add(middleware);
            return this;
        }

        public void Invoke(OwinContext context, int index = 0)
        {
            if (index < _middlewares.Count)
                _middlewares[index](context, () => Invoke(context, index + 1));
            else
                context.Http.Response.StatusCode = 404;
        }
    }

    public static class MapExtensions
    {
        public static IAppBuilder Map(this IAppBuilder app, string pathMatch, Action<IAppBuilder> configuration)
        {
            var branch = new AppBuilder();
            configuration(branch);
            // Katana's Map throws ArgumentException for a pathMatch that ends in '/'. This stub
            // trims the slash and goes on.
            pathMatch = pathMatch.TrimEnd('/');
            return app.Use((context, next) =>
            {
                if (!context.Path.Equals(pathMatch, StringComparison.OrdinalIgnoreCase) &&
                    !context.Path.StartsWith(pathMatch + "/", StringComparison.OrdinalIgnoreCase))
                {
                    next();
                    return;
                }
                branch.Invoke(new OwinContext
                {
                    Http = context.Http,
                    PathBase = context.PathBase + pathMatch,
                    Path = context.Path.Substring(pathMatch.Length)
                });
            });
        }
    }

    public static class CorsExtensions
    {
        public static IAppBuilder UseCors(this IAppBuilder app, Microsoft.Owin.Cors.CorsOptions options)
        {
            return app.Use((context, next) =>
            {
                var request = context.Http.Request;
                var response = context.Http.Response;
                var origin = request.Headers["Origin"];
                if (origin != null && options.AllowAnyOrigin)
                {
                    response.AddHeader("Access-Control-Allow-Origin", origin);
                    response.AddHeader("Access-Control-Allow-Credentials", "true");
                    if (request.HttpMethod == "OPTIONS" && request.Headers["Access-Control-Request-Method"] != null)
                    {
                        response.AddHeader("Access-Control-Allow-Methods", request.Headers["Access-Control-Request-Method"]);
                        if (request.Headers["Access-Control-Request-Headers"] != null)
                            response.AddHeader("Access-Control-Allow-Headers", request.Headers["Access-Control-Request-Headers"]);
                        response.StatusCode = 204;
                        return;
                    }
                }
                next();
            });
        }
    }
}

namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        public static readonly CorsOptions AllowAll = new CorsOptions { AllowAnyOrigin = true };

        public bool AllowAnyOrigin { get; set; }
    }
}

namespace Microsoft.Owin.Hosting
{
    using global::Owin;

    public static class WebApp
    {
        /// <summary>Runs TStartup.Configuration(IAppBuilder) and serves the pipeline at url (http://+:port/path).</summary>
        public static IDisposable Start<TStartup>(string url)
        {
            var builder = new AppBuilder();
            var startup = Activator.CreateInstance<TStartup>();
            typeof(TStartup).GetMethod("Configuration", new[] { typeof(IAppBuilder) }).Invoke(startup, new object[] { builder });
            var basePath = string.Concat(url.Split('/').Skip(3).Where(s => s.Length > 0).Select(s => "/" + s));
            return PortSharing.Listen(url, http => builder.Invoke(new OwinContext
            {
                Http = http,
                PathBase = basePath,
                Path = http.Request.Url.AbsolutePath.Substring(basePath.Length)
            }));
        }
    }
}
