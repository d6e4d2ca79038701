/*
 * Downloads a finished job's result files into a directory and sorts the returned paths onto the
 * EPW, DDY and STAT outputs by extension. Nothing is fetched until Run is True, and the download
 * blocks the solve. Every solve with Run still True calls the download again.
 */
using System;
using System.IO;
using SelviRel.Grasshopper.Api;
using Grasshopper.Kernel;

namespace SelviRel.Grasshopper.Components;

public class DownloadResultsComponent : GH_Component
{
    public DownloadResultsComponent()
        : base("FW Download Results", "FW Download",
            "Download result files (EPW, DDY, STAT) for a completed SelviRel job. The job must have status SUCCESS before downloading.",
            "SelviRel", "Advanced")
    { }

    public override Guid ComponentGuid => new Guid("a1b2c3d4-0006-4000-8000-000000000006");
    public override GH_Exposure Exposure => GH_Exposure.quarternary;

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddTextParameter("API Key", "Key", "Personal Access Token", GH_ParamAccess.item);
        pManager.AddTextParameter("Job ID", "ID", "Completed job ID", GH_ParamAccess.item);
        pManager.AddTextParameter("Output Dir", "Dir", "Directory for downloaded files", GH_ParamAccess.item);
        pManager.AddBooleanParameter("Run", "Run", "Set True to download", GH_ParamAccess.item, false);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddTextParameter("EPW Path", "EPW", "Path to EPW file", GH_ParamAccess.item);
        pManager.AddTextParameter("DDY Path", "DDY", "Path to DDY file (if generated)", GH_ParamAccess.item);
        pManager.AddTextParameter("STAT Path", "STAT", "Path to STAT file", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        string? pat = null; string? jobId = null; string? outputDir = null; bool run = false;
        if (!DA.GetData(0, ref pat)) return;
        if (!DA.GetData(1, ref jobId)) return;
        if (!DA.GetData(2, ref outputDir)) return;
        if (!DA.GetData(3, ref run)) return;

        // Required inputs are read before this check, so a missing key, job ID or directory leaves
        // the component silent even when idle.
        if (!run) { Message = "Idle"; return; }

        try
        {
            // Blocks the solve until the call returns, rethrowing the original exception for the
            // catches below.
            var paths = FwClient.DownloadResultsAsync(pat!, jobId!, outputDir!).GetAwaiter().GetResult();
            // Empty strings, not nulls, stand for file types the job did not return; for example,
            // a job without a DDY leaves the DDY output as "".
            string epw = "", ddy = "", stat = "";
            foreach (var p in paths)
            {
                // Extensions are compared in lower case, so "RESULT.EPW" counts as an EPW. If two
                // paths share an extension, the later one wins.
                var ext = Path.GetExtension(p).ToLowerInvariant();
                if (ext == ".epw") epw = p;
                else if (ext == ".ddy") ddy = p;
                else if (ext == ".stat") stat = p;
            }
            DA.SetData(0, epw);
            DA.SetData(1, ddy);
            DA.SetData(2, stat);
            // The count covers every returned path, including ones whose extensions match none of
            // the outputs.
            Message = $"Downloaded {paths.Count} files";
        }
        catch (FwError ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message); }
        catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message); }
    }
}
