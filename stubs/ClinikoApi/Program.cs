// Stand-in for the Cliniko REST API v1, which the Cliniko manager (003) calls and which can't be
// had here. It serves, under http://127.0.0.1:{port}/v1/ (the manager's tbWebServerAddress setting
// points at it), what the manager calls: businesses, practitioners, patients with its q[] filters
// and paging, patients/{id}, patients/{id}/treatment_notes and POST treatment_notes, from the store
// in cliniko-store.json beside it. Posted notes are kept for the rest of the run. Requests need
// Basic auth with the store's API key as user name, or get 401. Argument: the port (default 7480).
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

var port = args.Length > 0 ? int.Parse(args[0]) : 7480;
var store = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "cliniko-store.json")))!.AsObject();
var sync = new object();

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
var app = builder.Build();

app.Use(async (context, next) =>
{
    var expected = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes((string)store["apiKey"]! + ":"));
    if (context.Request.Headers.Authorization != expected)
    {
        context.Response.StatusCode = 401;
        await context.Response.WriteAsJsonAsync(new JsonObject { ["message"] = "You must be authenticated to access this resource." });
        return;
    }
    await next();
});

app.MapGet("/v1/businesses", (HttpRequest r) => List(r, "businesses", store["businesses"]!.AsArray()));
app.MapGet("/v1/practitioners", (HttpRequest r) => List(r, "practitioners", store["practitioners"]!.AsArray()));
app.MapGet("/v1/patients", (HttpRequest r) => List(r, "patients", store["patients"]!.AsArray()));
app.MapGet("/v1/patients/{id}", (string id) => Patient(id) is { } patient ? Results.Json(patient) : NotFound());
app.MapGet("/v1/patients/{id}/treatment_notes", (HttpRequest r, string id) => Patient(id) == null ? NotFound()
    : List(r, "treatment_notes", new JsonArray(Notes().Where(n => (string?)n!["patient_id"] == id)
        .OrderByDescending(n => (string?)n!["created_at"], StringComparer.Ordinal).Select(n => n!.DeepClone()).ToArray())));
app.MapPost("/v1/treatment_notes", async (HttpRequest request) =>
{
    var note = (await JsonNode.ParseAsync(request.Body))!.AsObject();
    if (Patient((string?)note["patient_id"]) == null)
        return Results.Json(new JsonObject { ["errors"] = new JsonObject { ["patient"] = new JsonArray("must exist") } }, statusCode: 422);
    var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ");
    note["id"] = (Notes().Count + 1).ToString();
    note["created_at"] = now;
    note["updated_at"] = now;
    note["finalized_at"] = note["draft"]?.GetValue<bool>() == true ? null : now;
    lock (sync) Notes().Add(note.DeepClone());
    return Results.Json(note, statusCode: 201);
});
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"Cliniko API stand-in listening on http://127.0.0.1:{port}/v1/"));
app.Run();

JsonArray Notes() => store["treatment_notes"]!.AsArray();

JsonNode? Patient(string? id) => store["patients"]!.AsArray().FirstOrDefault(p => (string?)p!["id"] == id)?.DeepClone();

static IResult NotFound() => Results.Json(new JsonObject { ["message"] = "Not found" }, statusCode: 404);

// One page of a list, after the q[] filters ("field:~text" contains, "field:=value" equals).
static IResult List(HttpRequest request, string name, JsonArray all)
{
    IEnumerable<JsonNode?> items = all;
    foreach (var filter in request.Query["q[]"].Select(f => f ?? ""))
    {
        var contains = filter.Split(":~", 2);
        var equals = filter.Split(":=", 2);
        items = contains.Length == 2
            ? items.Where(i => (i?[contains[0]]?.ToString() ?? "").Contains(contains[1], StringComparison.OrdinalIgnoreCase))
            : items.Where(i => string.Equals(i?[equals[0]]?.ToString(), equals.ElementAtOrDefault(1), StringComparison.OrdinalIgnoreCase));
    }
    var matched = items.ToList();
    int page = int.TryParse(request.Query["page"], out var p) ? p : 1, perPage = int.TryParse(request.Query["per_page"], out var n) ? n : 50;
    var next = matched.Count > page * perPage
        ? $"{request.Scheme}://{request.Host}{request.Path}{request.QueryString.Value!.Replace("page=" + page, "page=" + (page + 1))}" : null;
    return Results.Json(new JsonObject
    {
        [name] = new JsonArray(matched.Skip((page - 1) * perPage).Take(perPage).Select(i => i!.DeepClone()).ToArray()),
        ["total_entries"] = matched.Count,
        ["links"] = new JsonObject { ["self"] = $"{request.Scheme}://{request.Host}{request.Path}{request.QueryString}", ["next"] = next },
    });
}
