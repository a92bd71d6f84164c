// Stand-in for the host program's action interface.
namespace Mivolix.Action
{
    public interface IAction
    {
    }
}
