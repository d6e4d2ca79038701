/*
 * Looks up one job's status by ID and returns the status text along with the whole result
 * serialized as JSON. Each solve makes one blocking request, so repeated polling depends on
 * something outside re-solving the component, such as a Timer.
 */
using System;
using System.Text.Json;
using SelviRel.Grasshopper.Api;
using Grasshopper.Kernel;

namespace SelviRel.Grasshopper.Components;

public class CheckStatusComponent : GH_Component
{
    public CheckStatusComponent()
        : base("FW Check Status", "FW Status",
            "Check the status of a SelviRel job. " +
            "Returns PENDING, RUNNING, SUCCESS, FAILED, or CANCELLED. Wire to a Grasshopper Timer for auto-polling.",
            "SelviRel", "Advanced")
    { }

    public override Guid ComponentGuid => new Guid("a1b2c3d4-0005-4000-8000-000000000005");
    public override GH_Exposure Exposure => GH_Exposure.quarternary;

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddTextParameter("API Key", "Key", "Personal Access Token", GH_ParamAccess.item);
        pManager.AddTextParameter("Job ID", "ID", "Job ID from FW Submit Job", GH_ParamAccess.item);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddTextParameter("Status", "Status", "Job status: PENDING, RUNNING, SUCCESS, FAILED, or CANCELLED", GH_ParamAccess.item);
        pManager.AddTextParameter("Job Info", "Info", "Full job details as JSON", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        string? pat = null; string? jobId = null;
        if (!DA.GetData(0, ref pat)) return;
        if (!DA.GetData(1, ref jobId)) return;

        try
        {
            // Blocks the canvas until the server answers. Both FwError and other exceptions are
            // reported with their message only.
            var result = FwClient.CheckStatusAsync(pat!, jobId!).GetAwaiter().GetResult();
            DA.SetData(0, result.Status);
            // Serializes the entire result object with default System.Text.Json settings, so
            // property names appear as declared on the type.
            DA.SetData(1, JsonSerializer.Serialize(result));
            // Showing the status on the component lets a polling user watch progress without
            // connecting a panel.
            Message = result.Status;
        }
        catch (FwError ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message); }
        catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message); }
    }
}
