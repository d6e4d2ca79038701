/*
 * Supplies the plugin metadata Grasshopper reads to list this assembly: its name, description,
 * author and version.
 */
using System;
using Grasshopper.Kernel;

namespace SelviRel.Grasshopper;

public class SelviRelInfo : GH_AssemblyInfo
{
    public override string Name => "SelviRel";

    public override string Description =>
        "Generate future climate-adjusted EPW, DDY, and STAT weather files using the SelviRel.co API. " +
        "Powered by CMIP6 climate projections.";

    /// <summary>
    /// This fixed GUID identifies the plugin assembly to Grasshopper, so it must stay the same
    /// across builds.
    /// </summary>
    public override Guid Id => new Guid("8f3a6b2c-d1e4-4f5a-9c7b-2e8d0f1a3b5c");

    public override string AuthorName => "Zenvidex Incorporated";

    public override string AuthorContact => "support@climate-files.example";

    public override string Version => "1.0.2";
}
