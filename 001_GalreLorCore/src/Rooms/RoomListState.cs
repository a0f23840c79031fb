/*
 * Lists room list states: closed, open or current.
 */
namespace GalreLor.Core.Rooms;

public enum RoomListState
{
    Closed,
    Open,
    Current,
}
