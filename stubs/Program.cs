namespace Stubs;

/// <summary>
/// Stand-ins for the outside services the server calls, all in one program:
/// <c>dotnet run --project stubs -- --urls http://127.0.0.1:5300</c>.
/// </summary>
public static class StubsProgram
{
    public static Task Main(string[] args) => Build(args).RunAsync();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.Create(args);
        WebSourceFeed.Map(app);
        Office365.Map(app);
        ErrorReportCollector.Map(app);
        WebCat.Map(app);
        return app;
    }
}
