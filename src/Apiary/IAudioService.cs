namespace Apiary
{
    /// <summary>
    /// Platform feedback for the user.
    /// </summary>
    public interface IAudioService
    {
        void Vibrate(int milliseconds);
    }
}
