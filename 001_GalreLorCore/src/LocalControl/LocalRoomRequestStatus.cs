/*
 * Lists the possible outcomes of a local room request, from entered to failed.
 */
namespace GalreLor.Core.LocalControl;

public enum LocalRoomRequestStatus
{
    Entered,
    OtherServer,
    Busy,
    InvalidRequest,
    Failed,
}
