namespace DalriNex.EvoMini.Api.Managers.Signals
{
    public partial class AuthManager
    {
    }
}
