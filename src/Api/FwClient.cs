/*
 * Wraps the SelviRel web service's JSON API in static async calls that all go through SendAsync,
 * which builds the URL from BaseUrl, adds the key as a bearer token and turns any non-success
 * reply into an FwError. Submission sends the EPW (and an optional DDY) as a multipart form, and
 * the reply lists the jobs that were created. PollAsync then re-reads the unfinished jobs until
 * each reaches a final status or the timeout passes, and DownloadAsync saves every file a finished
 * job lists. The workflow methods run these three steps in order. The only shared state is one
 * static HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SelviRel.Grasshopper.Api;

/// <summary>
/// Client of the SelviRel web service. The base URL comes from the setting SELVIREL_API_URL; every
/// call sends the API key as a bearer token, and a failed call throws FwError with the service's text.
/// </summary>
public static class FwClient
{
    /// <summary>
    /// Used only while SELVIREL_API_URL is unset.
    /// </summary>
    private const string DefaultBaseUrl = "https://app.climate-files.example/api/v1";
    /// <summary>
    /// One client serves every call; the key is set on each request, not on the client, so
    /// different keys can be used side by side.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Web defaults make reading case-insensitive, and snake_case maps names such as
    /// TotalCreditsUsed to total_credits_used.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    /// <summary>
    /// Read on every request, so changing the variable takes effect on the next call; the trailing
    /// slash is trimmed because each path starts with '/'.
    /// </summary>
    private static string BaseUrl =>
        (Environment.GetEnvironmentVariable("SELVIREL_API_URL") ?? DefaultBaseUrl).TrimEnd('/');

    public static Task<FwUser> AuthenticateAsync(string pat, CancellationToken ct = default) =>
        SendAsync<FwUser>(pat, HttpMethod.Get, "/me", null, ct);

    public static Task<List<FwProject>> ListProjectsAsync(string pat, CancellationToken ct = default) =>
        SendAsync<List<FwProject>>(pat, HttpMethod.Get, "/projects", null, ct);

    /// <summary>The id of the project with this name, created when there is none.</summary>
    public static async Task<string> ResolveProjectAsync(string pat, string projectName, CancellationToken ct = default)
    {
        // The name must match exactly and the first match wins; only when none matches is a
        // project created by POST.
        var project = (await ListProjectsAsync(pat, ct)).FirstOrDefault(p => p.Name == projectName)
            ?? await SendAsync<FwProject>(pat, HttpMethod.Post, "/projects", JsonContent.Create(new { name = projectName }), ct);
        return project.Id;
    }

    /// <summary>
    /// The year is sent as text because the batch workflow sends the same field as a comma list.
    /// </summary>
    public static Task<FwSubmitResult> SubmitJobAsync(string pat, string epwPath, int year, string scenario,
        string? accountId, string? ddyPath, string? name, string? projectUuid, CancellationToken ct = default) =>
        SubmitAsync(pat, epwPath, year.ToString(), scenario, accountId, ddyPath, name, projectUuid, ct);

    /// <summary>
    /// Escaping keeps an id containing '/' or '?' from changing the request path.
    /// </summary>
    public static Task<FwJob> CheckStatusAsync(string pat, string jobId, CancellationToken ct = default) =>
        SendAsync<FwJob>(pat, HttpMethod.Get, $"/jobs/{Uri.EscapeDataString(jobId)}", null, ct);

    /// <summary>
    /// Reads the job's current status first, because DownloadAsync throws unless that status is
    /// SUCCESS.
    /// </summary>
    public static async Task<List<string>> DownloadResultsAsync(string pat, string jobId, string outputDir,
        CancellationToken ct = default) =>
        await DownloadAsync(pat, await CheckStatusAsync(pat, jobId, ct), outputDir, ct);

    /// <summary>Submits one job, waits for it and downloads its files into outputDir.</summary>
    public static async Task<List<string>> RunFullWorkflowAsync(string pat, string epwPath, int futureYear,
        string outputDir, string scenario, string? accountId, string? ddyPath, string? name, string? projectId,
        int pollIntervalMs, int pollTimeoutMs, Action<string>? onStatus, CancellationToken ct = default)
    {
        var submitted = await SubmitJobAsync(pat, epwPath, futureYear, scenario, accountId, ddyPath, name, projectId, ct);
        // One year and one scenario give one job, so the first entry of the polled list is that
        // job.
        var job = (await PollAsync(pat, submitted.Jobs, pollIntervalMs, pollTimeoutMs, onStatus, ct))[0];
        // A FAILED or CANCELLED job becomes an error carrying the service's error text, for
        // example "Job FAILED: …".
        if (job.Status != "SUCCESS") throw new FwError($"Job {job.Status}: {job.Error}");
        return await DownloadAsync(pat, job, outputDir, ct);
    }

    /// <summary>
    /// Submits every year x scenario at once, waits for all of them and downloads each finished job
    /// into outputDir/&lt;year&gt;_&lt;scenario&gt;/.
    /// </summary>
    public static async Task<BatchResult> RunBatchWorkflowAsync(string pat, string epwPath, IEnumerable<int> years,
        IEnumerable<string> scenarios, string outputDir, string? accountId, string? ddyPath, string? name,
        string? projectUuid, int pollIntervalMs, int pollTimeoutMs, Action<string>? onStatus,
        CancellationToken ct = default)
    {
        // Years [2050, 2080] become "2050,2080"; with two scenarios the service creates 2 × 2 = 4
        // jobs in one request.
        var submitted = await SubmitAsync(pat, epwPath, string.Join(",", years), string.Join(",", scenarios),
            accountId, ddyPath, name, projectUuid, ct);
        var jobs = await PollAsync(pat, submitted.Jobs, pollIntervalMs, pollTimeoutMs, onStatus, ct);
        // The credits come from the submit reply, so they count jobs that later fail.
        var result = new BatchResult { CreditsUsed = submitted.TotalCreditsUsed };
        // Jobs that did not succeed are skipped rather than thrown and appear only in the summary
        // count.
        foreach (var job in jobs.Where(j => j.Status == "SUCCESS"))
        {
            // For example 2050_ssp585, which becomes both the dictionary key and the folder name.
            var subdirectory = $"{job.Year}_{job.Scenario}";
            result.Files[subdirectory] = await DownloadAsync(pat, job, Path.Combine(outputDir, subdirectory), ct);
        }
        // For example "3/4 completed" when one of four jobs failed.
        result.Summary = $"{result.Files.Count}/{jobs.Count} completed";
        return result;
    }

    private static async Task<FwSubmitResult> SubmitAsync(string pat, string epwPath, string years, string scenarios,
        string? accountId, string? ddyPath, string? name, string? projectId, CancellationToken ct)
    {
        // The EPW is read whole into memory, and its file name is sent with it.
        var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(await File.ReadAllBytesAsync(epwPath, ct)), "epw", Path.GetFileName(epwPath) }
        };
        if (ddyPath != null)
            form.Add(new ByteArrayContent(await File.ReadAllBytesAsync(ddyPath, ct)), "ddy", Path.GetFileName(ddyPath));
        // Null fields are left out of the form instead of being sent empty.
        foreach (var (field, value) in new[]
                 { ("years", years), ("scenarios", scenarios), ("name", name), ("project_id", projectId), ("account_id", accountId) })
            if (value != null) form.Add(new StringContent(value), field);
        return await SendAsync<FwSubmitResult>(pat, HttpMethod.Post, "/jobs", form, ct);
    }

    /// <summary>Checks the unfinished jobs every pollIntervalMs until all are SUCCESS, FAILED or CANCELLED.</summary>
    private static async Task<List<FwJob>> PollAsync(string pat, List<FwJob> jobs, int pollIntervalMs, int pollTimeoutMs,
        Action<string>? onStatus, CancellationToken ct)
    {
        // Any other status, such as PENDING or RUNNING, keeps the loop going.
        static bool Finished(FwJob job) => job.Status is "SUCCESS" or "FAILED" or "CANCELLED";
        var clock = Stopwatch.StartNew();
        while (true)
        {
            // The delay comes before the first check, so the result arrives after at least one
            // interval; cancelling ct ends the wait by throwing.
            await Task.Delay(pollIntervalMs, ct);
            // Finished jobs are not fetched again; updated jobs replace the entries of the
            // caller's list in place.
            for (var i = 0; i < jobs.Count; i++)
                if (!Finished(jobs[i])) jobs[i] = await CheckStatusAsync(pat, jobs[i].Id, ct);
            var finished = jobs.Count(Finished);
            // A single job reports its raw status; several jobs report a count such as "2/4
            // finished".
            onStatus?.Invoke(jobs.Count == 1 ? jobs[0].Status : $"{finished}/{jobs.Count} finished");
            if (finished == jobs.Count) return jobs;
            // The timeout is checked only after a full round, so the total wait can exceed
            // pollTimeoutMs by one interval plus the request time; 90500 ms is reported as 90 s.
            if (clock.ElapsedMilliseconds >= pollTimeoutMs)
                throw new FwError($"Timed out after {pollTimeoutMs / 1000} s waiting for the job to finish");
        }
    }

    private static async Task<List<string>> DownloadAsync(string pat, FwJob job, string outputDir, CancellationToken ct)
    {
        if (job.Status != "SUCCESS")
            throw new FwError($"Job {job.Id} is {job.Status}; it must have status SUCCESS before downloading");
        // Creates any missing parent folders and does nothing if the folder already exists.
        Directory.CreateDirectory(outputDir);
        var paths = new List<string>();
        foreach (var file in job.Files)
        {
            using var response = await SendAsync(pat, HttpMethod.Get,
                $"/jobs/{Uri.EscapeDataString(job.Id)}/files/{Uri.EscapeDataString(file)}", null, ct);
            // A file that is already there is overwritten.
            var path = Path.Combine(outputDir, file);
            await File.WriteAllBytesAsync(path, await response.Content.ReadAsByteArrayAsync(ct), ct);
            paths.Add(path);
        }
        return paths;
    }

    private static async Task<T> SendAsync<T>(string pat, HttpMethod method, string path, HttpContent? content,
        CancellationToken ct)
    {
        using var response = await SendAsync(pat, method, path, content, ct);
        return (await response.Content.ReadFromJsonAsync<T>(Json, ct))!;
    }

    private static async Task<HttpResponseMessage> SendAsync(string pat, HttpMethod method, string path,
        HttpContent? content, CancellationToken ct)
    {
        // Disposing the request also disposes the content, including the multipart form.
        using var request = new HttpRequestMessage(method, BaseUrl + path) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", pat);
        var response = await Http.SendAsync(request, ct);
        // A successful response is returned undisposed; the caller owns it and disposes it.
        if (response.IsSuccessStatusCode) return response;
        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            try
            {
                // The body may not be JSON; a JsonException is swallowed, and only an object with
                // a "detail" field gives its text.
                using var document = JsonDocument.Parse(body);
                if (document.RootElement is { ValueKind: JsonValueKind.Object } error
                    && error.TryGetProperty("detail", out var detail))
                    throw new FwError(detail.ToString());
            }
            catch (JsonException) { }
            // For example "502 Bad Gateway" when the body holds no detail.
            throw new FwError($"{(int)response.StatusCode} {response.ReasonPhrase}");
        }
    }
}
