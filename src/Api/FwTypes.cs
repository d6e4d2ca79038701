using System;
using System.Collections.Generic;

namespace SelviRel.Grasshopper.Api;

/// <summary>
/// A failed call to the SelviRel service; the message is the service's own text.
/// </summary>
public class FwError(string message) : Exception(message);

public record FwUser(string Id, string Email, int Credits);

public record FwProject(string Id, string Name);

public record FwJob(string Id, string Status, int Year, string Scenario, string? Name, string? ProjectId,
    string? Error, List<string> Files);

public record FwSubmitResult(List<FwJob> Jobs, int TotalCreditsUsed);

public class BatchResult
{
    /// <summary>Downloaded paths by subdirectory of the output directory, one per finished job.</summary>
    public Dictionary<string, List<string>> Files { get; } = new();
    public string Summary { get; set; } = "";
    public int CreditsUsed { get; set; }
}
