/*
 * Declares a platform hook for copying text to the system clipboard.
 */
namespace Apiary
{
    public interface IClipboardService
    {
        void CopyText(string text);
    }
}
