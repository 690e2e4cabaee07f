/*
 * Sends a signal to every method of this program marked [EvoSignal(name)], called on the instance
 * that the request's services give for its class, with the signal's data.
 */
using System.Reflection;

namespace DalriNex.EvoMini.JobCode.Dependancies.Signals;

public class SignalDispatcher
{
    private static readonly MethodInfo[] _handlers = typeof(SignalDispatcher).Assembly.GetTypes()
        .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
        .Where(m => m.GetCustomAttributes<EvoSignalAttribute>().Any())
        .ToArray();

    private readonly IServiceProvider _services;

    public SignalDispatcher(IServiceProvider services)
    {
        _services = services;
    }

    public void Send(string name, Dictionary<string, object> data)
    {
        foreach (var method in _handlers.Where(m => m.GetCustomAttributes<EvoSignalAttribute>().Any(a => a.Name == name)))
            method.Invoke(_services.GetRequiredService(method.DeclaringType!), [data]);
    }
}
