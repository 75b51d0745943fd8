using System.Reflection;

namespace LantaNix.Playout.Application.Tests;

/// <summary>
/// Interface fake for the persistence and decoder ports: each member a test cares about answers
/// through a handler keyed by method name, every call is recorded, and any other call fails.
/// </summary>
public class Fake<T> : DispatchProxy where T : class
{
    private readonly Dictionary<string, Func<object?[], object?>> _handlers = new(StringComparer.Ordinal);

    public List<(string Name, object?[] Args)> Calls { get; } = [];

    public T Object => (T)(object)this;

    public static Fake<T> Create() => (Fake<T>)(object)Create<T, Fake<T>>();

    public Fake<T> On(string name, Func<object?[], object?> handler)
    {
        _handlers[name] = handler;
        return this;
    }

    public IEnumerable<object?[]> CallsTo(string name) => Calls.Where(call => call.Name == name).Select(call => call.Args);

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        var name = targetMethod!.Name;
        lock (Calls) Calls.Add((name, args ?? []));
        return _handlers.TryGetValue(name, out var handler)
            ? handler(args ?? [])
            : throw new NotSupportedException($"{typeof(T).Name}.{name} was not expected.");
    }
}
