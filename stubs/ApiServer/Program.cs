// Stand-in for the servers that DrameDor talks to: its backend API (setting StoneApiUrl), the public site
// it opens in the browser (setting Website) and its OpenID Connect sign-in service (setting AuthUrl), all on
// one address. Data is kept in memory per signed-in user, uploaded files in a folder on disk.
namespace ApiServer;

public static class Program
{
    public static void Main(string[] args) => Create(args).Run();

    /// <summary>
    /// Builds the server without starting it. A test passes "--urls", "http://127.0.0.1:0", reads the bound
    /// address from app.Urls after StartAsync and the stored data from app.Services.GetRequiredService&lt;Backend&gt;().
    /// Files go to the "Files" setting ("--Files", "DIR"), else to ApiServer under the temp folder.
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Chunk and feedback uploads can be larger than Kestrel's 30 MB default.
        builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var backend = new Backend(builder.Configuration["Files"] ?? Path.Combine(Path.GetTempPath(), "ApiServer"));
        builder.Services.AddSingleton(backend);
        var app = builder.Build();

        // Every API route needs the access token that connect/token issued, except the alive check.
        app.Use(async (c, next) =>
        {
            if (c.Request.Path.StartsWithSegments("/api") && !c.Request.Path.StartsWithSegments("/api/Stream/IsAlive"))
            {
                if (backend.UserOf(c) is not UserData user)
                {
                    c.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                c.Items[typeof(UserData)] = user;
            }
            await next();
        });

        SignIn.Map(app, backend);
        Api.Map(app, backend);
        return app;
    }
}
