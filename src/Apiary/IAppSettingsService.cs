/*
 * Declares platform hooks for version text, a debug-view switch and other app-level controls.
 */
namespace Apiary
{
    public interface IAppSettingsService
    {
        bool ShowDebugView();
        string GetAppVersion();
        string GetOSVersion();
        void SetCompleteControl(bool alwaysOn);
        void CatchUpUIThread();

    }
}
