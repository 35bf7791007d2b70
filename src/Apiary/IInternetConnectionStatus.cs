/*
 * Declares platform hooks for connectivity checks, sleep, screen brightness and app restart.
 */
namespace Apiary
{
    public interface IInternetConnectionStatus
    {
        bool IsConnected();

        void AllowSleep(bool allow);

        void SetBrightness(int level);

        void RestartApp();
    }
}
