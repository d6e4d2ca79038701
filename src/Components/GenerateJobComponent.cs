/*
 * Submits a single generation job and returns its ID and credit cost at once, without waiting for
 * the job to finish. Inputs are read and the year parsed first. Only with Run set does it check
 * the EPW file, resolve an optional project name to its ID and submit. Each step blocks the solve,
 * and the job ID is meant for the status and download components. Every solve with Run still True
 * submits another job.
 */
using System;
using System.IO;
using SelviRel.Grasshopper.Api;
using Grasshopper.Kernel;

namespace SelviRel.Grasshopper.Components;

public class GenerateJobComponent : GH_Component
{
    public GenerateJobComponent()
        : base("FW Submit Job", "FW Submit",
            "Submit a weather generation job to SelviRel.co. Returns immediately with a job ID. " +
            "Use FW Check Status to poll, then FW Download Results to retrieve files.",
            "SelviRel", "Advanced")
    { }

    public override Guid ComponentGuid => new Guid("a1b2c3d4-0004-4000-8000-000000000004");
    public override GH_Exposure Exposure => GH_Exposure.quarternary;

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddTextParameter("API Key", "Key", "Personal Access Token", GH_ParamAccess.item);
        pManager.AddTextParameter("EPW Path", "EPW", "Path to historical EPW", GH_ParamAccess.item);
        // The year is taken as text and parsed below, so a panel value like " 2050 " works after
        // trimming.
        pManager.AddTextParameter("Future Year", "Year", "Target year (2035-2090)", GH_ParamAccess.item);
        // Defaults to "ssp245" when nothing is connected.
        pManager.AddTextParameter("Scenario", "SSP", "Climate scenario", GH_ParamAccess.item, "ssp245");
        pManager.AddTextParameter("DDY Path", "DDY", "Optional DDY path", GH_ParamAccess.item);
        pManager[4].Optional = true;
        pManager.AddTextParameter("Job Name", "Name", "Optional label", GH_ParamAccess.item);
        pManager[5].Optional = true;
        pManager.AddTextParameter("Project Name", "Proj", "Optional project name", GH_ParamAccess.item);
        pManager[6].Optional = true;
        pManager.AddBooleanParameter("Run", "Run", "Set True to submit", GH_ParamAccess.item, false);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddTextParameter("Job ID", "ID", "Job UUID for polling", GH_ParamAccess.item);
        pManager.AddIntegerParameter("Credits Used", "Credits", "Credits consumed", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        string? pat = null; string? epwPath = null; string? yearStr = null; string? scenario = null;
        string? ddyPath = null; string? jobName = null; string? projectName = null;
        bool run = false;

        if (!DA.GetData(0, ref pat)) return;
        if (!DA.GetData(1, ref epwPath)) return;
        if (!DA.GetData(2, ref yearStr)) return;
        // Parsing happens before the Run check, so an unparsable year shows an error even while
        // idle.
        if (!int.TryParse(yearStr?.Trim(), out var year))
        { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Cannot parse '{yearStr}' as a year"); return; }
        if (!DA.GetData(3, ref scenario)) return;
        DA.GetData(4, ref ddyPath);
        DA.GetData(5, ref jobName);
        DA.GetData(6, ref projectName);
        if (!DA.GetData(7, ref run)) return;

        if (!run) { Message = "Idle"; return; }
        // File.Exists returns false for a null or empty path, so this also catches an EPW input
        // that resolved to nothing.
        if (!File.Exists(epwPath))
        { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"EPW not found: {epwPath}"); return; }

        try
        {
            string? projectUuid = null;
            // Whitespace-only project names count as none, and the same rule turns blank DDY paths
            // and job names into null below.
            if (!string.IsNullOrWhiteSpace(projectName))
                projectUuid = FwClient.ResolveProjectAsync(pat!, projectName!).GetAwaiter().GetResult();

            var resp = FwClient.SubmitJobAsync(pat!, epwPath!, year, scenario!, null,
                string.IsNullOrWhiteSpace(ddyPath) ? null : ddyPath,
                string.IsNullOrWhiteSpace(jobName) ? null : jobName,
                projectUuid).GetAwaiter().GetResult();

            // The response holds a list of jobs; only the first one's ID is output.
            DA.SetData(0, resp.Jobs[0].Id);
            DA.SetData(1, resp.TotalCreditsUsed);
            Message = "Submitted";
        }
        catch (FwError ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message); }
        catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message); }
    }
}
