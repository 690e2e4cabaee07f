/*
 * Empty class with only a parameterless constructor; it holds no state or logic.
 */
using Microsoft.AspNetCore.Http;

namespace DalriNex.EvoMini.Filters
{
    public class ValidationFilter
    {
        public ValidationFilter()
        {
        }
    }
}
