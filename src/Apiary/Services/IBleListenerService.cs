/*
 * A marker interface with no members to implement.
 */
namespace Apiary.Services
{
    public interface IBleListenerService
    {
    }
}
