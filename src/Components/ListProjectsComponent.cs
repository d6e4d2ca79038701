/*
 * Fetches the projects in the account for the supplied access token through FwClient and emits
 * their names and IDs as two lists. The request blocks the solver until it completes, and any
 * failure is shown as an error message on the component rather than thrown.
 */
using System;
using System.Linq;
using Grasshopper.Kernel;
using SelviRel.Grasshopper.Api;

namespace SelviRel.Grasshopper.Components;

public class ListProjectsComponent : GH_Component
{
    public ListProjectsComponent()
        : base("FW List Projects", "FW Projects",
               "List all projects in your SelviRel.co account. Returns project names and IDs.",
               "SelviRel", "Utilities") { }

    public override Guid ComponentGuid => new Guid("a1b2c3d4-0007-4000-8000-000000000007");
    public override GH_Exposure Exposure => GH_Exposure.secondary;

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddTextParameter("API Key", "Key", "Personal Access Token", GH_ParamAccess.item);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddTextParameter("Names", "Names", "Project names", GH_ParamAccess.list);
        pManager.AddTextParameter("IDs", "IDs", "Project IDs", GH_ParamAccess.list);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        string pat = null;
        // With no key connected the solve ends here and both outputs stay empty.
        if (!DA.GetData(0, ref pat)) return;

        try
        {
            // GetAwaiter().GetResult() waits on the solver thread, so the canvas stays blocked for
            // as long as the request takes.
            var projects = FwClient.ListProjectsAsync(pat).GetAwaiter().GetResult();

            // Names and IDs come from the same sequence in the same order, so index i in both
            // outputs describes one project.
            DA.SetDataList(0, projects.Select(p => p.Name).ToList());
            DA.SetDataList(1, projects.Select(p => p.Id).ToList());
            Message = $"{projects.Count} projects";
        }
        catch (FwError fe) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, fe.Message); }
        catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message); }
    }
}
