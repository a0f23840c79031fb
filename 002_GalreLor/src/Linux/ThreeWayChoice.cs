namespace GalreLor.Linux;

/// <summary>The answer of a three-button dialog; a dialog closed through its title bar gives Cancel.</summary>
internal enum ThreeWayChoice
{
    Cancel,
    Secondary,
    Primary
}
