// Stand-in for the SelviRel web service, which cannot be reached here: the API of the plug-in's
// client under /api/v1, in memory, with the accounts of appsettings.json. The real service morphs
// EPW files with CMIP6 projections; that is not rebuilt. In its place each data row's dry-bulb
// temperature is raised by the stand-in warming
//     dT = rate(scenario) * (year - 2020) / 10  [°C]
// with rate 0.15 (ssp126), 0.25 (ssp245), 0.35 (ssp370) or 0.45 (ssp585) °C a decade.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelviRelService;

public class Account
{
    public string Key { get; set; } = "";
    public string Id { get; set; } = "";
    public string Email { get; set; } = "";
    public int Credits { get; set; }
    internal List<Project> Projects { get; } = new();
}

public record Project(string Id, string Name);

public class Job
{
    public string Id { get; } = Guid.NewGuid().ToString();
    public string Status { get; set; } = "PENDING";
    public int Year { get; init; }
    public string Scenario { get; init; } = "";
    public string? Name { get; init; }
    public string? ProjectId { get; init; }
    public string? Error { get; set; }
    public IEnumerable<string> Files => Output.Keys;
    [JsonIgnore] public string Owner { get; init; } = "";
    [JsonIgnore] public Dictionary<string, byte[]> Output { get; set; } = new();
}

