// Stand-in for the Semble GraphQL API (POST https://{host}/graphql, header x-token), which the
// Semble manager (009) calls and which can't be had here. It answers the operations the manager
// sends (findPatients, patient(id) with or without records(page, pageSize), and the
// createFreeTextRecord mutation) from the patient/record store in semble-store.json beside it;
// created records are kept for the rest of the run. Arguments: the https port (default 7443) and
// the certificate file (PFX, no password) that Kestrel serves.
// A created free-text record is read back with its question as `title` and its answer as `term`.
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var port = args.Length > 0 ? int.Parse(args[0]) : 7443;
var certificate = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "standin.pfx");
var store = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "semble-store.json")))!.AsObject();
var patients = store["patients"]!.AsArray();
var sync = new object();

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o => o.UseHttps(certificate)));
var app = builder.Build();

app.MapPost("/graphql", async (HttpRequest request) =>
{
    var body = (await JsonNode.ParseAsync(request.Body))!.AsObject();
    if (request.Headers["x-token"] != (string?)store["apiKey"])
        return Errors("Invalid token: the x-token header is not a valid API key.");
    var query = (string)body["query"]!;
    lock (sync) return Answer(query, body["variables"]);
});
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"Semble GraphQL stand-in listening on https://127.0.0.1:{port}/graphql"));
app.Run();

IResult Answer(string query, JsonNode? variables)
{
    if (query.Contains("patients(search"))
    {
        var words = ((string?)variables?["search"] ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var found = patients.Where(p => words.All(w => Field(p, "firstName").StartsWith(w, StringComparison.OrdinalIgnoreCase)
            || Field(p, "lastName").StartsWith(w, StringComparison.OrdinalIgnoreCase)));
        return Data(new JsonObject { ["patients"] = new JsonObject { ["data"] = new JsonArray(found.Select(Demographics).ToArray<JsonNode?>()) } });
    }

    if (query.Contains("createFreeTextRecord"))
    {
        var patient = Patient(Argument(query, "patientId"));
        if (patient == null) return Errors("Patient not found.");
        var now = DateTime.UtcNow.ToString("o");
        var id = Guid.NewGuid().ToString("N")[..24];
        var (section, question, answer) = (Argument(query, "sectionTitle"), Argument(query, "question"), Argument(query, "answer"));
        patient["records"]!.AsArray().Add(new JsonObject
        {
            ["id"] = id, ["deleted"] = false, ["consultationId"] = null, ["sectionTitle"] = section, ["recordType"] = "freeText",
            ["doctorName"] = (string?)store["doctorName"], ["term"] = answer, ["title"] = question, ["date"] = now, ["snomed"] = null,
            ["observation"] = null, ["createdAt"] = now,
        });
        return Data(new JsonObject { ["createFreeTextRecord"] = new JsonObject
        {
            ["data"] = new JsonObject { ["id"] = id, ["patientId"] = Field(patient, "id"), ["consultationId"] = null, ["sectionTitle"] = section,
                ["question"] = question, ["answer"] = answer, ["createdAt"] = now, ["updatedAt"] = now },
            ["error"] = null,
        } });
    }

    var patientQuery = Regex.Match(query, @"patient\(id:\s*""((?:[^""\\]|\\.)*)""\)");
    if (patientQuery.Success)
    {
        var patient = Patient(Unescape(patientQuery.Groups[1].Value));
        if (patient == null) return Errors("Patient not found.");
        var result = Demographics(patient);
        var page = Regex.Match(query, @"records\(page:\s*(\d+),\s*pageSize:\s*(\d+)\)");
        if (page.Success)
        {
            int number = int.Parse(page.Groups[1].Value), size = int.Parse(page.Groups[2].Value);
            var records = patient["records"]!.AsArray();
            result["records"] = new JsonObject
            {
                ["data"] = new JsonArray(records.Skip((number - 1) * size).Take(size).Select(r => r!.DeepClone()).ToArray()),
                ["pageInfo"] = new JsonObject { ["page"] = number, ["pageSize"] = size, ["hasMore"] = records.Count > number * size },
            };
        }
        return Data(new JsonObject { ["patient"] = result });
    }

    return Errors("Unsupported operation.");
}

JsonObject? Patient(string? id) => patients.FirstOrDefault(p => Field(p, "id") == id)?.AsObject();

static string Field(JsonNode? node, string name) => (string?)node?[name] ?? "";

static JsonObject Demographics(JsonNode? patient) => new(new[] { "id", "title", "status", "firstName", "lastName", "dob", "gender", "email" }
    .Select(f => KeyValuePair.Create(f, patient?[f]?.DeepClone())));

// The value of `name: "…"` in the query text, a GraphQL string with JSON escapes.
static string? Argument(string query, string name)
{
    var match = Regex.Match(query, name + @":\s*""((?:[^""\\]|\\.)*)""");
    return match.Success ? Unescape(match.Groups[1].Value) : null;
}

static string Unescape(string literal) => JsonSerializer.Deserialize<string>("\"" + literal + "\"")!;

static IResult Data(JsonObject data) => Results.Json(new JsonObject { ["data"] = data });

static IResult Errors(string message) => Results.Json(new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["message"] = message }), ["data"] = null });
