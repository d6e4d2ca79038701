using System.Reflection;
using Grasshopper.Kernel;

namespace Canvas;

/// <summary>
/// Grasshopper's part, done through the Grasshopper stand-in: load the plug-in's assembly, find its
/// assembly info and components by reflection, feed a component's inputs and report what it shows.
/// </summary>
public static class Canvas
{
    public static readonly Assembly Plugin = Assembly.Load("SelviRel.Grasshopper");

    public static GH_AssemblyInfo Info() =>
        (GH_AssemblyInfo)Activator.CreateInstance(Plugin.GetTypes().Single(t => t.IsSubclassOf(typeof(GH_AssemblyInfo))))!;

    public static List<GH_Component> Components() =>
        Plugin.GetTypes().Where(t => t.IsSubclassOf(typeof(GH_Component)) && !t.IsAbstract)
            .Select(t => (GH_Component)Activator.CreateInstance(t)!).ToList();

    /// <summary>The component with this name or nickname, placed in a new document.</summary>
    public static GH_Component Create(string name)
    {
        var component = Components().FirstOrDefault(c => c.Name == name || c.NickName == name)
            ?? throw new ArgumentException($"No component named '{name}'");
        new GH_Document().AddObject(component);
        return component;
    }

    /// <summary>Sets inputs given as Nick=value; a nickname given twice makes a list.</summary>
    public static void SetInputs(GH_Component component, IEnumerable<string> inputs)
    {
        foreach (var input in inputs.Select(i => i.Split('=', 2)).GroupBy(pair => pair[0]))
        {
            if (input.Any(pair => pair.Length < 2)) throw new ArgumentException($"Give inputs as Nick=value, not '{input.Key}'");
            component.SetInput(input.Key, input.Select(pair => pair[1]).ToArray());
        }
    }

    public static string Report(GH_Component component) =>
        string.Join(Environment.NewLine,
            new[] { $"Message: {component.Message}" }
                .Concat(component.RuntimeMessages.Select(m => $"{m.Level}: {m.Text}"))
                .Concat(component.Outputs.Select(p => $"{p.NickName}: {string.Join("; ", p.Data)}"))) + Environment.NewLine;
}