public static class Service
{
    private static readonly Dictionary<string, double> Rates =
        new() { ["ssp126"] = 0.15, ["ssp245"] = 0.25, ["ssp370"] = 0.35, ["ssp585"] = 0.45 };

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(
            new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();
        var accounts = app.Configuration.GetSection("Accounts").Get<List<Account>>()!.ToDictionary(a => a.Key);
        var jobs = new ConcurrentDictionary<string, Job>();

        var api = app.MapGroup("/api/v1");
        api.AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ") || !accounts.TryGetValue(header[7..], out var account))
                return Error(401, "Invalid API key");
            context.HttpContext.Items[nameof(Account)] = account;
            return await next(context);
        });

        api.MapGet("/me", (HttpContext http) =>
        {
            var account = Caller(http);
            lock (account) return Results.Ok(new { account.Id, account.Email, account.Credits });
        });

        api.MapGet("/projects", (HttpContext http) =>
        {
            var account = Caller(http);
            lock (account) return Results.Ok(account.Projects.ToList());
        });

        api.MapPost("/projects", (HttpContext http, Project request) =>
        {
            var account = Caller(http);
            var project = new Project(Guid.NewGuid().ToString(), request.Name);
            lock (account) account.Projects.Add(project);
            return Results.Ok(project);
        });

        api.MapPost("/jobs", async (HttpContext http) =>
        {
            var account = Caller(http);
            var form = await http.Request.ReadFormAsync();
            if (form.Files["epw"] is not { } epw) return Error(400, "An EPW file is required");
            var years = new List<int>();
            foreach (var text in Split(form["years"]))
            {
                if (!int.TryParse(text, out var year) || year < 2035 || year > 2090)
                    return Error(400, $"Year {text} must be between 2035 and 2090");
                years.Add(year);
            }
            var scenarios = Split(form["scenarios"]);
            if (scenarios.FirstOrDefault(s => !Rates.ContainsKey(s)) is { } unknown)
                return Error(400, $"Unknown scenario {unknown}: use ssp126, ssp245, ssp370 or ssp585");

            var count = years.Count * scenarios.Length;
            lock (account)
            {
                if (account.Credits < count)
                    return Error(402, $"Not enough credits: {count} needed, {account.Credits} available");
                account.Credits -= count;
            }
            var epwText = await Read(epw);
            var ddyText = form.Files["ddy"] is { } ddy ? await Read(ddy) : null;
            var created = (from year in years
                           from scenario in scenarios
                           select new Job
                           {
                               Year = year, Scenario = scenario, Name = form["name"], ProjectId = form["project_id"],
                               Owner = account.Key
                           }).ToList();
            foreach (var job in created)
            {
                jobs[job.Id] = job;
                _ = Task.Run(() => Process(job, Path.GetFileNameWithoutExtension(epw.FileName), epwText, ddyText));
            }
            return Results.Ok(new { Jobs = created, TotalCreditsUsed = count });
        });

        api.MapGet("/jobs/{id}", (HttpContext http, string id) =>
            Find(http, jobs, id) is { } job ? Results.Ok(job) : Error(404, "Job not found"));

        api.MapGet("/jobs/{id}/files/{file}", (HttpContext http, string id, string file) =>
            Find(http, jobs, id)?.Output.GetValueOrDefault(file) is { } bytes
                ? Results.File(bytes, "application/octet-stream", file)
                : Error(404, "File not found"));

        return app;
    }

    private static IResult Error(int status, string detail) => Results.Json(new { detail }, statusCode: status);

    private static Account Caller(HttpContext http) => (Account)http.Items[nameof(Account)]!;

    private static Job? Find(HttpContext http, ConcurrentDictionary<string, Job> jobs, string id) =>
        jobs.TryGetValue(id, out var job) && job.Owner == Caller(http).Key ? job : null;

    private static string[] Split(string? list) =>
        (list ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static async Task<string> Read(IFormFile file)
    {
        using var reader = new StreamReader(file.OpenReadStream());
        return await reader.ReadToEndAsync();
    }

    /// <summary>Moves the job PENDING -> RUNNING -> SUCCESS (or FAILED) over about a second.</summary>
    private static async Task Process(Job job, string epwName, string epw, string? ddy)
    {
        await Task.Delay(500);
        job.Status = "RUNNING";
        await Task.Delay(500);

        var lines = epw.ReplaceLineEndings("\n").TrimEnd('\n').Split('\n');
        if (!lines[0].StartsWith("LOCATION,"))
        {
            job.Error = "The upload is not an EPW file: its first line is not a LOCATION line";
            job.Status = "FAILED";
            return;
        }
        // For ssp585 and 2050: 0.45 × 30 / 10 = 1.35 °C is added to column 6 of every numeric row;
        // unlike the real service, no projection data is used.
        var warming = Rates[job.Scenario] * (job.Year - 2020) / 10;
        var temperatures = new List<double>();
        for (var i = 1; i < lines.Length; i++)
        {
            var fields = lines[i].Split(',');
            if (fields.Length <= 6 || !int.TryParse(fields[0], out _)
                || !double.TryParse(fields[6], CultureInfo.InvariantCulture, out var dryBulb)) continue;
            temperatures.Add(dryBulb + warming);
            fields[6] = (dryBulb + warming).ToString("0.0", CultureInfo.InvariantCulture);
            lines[i] = string.Join(',', fields);
        }
        if (temperatures.Count == 0)
        {
            job.Error = "The EPW file has no data rows";
            job.Status = "FAILED";
            return;
        }

        var location = lines[0].Split(',');
        var name = $"{epwName}_{job.Scenario}_{job.Year}";
        var output = new Dictionary<string, byte[]> { [name + ".epw"] = Bytes(string.Join('\n', lines) + "\n") };
        if (ddy != null) output[name + ".ddy"] = Bytes(ddy);
        output[name + ".stat"] = Bytes(string.Create(CultureInfo.InvariantCulture,
            $"""
             Location: {string.Join(", ", location.Skip(1).Take(3))}
             Year: {job.Year}
             Scenario: {job.Scenario}
             Warming (stand-in): {warming:0.00} C
             Dry bulb (C): min {temperatures.Min():0.0}, mean {temperatures.Average():0.0}, max {temperatures.Max():0.0}

             """));
        job.Output = output;
        job.Status = "SUCCESS";
    }

    private static byte[] Bytes(string text) => System.Text.Encoding.UTF8.GetBytes(text);
}
