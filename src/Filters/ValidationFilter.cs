/*
 * Empty class with only a parameterless constructor; it holds no state or logic.
 */
using Microsoft.AspNetCore.Http;
using DalriNex.EvoMini.Api.Models.ErrorHandling;
using DalriNex.EvoMini.Api.Utils;

namespace DalriNex.EvoMini.Filters
{
    public class ValidationFilter
    {
        public ValidationFilter()
        {
        }
    }
}
