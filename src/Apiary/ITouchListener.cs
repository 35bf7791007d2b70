namespace Apiary
{
    /// <summary>
    /// A page that wants to hear about touches on the screen.
    /// </summary>
    public interface ITouchListener
    {
        void TouchEvent();
    }
}
