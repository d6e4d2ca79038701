// Stand-in for the Grasshopper SDK (namespace Grasshopper.Kernel), which no registry serves and
// whose host, a CAD program, is not rebuilt. It holds only the members the SelviRel plug-in calls,
// plus the few that examples/Canvas and the tests need to put a component in a document, set its
// inputs, solve it, run the solutions it schedules and read its outputs and runtime messages.
using System.Collections;
using System.Globalization;

namespace Grasshopper.Kernel;

public enum GH_ParamAccess { item, list }

public enum GH_Exposure { primary, secondary, quarternary }

public enum GH_RuntimeMessageLevel { Error }

public abstract class GH_AssemblyInfo
{
    public virtual string Name => "";
    public virtual string Description => "";
    public virtual Guid Id => Guid.Empty;
    public virtual string AuthorName => "";
    public virtual string AuthorContact => "";
    public virtual string Version => "";
}

public class GH_Param(string name, string nickName, string description, GH_ParamAccess access, Type type, object? defaultValue)
{
    public string Name => name;
    public string NickName => nickName;
    public string Description => description;
    public GH_ParamAccess Access => access;
    public Type Type => type;
    public bool Optional { get; set; }
    public List<object> Data { get; } = new();

    /// <summary>The data a solution reads: the values given, else the default.</summary>
    internal List<object> Values => Data.Count == 0 && defaultValue != null ? [defaultValue] : Data;
}

public abstract class GH_ParamManager
{
    internal List<GH_Param> Params { get; } = new();

    public GH_Param this[int index] => Params[index];

    protected void Add(string name, string nickname, string description, GH_ParamAccess access, Type type, object? defaultValue = null) =>
        Params.Add(new GH_Param(name, nickname, description, access, type, defaultValue));

    public void AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string? defaultValue = null) =>
        Add(name, nickname, description, access, typeof(string), defaultValue);
}

public class GH_InputParamManager : GH_ParamManager
{
    public void AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool defaultValue) =>
        Add(name, nickname, description, access, typeof(bool), defaultValue);
}

public class GH_OutputParamManager : GH_ParamManager
{
    public void AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) =>
        Add(name, nickname, description, access, typeof(int));
}

public interface IGH_DataAccess
{
    bool GetData<T>(int index, ref T destination);
    bool GetDataList<T>(int index, List<T> list);
    void SetData(int index, object? data);
    void SetDataList(int index, IEnumerable data);
}

public abstract class GH_Component
{
    private readonly GH_InputParamManager _input = new();
    private readonly GH_OutputParamManager _output = new();

    protected GH_Component(string name, string nickname, string description, string category, string subCategory)
    {
        (Name, NickName, Description, Category, SubCategory) = (name, nickname, description, category, subCategory);
        RegisterInputParams(_input);
        RegisterOutputParams(_output);
    }

    public string Name { get; }
    public string NickName { get; }
    public string Description { get; }
    public string Category { get; }
    public string SubCategory { get; }
    public abstract Guid ComponentGuid { get; }
    public virtual GH_Exposure Exposure => GH_Exposure.primary;
    public string? Message { get; set; }
    public IReadOnlyList<GH_Param> Inputs => _input.Params;
    public IReadOnlyList<GH_Param> Outputs => _output.Params;
    public List<(GH_RuntimeMessageLevel Level, string Text)> RuntimeMessages { get; } = new();
    internal GH_Document? Document { get; set; }
    internal bool Expired { get; set; } = true;

    protected abstract void RegisterInputParams(GH_InputParamManager pManager);
    protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
    protected abstract void SolveInstance(IGH_DataAccess DA);

    public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) => RuntimeMessages.Add((level, text));

    public GH_Document? OnPingDocument() => Document;

    public void ExpireSolution(bool recompute)
    {
        Expired = true;
        if (recompute) Document?.NewSolution();
    }

    /// <summary>Sets an input from text, cast to the input's type; several texts make a list.</summary>
    public void SetInput(string nickName, params string[] texts)
    {
        var param = Inputs.FirstOrDefault(p => p.NickName == nickName)
            ?? throw new ArgumentException($"{NickName} has no input '{nickName}'");
        param.Data.Clear();
        param.Data.AddRange(texts.Select(t => Convert.ChangeType(t, param.Type, CultureInfo.InvariantCulture)));
        Expired = true;
    }

    /// <summary>As in Grasshopper, a new solution first clears the old outputs and runtime messages.</summary>
    internal void Solve()
    {
        Expired = false;
        RuntimeMessages.Clear();
        foreach (var param in Outputs) param.Data.Clear();
        SolveInstance(new DataAccess(this));
    }

    private sealed class DataAccess(GH_Component component) : IGH_DataAccess
    {
        public bool GetData<T>(int index, ref T destination)
        {
            var values = component.Inputs[index].Values;
            if (values.Count == 0) return false;
            destination = (T)values[0];
            return true;
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            var values = component.Inputs[index].Values;
            list.AddRange(values.Cast<T>());
            return values.Count > 0;
        }

        public void SetData(int index, object? data) => SetDataList(index, data == null ? Array.Empty<object>() : new[] { data });

        public void SetDataList(int index, IEnumerable data)
        {
            var output = component.Outputs[index].Data;
            output.Clear();
            output.AddRange(data.Cast<object>());
        }
    }
}

public class GH_Document
{
    private readonly List<GH_Component> _objects = new();
    private readonly List<Action<GH_Document>> _scheduled = new();
    private DateTime _scheduledAt;

    public void AddObject(GH_Component component)
    {
        component.Document = this;
        _objects.Add(component);
    }

    /// <summary>Solves every expired component on the calling thread.</summary>
    public void NewSolution()
    {
        foreach (var component in _objects.Where(c => c.Expired).ToList()) component.Solve();
    }

    /// <summary>May be called from any thread; the solution runs in RunScheduledSolution.</summary>
    public void ScheduleSolution(int delay, Action<GH_Document> callback)
    {
        lock (_scheduled)
        {
            var at = DateTime.UtcNow.AddMilliseconds(delay);
            if (_scheduled.Count == 0 || at < _scheduledAt) _scheduledAt = at;
            _scheduled.Add(callback);
            Monitor.PulseAll(_scheduled);
        }
    }

    /// <summary>
    /// Waits up to <paramref name="timeout"/> for a scheduled solution, then runs its callbacks and
    /// the solution on the calling thread; false when none came.
    /// </summary>
    public bool RunScheduledSolution(TimeSpan timeout)
    {
        DateTime at;
        lock (_scheduled)
        {
            if (_scheduled.Count == 0 && !Monitor.Wait(_scheduled, timeout)) return false;
            at = _scheduledAt;
        }
        var wait = at - DateTime.UtcNow;
        if (wait > TimeSpan.Zero) Thread.Sleep(wait);
        List<Action<GH_Document>> callbacks;
        lock (_scheduled)
        {
            callbacks = [.. _scheduled];
            _scheduled.Clear();
        }
        foreach (var callback in callbacks) callback(this);
        NewSolution();
        return true;
    }
}
