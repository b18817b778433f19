// Stand-in for the shop's web server (the .aspx pages under App.pUrl): the web host, used both by
// Program.cs and, in-process, by the tests.
namespace ShopServer;

public sealed class ShopHost : IDisposable
{
    WebApplication app;
    public ShopState State { get; private set; }
    public string BaseUrl { get; private set; }

    public static WebApplication Build(string[] args, out ShopState state)
    {
        var b = WebApplication.CreateBuilder(args.Append("--hostBuilder:reloadConfigOnChange=false").ToArray());
        b.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
        if (string.IsNullOrEmpty(b.Configuration["urls"])) b.WebHost.UseUrls("http://127.0.0.1:5080");
        var st = state = new ShopState(b.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "shop.json"));
        var app = b.Build();
        app.Run(async c =>
        {
            // Only the last path segment chooses the page. A page that is not known still gets a
            // JSON body, an empty list, with status 404.
            var page = c.Request.Path.Value.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
            var q = c.Request.Query;
            var res = st.Handle(page, n => q[n].ToString());
            if (res == null) c.Response.StatusCode = 404;
            c.Response.ContentType = "application/json; charset=utf-8";
            await c.Response.WriteAsync(ShopState.ToJson(res ?? new List<object>()));
        });
        return app;
    }

    public static ShopHost Start(string dataFile, string urls = "http://127.0.0.1:0")
    {
        var args = new List<string> { "--urls", urls };
        if (!string.IsNullOrEmpty(dataFile)) args.AddRange(new[] { "--data", dataFile });
        var app = Build(args.ToArray(), out var st);
        app.StartAsync().GetAwaiter().GetResult();
        return new ShopHost { app = app, State = st, BaseUrl = app.Urls.First().TrimEnd('/') + "/" };
    }

    public string LastOtp(string mobno) => State.LastOtp(mobno);

    public void Dispose()
    {
        app.StopAsync().GetAwaiter().GetResult();
        app.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
