// The start: does Grasshopper's part for the SelviRel plug-in. With no argument it prints the plug-in's
// info and components; with a component's name or nickname and Nick=value inputs it solves that
// component and then the solutions it schedules, until none has come for 10 s.
using Grasshopper.Kernel;
using static Canvas.Canvas;

try
{
    if (args.Length == 0)
    {
        var info = Info();
        Console.WriteLine($"{info.Name} {info.Version} by {info.AuthorName} ({info.AuthorContact}), id {info.Id}");
        Console.WriteLine(info.Description);
        foreach (var c in Components())
            Console.WriteLine($"{c.Name} ({c.NickName}): tab {c.Category}, panel {c.SubCategory}, {c.Exposure}");
        return 0;
    }

    var component = Create(args[0]);
    var document = component.OnPingDocument()!;
    SetInputs(component, args[1..]);
    document.NewSolution();
    Console.Write(Report(component));
    while (document.RunScheduledSolution(TimeSpan.FromSeconds(10)))
        Console.Write(Report(component));
    return 0;
}
catch (Exception ex) when (ex is ArgumentException or FormatException)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}
