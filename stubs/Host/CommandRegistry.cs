// Stand-in for the host's command registry API, which the host hands in through the
// application's services.
namespace Autodesk.Map.IM.CommandRegistry.API
{
    public interface ICommandRegistry
    {
        void Execute(string globalCommandName);

        bool CheckPermission(string globalCommandName);
    }

    public interface ICommandAdapter
    {
        void WriteMessage(string message);
    }

    public class CommandRegistryException : System.Exception
    {
    }
}
