/*
 * Global parameters. One ranking above the caller (its Level smaller than the caller's rank) is
 * refused and left out of lists; a Basic one cannot be deleted; a value must parse as its Type.
 */
namespace DalriNex.EvoMini.JobCode.Managers.Technical;

using System.Globalization;
using DalriNex.EvoMini.Context;
using DalriNex.EvoMini.Context.Technical;
using DalriNex.EvoMini.JobCode.Models.Technical.GlobalParameter;

public class GlobalParameterManager
{
    protected EvoDbContext _dbContext;

    public GlobalParameterManager(EvoDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// Reads the value with no level check. The only error is the 404 of _Find for an unknown code.
    /// </summary>
    public virtual string GetGlobalParameterValue(string code) => _Find(code).Value;

    /// <summary>
    /// The parameter: 404 when there is none, 403 when it ranks above the caller.
    /// </summary>
    public virtual GlobalParameter FetchGlobalParameter(string code, long loggedUserId)
    {
        var parameter = _Find(code);
        // A smaller Level ranks higher. With a caller rank of 2, a parameter of Level 1 is
        // refused, while Level 2 or 5 passes. A caller with no live role has rank int.MaxValue, so
        // only a parameter of that exact Level passes.
        if (parameter.Level < _dbContext.GetUserLevel(loggedUserId))
            throw new JobException($"Global parameter {code} has a greater level than yours", JobException.TypeError.Forbideen);
        return parameter;
    }

    public virtual List<GlobalParameter> FetchAllGlobalParameters(long loggedUserId)
    {
        int level = _dbContext.GetUserLevel(loggedUserId);
        // Applies the same rank rule as a filter, so refused parameters are silently left out
        // instead of raising 403.
        return _dbContext.GlobalParameters.Where(p => p.Level >= level).ToList();
    }

    public virtual void SetGlobalParameterValue(string code, Set data, long loggedUserId)
    {
        // Going through FetchGlobalParameter runs the 404 and 403 checks before any type check.
        var parameter = FetchGlobalParameter(code, loggedUserId);
        // int and decimal parse with the invariant culture, so "1.5" is a valid decimal whatever
        // the server culture. bool accepts "true" or "false" in any case. For "string" only null
        // is refused, so an empty text is accepted. An unknown Type makes every value invalid.
        bool valid = parameter.Type switch
        {
            "string" => data.Value != null,
            "int" => int.TryParse(data.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _),
            "bool" => bool.TryParse(data.Value, out _),
            "decimal" => decimal.TryParse(data.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out _),
            _ => false
        };
        if (!valid)
            throw new JobException($"The value of {code} must be of type {parameter.Type}", JobException.TypeError.InvalidArgument);
        // Every accepted branch rejects null, because TryParse of null returns false. So Value is
        // never null here.
        parameter.Value = data.Value!;
        _dbContext.SaveChanges(loggedUserId);
    }

    public virtual void DeleteGlobalParameter(string code, long loggedUserId)
    {
        var parameter = FetchGlobalParameter(code, loggedUserId);
        // Checked after the fetch, so an unknown code gives 404 and a higher-ranked one gives 403
        // before the Basic refusal.
        if (parameter.Basic)
            throw new JobException($"Global parameter {code} is basic", JobException.TypeError.Forbideen);
        _dbContext.GlobalParameters.Remove(parameter);
        _dbContext.SaveChanges(loggedUserId);
    }

    private GlobalParameter _Find(string code)
        => _dbContext.GlobalParameters.FirstOrDefault(p => p.Code == code)
            ?? throw new JobException($"Global parameter {code} not found", JobException.TypeError.NotFound);
}
