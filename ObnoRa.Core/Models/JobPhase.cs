/*
 * Job lifecycle states; default(JobPhase) is Waiting, member zero.
 */
namespace ObnoRa.Core.Models;

public enum JobPhase
{
    Waiting,
    Processing,
    Saving,
    Cancelling,
    NeedsReview,
    Completed,
    Failed,
    Cancelled
}
