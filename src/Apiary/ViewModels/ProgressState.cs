/*
 * Status values for a progress item: waiting, running, done, failed or retrying.
 */
namespace Apiary.ViewModels
{
    public enum ProgressState
    {
        Waiting, 
        InProgress,
        Completed,
        Failed,
        Retrying,
    }

}
