using Grasshopper.Kernel;
using Microsoft.AspNetCore.Builder;
using static Canvas.Canvas;

namespace SelviRel.Grasshopper.Tests;

/// <summary>
/// Drives the components as examples/Canvas does, against the service stand-in started in-process
/// for each test on a free loopback port.
/// </summary>
public sealed class ComponentTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder, which
    /// DisposeAsync deletes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("selvirel").FullName;
    private WebApplication _service = null!;

    private string Epw => Path.Combine(_dir, "site.epw");

    public async Task InitializeAsync()
    {
        // Port 0 lets the system choose a free port; after StartAsync, Urls holds the address
        // actually bound.
        _service = SelviRelService.Service.Build(["--urls", "http://127.0.0.1:0"]);
        await _service.StartAsync();
        // FwClient reads this variable on every call, so it applies from the first request on.
        Environment.SetEnvironmentVariable("SELVIREL_API_URL", _service.Urls.First() + "/api/v1");
        // A LOCATION line and two data rows whose dry-bulb values in column 6 are 10.0 and 12.0.
        File.WriteAllText(Epw, "LOCATION,Testville,ST,USA,TMY3,123456,40.0,-75.0,-5.0,10.0\n" +
                               "2001,1,1,1,60,A7,10.0,5.0\n2001,1,1,2,60,A7,12.0,5.0\n");
    }

    public async Task DisposeAsync()
    {
        await _service.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// NewSolution runs only on the calling thread; results produced in the background show up
    /// through scheduled solutions, which Finish runs.
    /// </summary>
    private static GH_Component Solve(string name, params string[] inputs)
    {
        var component = Create(name);
        SetInputs(component, inputs);
        component.OnPingDocument()!.NewSolution();
        return component;
    }

    /// <summary>Runs the scheduled solutions until the component is done or shows an error.</summary>
    private static GH_Component Finish(GH_Component component)
    {
        // Stops on a message starting "Done", on any runtime message, or when no solution is
        // scheduled within 30 s.
        while (!(component.Message ?? "").StartsWith("Done") && component.RuntimeMessages.Count == 0
               && component.OnPingDocument()!.RunScheduledSolution(TimeSpan.FromSeconds(30))) { }
        return component;
    }

    /// <summary>FW SelviRel's inputs for a 2050 ssp585 run, with some replaced.</summary>
    private string[] Weather(params string[] replaced) =>
    [
        .. new[] { "Key=fw_demo", $"EPW={Epw}", "Year=2050", "SSP=ssp585", $"Dir={_dir}", "Run=true" }
            .Where(i => !replaced.Any(r => r.Split('=')[0] == i.Split('=')[0])),
        .. replaced
    ];

    private string Submit() => Output(Solve("FW Submit", "Key=fw_demo", $"EPW={Epw}", "Year=2050", "Run=true"), "ID");

    /// <summary>
    /// Single throws if the nickname is missing or appears twice; several values are joined with ";
    /// ".
    /// </summary>
    private static string Output(GH_Component component, string nickName) =>
        string.Join("; ", component.Outputs.Single(p => p.NickName == nickName).Data);

    private static string Errors(GH_Component component) => string.Join("; ", component.RuntimeMessages.Select(m => m.Text));

    private static string Credits() => Output(Solve("FW Auth", "Key=fw_demo"), "Credits");

    [Fact]
    public void LoadPlugin_FindsTheInfoAndTheSevenComponents()
    {
        Assert.Equal("SelviRel", Info().Name);
        Assert.Equal(7, Canvas.Canvas.Components().Count);
        Assert.All(Canvas.Canvas.Components(), c => Assert.Equal("SelviRel", c.Category));
    }

    [Fact]
    public void Authenticate_GivesEmailAndCredits()
    {
        var auth = Solve("FW Authenticate", "Key=fw_demo");
        Assert.Equal("demo@example.com", Output(auth, "Email"));
        Assert.Equal("20", Output(auth, "Credits"));
        Assert.Equal("20 credits", auth.Message);
    }

    [Fact]
    public void ListProjects_ShowsAProjectResolvedByNameAndCreatedOnce()
    {
        // The second submit uses the same project name, so it must find the existing project
        // instead of creating another.
        Solve("FW Submit", "Key=fw_demo", $"EPW={Epw}", "Year=2050", "Proj=Tower", "Run=true");
        Solve("FW Submit", "Key=fw_demo", $"EPW={Epw}", "Year=2060", "Proj=Tower", "Run=true");
        var projects = Solve("FW Projects", "Key=fw_demo");
        Assert.Equal("Tower", Output(projects, "Names"));
        // A single entry here shows that only one project exists.
        Assert.Single(projects.Outputs[1].Data);
    }

    [Fact]
    public void SingleJob_DownloadsTheFilesAndReusesThemForTheSameInputs()
    {
        File.WriteAllText(Path.Combine(_dir, "site.ddy"), "design days\n");
        var job = Finish(Solve("FW SelviRel", Weather($"DDY={_dir}/site.ddy")));
        var epw = Output(job, "EPW");
        Assert.Equal(Path.Combine(_dir, "site_ssp585_2050.epw"), epw);
        // 10.0 plus 1.35 °C of warming is written with one decimal; the check needs only the "11."
        // prefix.
        Assert.Contains("2001,1,1,1,60,A7,11.", File.ReadAllText(epw));
        Assert.Equal("design days\n", File.ReadAllText(Output(job, "DDY")));
        Assert.Contains("Scenario: ssp585", File.ReadAllText(Output(job, "STAT")));

        // Solving again with the same inputs returns the same path at once, and the balance of 19
        // shows that only one job was charged.
        job.ExpireSolution(true);
        Assert.Equal(epw, Output(job, "EPW"));
        Assert.Equal("19", Credits());
    }

    [Fact]
    public void Batch_RunsEveryYearAndScenarioOfCommaAndNewlineLists()
    {
        // The years are separated by a comma and a space, the scenarios by a newline; 2 × 2 gives
        // four jobs and four credits.
        var batch = Finish(Solve("FW Batch", "Key=fw_demo", $"EPW={Epw}", "Years=2050, 2080", "SSPs=ssp245\nssp585",
            $"Dir={_dir}", "Run=true"));
        Assert.Equal("4/4 completed, 4 credits used", Output(batch, "Info"));
        Assert.Equal(4, batch.Outputs[0].Data.Count);
        Assert.Equal(["2050_ssp245", "2050_ssp585", "2080_ssp245", "2080_ssp585"],
            Directory.GetDirectories(_dir).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void SubmitJob_GivesTheJobIdAndTheCreditsUsed()
    {
        var submit = Solve("FW Submit", "Key=fw_demo", $"EPW={Epw}", "Year=2050", "Run=true");
        // The ID has the 36-character form of a GUID.
        Assert.Matches("^[0-9a-f-]{36}$", Output(submit, "ID"));
        Assert.Equal("1", Output(submit, "Credits"));
        Assert.Equal("19", Credits());
    }

    [Fact]
    public void CheckStatus_FollowsTheJobToSuccess()
    {
        var id = Submit();
        var status = Solve("FW Status", "Key=fw_demo", $"ID={id}");
        for (var i = 0; i < 50 && Output(status, "Status") != "SUCCESS"; i++)
        {
            Thread.Sleep(100);
            status.ExpireSolution(true);
        }
        Assert.Equal("SUCCESS", status.Message);
        Assert.Contains(id, Output(status, "Info"));
    }

    [Fact]
    public void DownloadResults_RefusesBeforeSuccessThenDownloads()
    {
        var download = Solve("FW Download", "Key=fw_demo", $"ID={Submit()}", $"Dir={_dir}", "Run=true");
        // Right after submitting, the job is not yet SUCCESS, so the download is refused with the
        // client's message.
        Assert.EndsWith("it must have status SUCCESS before downloading", Errors(download));

        Thread.Sleep(2000);
        download.ExpireSolution(true);
        Assert.Empty(download.RuntimeMessages);
        // Submit gave no scenario, and the file name shows ssp245 was used.
        Assert.Equal(Path.Combine(_dir, "site_ssp245_2050.stat"), Output(download, "STAT"));
    }

    [Fact]
    public void SingleJob_RejectsBadYearsAndAMissingEpwWithoutCharging()
    {
        // All three inputs are rejected before anything is submitted, so the balance stays at 20.
        Assert.Equal("Cannot parse 'abc' as a year", Errors(Solve("FW SelviRel", Weather("Year=abc"))));
        Assert.Equal("Future year must be between 2035 and 2090", Errors(Solve("FW SelviRel", Weather("Year=2091"))));
        Assert.StartsWith("EPW file not found", Errors(Solve("FW SelviRel", Weather($"EPW={_dir}/none.epw"))));
        Assert.Equal("20", Credits());
    }

    [Fact]
    public void ServiceError_IsShownOnceAndTheNextSolveTriesAgain()
    {
        // The service's 401 detail is shown unchanged.
        var job = Finish(Solve("FW SelviRel", Weather("Key=fw_unknown")));
        Assert.Equal("Invalid API key", Errors(job));

        // Solving again clears the old message, shows "Starting..." and, once finished, gives the
        // same single error rather than a second copy.
        job.ExpireSolution(true);
        Assert.Empty(job.RuntimeMessages);
        Assert.Equal("Starting...", job.Message);
        Assert.Equal("Invalid API key", Errors(Finish(job)));
    }

    [Fact]
    public void TooFewCreditsAndAFailedJob_ShowTheServiceText()
    {
        // 6 years × 4 scenarios is 24 credits against 20 available; the service rejects the
        // request before charging.
        var batch = Finish(Solve("FW Batch", "Key=fw_demo", $"EPW={Epw}", "Years=2035,2040,2050,2060,2070,2080",
            "SSPs=ssp126,ssp245,ssp370,ssp585", $"Dir={_dir}", "Run=true"));
        Assert.Equal("Not enough credits: 24 needed, 20 available", Errors(batch));

        File.WriteAllText(Path.Combine(_dir, "notes.epw"), "not a weather file\n");
        // The first line is not a LOCATION line, so the job fails and its error text follows the
        // "Job FAILED: " prefix.
        var job = Finish(Solve("FW SelviRel", Weather($"EPW={_dir}/notes.epw")));
        Assert.Equal("Job FAILED: The upload is not an EPW file: its first line is not a LOCATION line", Errors(job));
    }
}
