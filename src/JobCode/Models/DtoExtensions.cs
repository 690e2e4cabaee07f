/*
 * Copies an entity's public properties into a new T, by name, where the types fit.
 */
namespace DalriNex.EvoMini.JobCode.Models;

public static class DtoExtensions
{
    public static T ToDTO<T>(this object source) where T : new()
    {
        var dto = new T();
        foreach (var property in typeof(T).GetProperties().Where(p => p.CanWrite))
        {
            var from = source.GetType().GetProperty(property.Name);
            if (from != null && property.PropertyType.IsAssignableFrom(from.PropertyType))
                property.SetValue(dto, from.GetValue(source));
        }
        return dto;
    }
}
