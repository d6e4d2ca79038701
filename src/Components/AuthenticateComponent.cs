/*
 * Checks an API key against the service and returns the account's email, credit count and ID on
 * three outputs, showing the credit count as the component's message. The call blocks the solve
 * until the server answers, and any failure becomes an error balloon with no outputs set.
 */
using System;
using SelviRel.Grasshopper.Api;
using Grasshopper.Kernel;

namespace SelviRel.Grasshopper.Components;

public class AuthenticateComponent : GH_Component
{
    public AuthenticateComponent()
        : base("FW Authenticate", "FW Auth",
            "Validate a SelviRel.co API key (Personal Access Token) and return user info including email and credit balance. " +
            "Get your API key at https://app.climate-files.example under API > API Keys.",
            "SelviRel", "Utilities")
    { }

    /// <summary>
    /// Grasshopper matches saved definitions to this component by this GUID, so changing it breaks
    /// existing files that use the component.
    /// </summary>
    public override Guid ComponentGuid => new Guid("a1b2c3d4-0001-4000-8000-000000000001");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddTextParameter("API Key", "Key", "Personal Access Token starting with 'fw_'", GH_ParamAccess.item);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddTextParameter("Email", "Email", "Account email address", GH_ParamAccess.item);
        pManager.AddIntegerParameter("Credits", "Credits", "Available credits", GH_ParamAccess.item);
        pManager.AddTextParameter("User ID", "ID", "User account ID", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        string? pat = null;
        if (!DA.GetData(0, ref pat)) return;

        try
        {
            // GetAwaiter().GetResult() waits synchronously and rethrows the original exception
            // rather than an AggregateException, so the FwError catch below can see it.
            var user = FwClient.AuthenticateAsync(pat!).GetAwaiter().GetResult();
            DA.SetData(0, user.Email);
            DA.SetData(1, user.Credits);
            DA.SetData(2, user.Id);
            Message = $"{user.Credits} credits";
        }
        catch (FwError ex)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
        }
        catch (Exception ex)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Unexpected error: {ex.Message}");
        }
    }
}
