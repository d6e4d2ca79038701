/*
 * Runs a batch generation for every combination of the given years and scenarios on a background
 * task, so the canvas stays usable while the job runs. SolveInstance is entered many times: the
 * first pass with Run set starts the task, passes during the run show progress, and a pass after
 * completion lists the downloaded files. The task and SolveInstance share the fields below, and
 * the task calls ScheduleRefresh to make Grasshopper solve again, which is how its results reach
 * the outputs. The inputs are combined into one key string, so rerunning with unchanged inputs
 * reuses the cached result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SelviRel.Grasshopper.Api;
using Grasshopper.Kernel;

namespace SelviRel.Grasshopper.Components;

/// <summary>
/// Generates multiple selvirel files in one call using the batch API.
/// Provide lists of years and scenarios to generate all combinations.
/// </summary>
public class BatchJobComponent : GH_Component
{
    /// <summary>
    /// Set from the moment a task is started until its finally block runs; while it is set, new
    /// solves only echo the status message.
    /// </summary>
    private bool _isRunning;
    private BatchResult? _result;
    /// <summary>
    /// Holds the failure from the last task. The next solve with Run set reports it once and clears
    /// it, so the solve after that starts a fresh run.
    /// </summary>
    private string? _errorMessage;
    private string? _statusMessage;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Key of the inputs that produced _result, compared with the current inputs to decide whether
    /// a new run is needed.
    /// </summary>
    private string? _lastInputHash;

    public BatchJobComponent()
        : base("FW SelviRel Batch", "FW Batch",
            "Generate multiple selvirel files. Provide lists of years and scenarios to create " +
            "all combinations (e.g. [2050,2080] x [ssp245,ssp585] = 4 files). " +
            "Results are organized into subdirectories. Set Run to True to execute.",
            "SelviRel", "Main")
    { }

    public override Guid ComponentGuid => new Guid("a1b2c3d4-0003-4000-8000-000000000003");
    public override GH_Exposure Exposure => GH_Exposure.secondary;

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddTextParameter("API Key", "Key", "Personal Access Token starting with 'fw_'", GH_ParamAccess.item);
        pManager.AddTextParameter("EPW Path", "EPW", "Path to a historical EPW weather file", GH_ParamAccess.item);
        pManager.AddTextParameter("Future Years", "Years",
            "List of target future years (2035-2090)", GH_ParamAccess.list);
        pManager.AddTextParameter("Scenarios", "SSPs",
            "List of climate scenarios (ssp126, ssp245, ssp370, ssp585)", GH_ParamAccess.list);
        pManager.AddTextParameter("Output Dir", "Dir",
            "Base directory where result subdirectories will be created", GH_ParamAccess.item);
        pManager.AddTextParameter("DDY Path", "DDY", "Optional path to a historical DDY file", GH_ParamAccess.item);
        pManager[5].Optional = true;
        pManager.AddTextParameter("Job Name", "Name", "Optional label for this batch", GH_ParamAccess.item);
        pManager[6].Optional = true;
        pManager.AddTextParameter("Project Name", "Proj", "Optional project name", GH_ParamAccess.item);
        pManager[7].Optional = true;
        pManager.AddBooleanParameter("Run", "Run",
            "Set to True to execute. Credits are charged per year/scenario combination.", GH_ParamAccess.item, false);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddTextParameter("EPW Paths", "EPWs", "Paths to all generated future EPW files", GH_ParamAccess.list);
        pManager.AddTextParameter("DDY Paths", "DDYs", "Paths to all generated future DDY files", GH_ParamAccess.list);
        pManager.AddTextParameter("STAT Paths", "STATs", "Paths to all generated STAT files", GH_ParamAccess.list);
        pManager.AddTextParameter("Summary", "Info", "Completion summary (e.g. '4/4 completed, 4 credits used')", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        string? pat = null; string? epwPath = null;
        List<string> yearStrings = new(); List<string> scenarios = new();
        string? outputDir = null; string? ddyPath = null;
        string? jobName = null; string? projectName = null;
        bool run = false;

        if (!DA.GetData(0, ref pat)) return;
        if (!DA.GetData(1, ref epwPath)) return;
        if (!DA.GetDataList(2, yearStrings)) return;
        var scenariosInput = new List<string>();
        if (!DA.GetDataList(3, scenariosInput)) return;
        if (!DA.GetData(4, ref outputDir)) return;

        // Expand comma/newline-separated scenario entries into individual strings
        foreach (var entry in scenariosInput)
        {
            // Example: one entry "ssp245, ssp585" becomes "ssp245" and "ssp585"; empty pieces from
            // doubled separators are dropped.
            foreach (var s in entry.Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                scenarios.Add(s.Trim());
        }

        DA.GetData(5, ref ddyPath);
        DA.GetData(6, ref jobName);
        DA.GetData(7, ref projectName);
        if (!DA.GetData(8, ref run)) return;

        // Parse years — accept both "2050" and "2050, 2070, 2090" (comma-separated in one string)
        var years = new List<int>();
        foreach (var ys in yearStrings)
        {
            // Example: "2050, 2070;2090" yields 2050, 2070 and 2090. One unparsable piece stops
            // the whole solve, even when Run is False.
            var parts = ys.Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                if (!int.TryParse(part.Trim(), out int year))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Cannot parse '{part.Trim()}' as a year");
                    return;
                }
                years.Add(year);
            }
        }

        if (!run)
        {
            // With Run off, a finished result keeps its outputs on the canvas; otherwise the
            // outputs stay empty.
            if (_result != null && !_isRunning) { SetOutputs(DA); return; }
            Message = "Idle (set Run=True)";
            return;
        }

        // Example key with no DDY: "key|C:\a.epw|2050,2080|ssp245,ssp585|C:\out|". Job name and
        // project name are not part of it, so changing only those reuses the cached result.
        string inputHash = $"{pat}|{epwPath}|{string.Join(",", years)}|{string.Join(",", scenarios)}|{outputDir}|{ddyPath}";

        if (_result != null && !_isRunning && _errorMessage == null && inputHash == _lastInputHash)
        { SetOutputs(DA); return; }

        if (_errorMessage != null && !_isRunning)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, _errorMessage); _errorMessage = null; return;
        }

        // Handles the solves that ScheduleRefresh triggers while the task runs; they only show the
        // latest status.
        if (_isRunning) { Message = _statusMessage ?? "Working..."; return; }

        if (!File.Exists(epwPath))
        { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"EPW file not found: {epwPath}"); return; }

        // Years are range-checked only here, just before starting, so out-of-range years raise no
        // error while Run is False.
        foreach (var y in years)
        {
            if (y < 2035 || y > 2090)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Year {y} must be between 2035 and 2090"); return; }
        }

        // State is set before Task.Run, so a solve that happens before the task gets going already
        // sees the run as in progress.
        _isRunning = true;
        _result = null;
        _errorMessage = null;
        _lastInputHash = inputHash;
        _cts = new CancellationTokenSource();
        Message = "Starting...";

        // The task works on these copies, so later changes to the inputs do not alter the running
        // batch.
        var yearsArr = years.ToArray();
        var scenariosArr = scenarios.ToArray();
        var sw = Stopwatch.StartNew();

        Task.Run(async () =>
        {
            try
            {
                string? projectUuid = null;
                if (!string.IsNullOrWhiteSpace(projectName))
                {
                    _statusMessage = "Resolving project...";
                    ScheduleRefresh();
                    projectUuid = await FwClient.ResolveProjectAsync(pat!, projectName!, _cts.Token);
                }

                // Each progress callback from the workflow stores the status and requests a new
                // solve, so the message on the component updates.
                _result = await FwClient.RunBatchWorkflowAsync(
                    pat!, epwPath!, yearsArr, scenariosArr, outputDir!, null,
                    string.IsNullOrWhiteSpace(ddyPath) ? null : ddyPath,
                    string.IsNullOrWhiteSpace(jobName) ? null : jobName,
                    projectUuid, 4000, 300_000,
                    status => { _statusMessage = status; ScheduleRefresh(); },
                    _cts.Token);

                // Elapsed time is rounded to whole seconds, e.g. 83.4 s shows as "Done (83s)".
                _statusMessage = $"Done ({sw.Elapsed.TotalSeconds:F0}s) - {_result.Summary}";
            }
            catch (OperationCanceledException) { _statusMessage = "Cancelled"; }
            catch (FwError ex) { _errorMessage = ex.Message; _statusMessage = "Error"; }
            catch (Exception ex) { _errorMessage = $"Unexpected error: {ex.Message}"; _statusMessage = "Error"; }
            finally { _isRunning = false; ScheduleRefresh(); }
        });
    }

    /// <summary>
    /// Splits every path in the result by extension, ignoring case, into the three output lists.
    /// Other extensions are dropped, and a null result gives empty lists and an empty summary.
    /// </summary>
    private void SetOutputs(IGH_DataAccess DA)
    {
        // Separate files by type across all job/time subdirectories
        var epws = new List<string>();
        var ddys = new List<string>();
        var stats = new List<string>();
        if (_result?.Files != null)
        {
            foreach (var paths in _result.Files.Values)
            {
                foreach (var p in paths)
                {
                    var ext = Path.GetExtension(p).ToLowerInvariant();
                    if (ext == ".epw") epws.Add(p);
                    else if (ext == ".ddy") ddys.Add(p);
                    else if (ext == ".stat") stats.Add(p);
                }
            }
        }

        DA.SetDataList(0, epws);
        DA.SetDataList(1, ddys);
        DA.SetDataList(2, stats);
        DA.SetData(3, _result != null ? $"{_result.Summary}, {_result.CreditsUsed} credits used" : "");
        Message = _statusMessage ?? "Done";
    }

    /// <summary>
    /// Asks the owning document to run a new solution in 100 ms and expires this component within
    /// it, so SolveInstance runs again on Grasshopper's own schedule. Does nothing if the component
    /// is not on a document.
    /// </summary>
    private void ScheduleRefresh()
    {
        var doc = OnPingDocument();
        doc?.ScheduleSolution(100, _ => ExpireSolution(false));
    }
}
