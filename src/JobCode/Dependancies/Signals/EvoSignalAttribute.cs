/*
 * Marks a method that SignalDispatcher calls when the signal of that name is sent.
 */
namespace DalriNex.EvoMini.JobCode.Dependancies.Signals;

[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public class EvoSignalAttribute : Attribute
{
    public string Name { get; }

    public EvoSignalAttribute(string name)
    {
        Name = name;
    }
}
