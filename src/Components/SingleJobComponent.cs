/*
 * Submits a future-weather job through FwClient on a background task and reports its progress and
 * results across repeated solves. With Run true, the first solve checks the inputs, marks the
 * component as running and starts the task, then returns without outputs. The task writes the
 * status, result and error fields and calls ScheduleRefresh, which expires the component so that
 * later solves read those fields. A hash of the inputs lets later solves re-emit cached results
 * without submitting another job. SetOutputs sorts the returned paths into outputs by file
 * extension.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using SelviRel.Grasshopper.Api;

namespace SelviRel.Grasshopper.Components;

public class SingleJobComponent : GH_Component
{
    /// <summary>
    /// True from the start of a job until the background task's finally block; while set, no new
    /// job is started.
    /// </summary>
    private bool _isRunning = false;
    /// <summary>
    /// Null until a job succeeds, and cleared again when a new run starts.
    /// </summary>
    private List<string>? _resultPaths = null;
    /// <summary>
    /// Set by the background task on failure, and shown once by a later solve before it is cleared.
    /// </summary>
    private string? _errorMessage = null;
    private string? _statusMessage = null;
    private System.Threading.CancellationTokenSource? _cts;
    /// <summary>
    /// Inputs of the most recently started job, used to decide whether the cached results still
    /// match.
    /// </summary>
    private string? _lastInputHash = null;

    public SingleJobComponent()
        : base("FW SelviRel",
               "FW Weather",
               "Generate a future climate-adjusted EPW weather file. " +
               "Submits a job to SelviRel.co, waits for completion, and downloads results. " +
               "Each run uses 1 credit. Set Run to True to execute.",
               "SelviRel",
               "Main") { }

    public override Guid ComponentGuid => new Guid("a1b2c3d4-0002-4000-8000-000000000002");
    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddTextParameter("API Key", "Key",
            "Personal Access Token starting with 'fw_'", GH_ParamAccess.item);
        pManager.AddTextParameter("EPW Path", "EPW",
            "Path to a historical EPW weather file", GH_ParamAccess.item);
        pManager.AddTextParameter("Future Year", "Year",
            "Target future year (2035-2090)", GH_ParamAccess.item);
        pManager.AddTextParameter("Scenario", "SSP",
            "Climate scenario: ssp126, ssp245, ssp370, or ssp585", GH_ParamAccess.item,
            "ssp245");
        pManager.AddTextParameter("Output Dir", "Dir",
            "Directory where result files will be saved", GH_ParamAccess.item);
        pManager.AddTextParameter("DDY Path", "DDY",
            "Optional path to a historical DDY file for future DDY generation", GH_ParamAccess.item);
        // Index 5 is the DDY input because parameters are numbered in the order they are added,
        // and the DA.GetData indices below follow the same order.
        pManager[5].Optional = true;
        pManager.AddTextParameter("Job Name", "Name",
            "Optional label for this job", GH_ParamAccess.item);
        pManager[6].Optional = true;
        pManager.AddTextParameter("Project Name", "Proj",
            "Optional project name (created automatically if it doesn't exist)", GH_ParamAccess.item);
        pManager[7].Optional = true;
        // Defaults to false, so a new component stays idle until Run is switched on.
        pManager.AddBooleanParameter("Run", "Run",
            "Set to True to execute. Each run uses 1 credit.", GH_ParamAccess.item, false);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddTextParameter("EPW Path", "EPW",
            "Path to the generated future EPW file", GH_ParamAccess.item);
        pManager.AddTextParameter("DDY Path", "DDY",
            "Path to the generated future DDY file (empty if not requested)", GH_ParamAccess.item);
        pManager.AddTextParameter("STAT Path", "STAT",
            "Path to the generated STAT file", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // --- 1. Parse inputs ---
        string pat = null, epwPath = null;
        int futureYear = 0;
        string scenario = null, outputDir = null;
        string ddyPath = null, jobName = null, projectName = null;
        string yearStr = null;
        bool run = false;

        if (!DA.GetData(0, ref pat)) return;
        if (!DA.GetData(1, ref epwPath)) return;
        if (!DA.GetData(2, ref yearStr)) return;
        // The year arrives as text: " 2050 " trims to 2050 and parses, while "2050.5" fails and
        // stops the solve.
        if (!int.TryParse(yearStr?.Trim(), out futureYear))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Cannot parse '{yearStr}' as a year");
            return;
        }
        if (!DA.GetData(3, ref scenario)) return;
        if (!DA.GetData(4, ref outputDir)) return;
        // Optional inputs ignore the GetData result, so they stay null when unconnected.
        DA.GetData(5, ref ddyPath);
        DA.GetData(6, ref jobName);
        DA.GetData(7, ref projectName);
        if (!DA.GetData(8, ref run)) return;

        // --- 2. If not running, just re-emit previous outputs or show idle ---
        if (!run)
        {
            // While a job is running, a solve with Run false outputs nothing; once it finishes,
            // cached paths are still emitted.
            if (_resultPaths != null && !_isRunning)
            {
                SetOutputs(DA);
                return;
            }
            Message = "Idle (set Run=True)";
            return;
        }

        // --- 3. Detect input changes ---
        var inputHash = $"{pat}|{epwPath}|{futureYear}|{scenario}|{outputDir}|{ddyPath}|{jobName}|{projectName}";
        // Requiring no pending error keeps a failed run from being taken as cached.
        if (_resultPaths != null && !_isRunning && _errorMessage == null && inputHash == _lastInputHash)
        {
            // Inputs unchanged and result is cached — emit immediately
            SetOutputs(DA);
            return;
        }

        // --- 4. Check for error from previous run ---
        if (_errorMessage != null && !_isRunning)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, _errorMessage);
            _errorMessage = null;
            return;
        }

        // --- 5. Already running? Show status ---
        if (_isRunning)
        {
            Message = _statusMessage ?? "Working...";
            return;
        }

        // --- 6. Fresh run — validate and start ---
        if (!System.IO.File.Exists(epwPath))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"EPW file not found: {epwPath}");
            return;
        }
        // The range is checked only for fresh runs, after the cache and status checks.
        if (futureYear < 2035 || futureYear > 2090)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Future year must be between 2035 and 2090");
            return;
        }

        // Reset for fresh run
        _isRunning = true;
        _resultPaths = null;
        _errorMessage = null;
        _lastInputHash = inputHash;
        _cts = new System.Threading.CancellationTokenSource();
        Message = "Starting...";

        var sw = System.Diagnostics.Stopwatch.StartNew();

        // The task is not awaited: this solve returns at once, and every exception is caught
        // inside the lambda.
        _ = Task.Run(async () =>
        {
            try
            {
                // Resolve project
                string resolvedProjectId = null;
                // A project is looked up only when a name is given; otherwise the job is sent with
                // a null project ID.
                if (!string.IsNullOrWhiteSpace(projectName))
                {
                    _statusMessage = "Resolving project...";
                    ScheduleRefresh();
                    resolvedProjectId = await FwClient.ResolveProjectAsync(
                        pat, projectName, _cts.Token);
                }

                // Whitespace-only optional inputs become null. Polling runs every 2000 ms up to
                // 300000 ms, which allows about 150 polls in five minutes.
                var paths = await FwClient.RunFullWorkflowAsync(
                    pat: pat,
                    epwPath: epwPath,
                    futureYear: futureYear,
                    outputDir: outputDir,
                    scenario: scenario,
                    accountId: null,
                    ddyPath: string.IsNullOrWhiteSpace(ddyPath) ? null : ddyPath,
                    name: string.IsNullOrWhiteSpace(jobName) ? null : jobName,
                    projectId: resolvedProjectId,
                    pollIntervalMs: 2000,
                    pollTimeoutMs: 300000,
                    onStatus: status =>
                    {
                        // Each status update stores the text and requests a refresh, so the next
                        // solve shows it in Message.
                        _statusMessage = status;
                        ScheduleRefresh();
                    },
                    ct: _cts.Token);

                // Results are stored before finally clears _isRunning, so the refresh solve finds
                // them ready to emit.
                _resultPaths = paths;
                // An elapsed time of 42.6 s formats with F0 as "Done (43s)".
                _statusMessage = $"Done ({sw.Elapsed.TotalSeconds:F0}s)";
            }
            catch (OperationCanceledException)
            {
                // Cancellation leaves no error and no results, so the next Run=True solve starts a
                // new job.
                _statusMessage = "Cancelled";
            }
            catch (FwError fe)
            {
                _errorMessage = fe.Message;
                _statusMessage = "Error";
            }
            catch (Exception ex)
            {
                _errorMessage = $"Unexpected error: {ex.Message}";
                _statusMessage = "Error";
            }
            finally
            {
                // This runs on success and on failure, so a later solve always sees the job as
                // finished.
                _isRunning = false;
                ScheduleRefresh();
            }
        });
    }

    /// <summary>
    /// Write cached results to the output parameters.
    /// </summary>
    private void SetOutputs(IGH_DataAccess DA)
    {
        // Each output defaults to an empty string, so a job without a DDY file yields "" on that
        // output.
        string epwOut = "", ddyOut = "", statOut = "";
        if (_resultPaths != null)
        {
            foreach (var p in _resultPaths)
            {
                // The extension is compared case-insensitively; if two paths share an extension,
                // the later one wins.
                var ext = System.IO.Path.GetExtension(p).ToLowerInvariant();
                if (ext == ".epw") epwOut = p;
                else if (ext == ".ddy") ddyOut = p;
                else if (ext == ".stat") statOut = p;
            }
        }
        DA.SetData(0, epwOut);
        DA.SetData(1, ddyOut);
        DA.SetData(2, statOut);
        Message = _statusMessage ?? "Done";
    }

    /// <summary>
    /// Schedule a solution in 100 ms that expires this component.
    /// </summary>
    private void ScheduleRefresh()
    {
        // With no owning document, no solution is scheduled and the component is not refreshed.
        var doc = OnPingDocument();
        // The scheduled solution runs after 100 ms and expires this component, so SolveInstance
        // runs again and reads the updated fields.
        doc?.ScheduleSolution(100, _ => ExpireSolution(false));
    }
}
