/*
 * Chooses whether a room's media carries cameras or a screen share.
 */
namespace GalreLor.Core.Media;

public enum RoomMediaMode
{
    Cameras,
    ScreenShare,
}
