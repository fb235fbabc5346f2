// Stand-in for the SailPlay server: answers GET api/v2/purchases/get/?order_num=… from the purchases in purchases.json.
using System.Text.Json.Nodes;

public static class SailPlayServer
{
    private const int PurchaseNotFound = 404;
    private const int TransactionDuplicate = 409;

    public static void Main(string[] args) => Create(args).Run();

    // Адрес (Urls) и файл чеков (PurchasesFile) — настройки в appsettings.json
    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory }).Build();
        var purchases = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, app.Configuration["PurchasesFile"]!)))!.AsArray();

        // The token and store_department_id the client sends are ignored here, whereas the real
        // SailPlay API checks the token.
        app.MapGet("/api/v2/purchases/get/", (string order_num) =>
        {
            var found = purchases.Where(purchase => (string?)purchase!["order_num"] == order_num).ToList();
            var answer = found.Count == 1
                ? found[0]!.DeepClone().AsObject()
                : new JsonObject { ["status_code"] = found.Count == 0 ? PurchaseNotFound : TransactionDuplicate };
            answer["status"] = found.Count == 1 ? "ok" : "error";
            return answer;
        });
        return app;
    }
}
