using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using DalriNex.EvoMini.Api.Managers;
using DalriNex.EvoMini.Context;
using DalriNex.EvoMini.Context.Users;
using DalriNex.EvoMini.JobCode.Dependancies.Signals;
using DalriNex.EvoMini.JobCode.Managers;

namespace DalriNex.EvoMini.Api.Managers.Signals
{
    public partial class AuthManager
    {
    }
}
