/*
 * Enums for desktop capture settings: eight display slots indexed from zero, rotation angles whose
 * values equal their degrees, and an operating-system tag whose first member is NULL.
 */
namespace EvnoTro.FMDesktop
{
    public enum FMDesktopDisplayID
    {
        Display1,
        Display2,
        Display3,
        Display4,
        Display5,
        Display6,
        Display7,
        Display8,   
    }
    
    public enum FMDesktopRotationAngle
    {
        Degree0 = 0,
        Degree90 = 90,
        Degree180 = 180,
        Degree270 = 270,
    }
    
    public enum FMDesktopSystemOS
    {
        NULL,
        WIN,
        OSX,
        LINUX,
    }
}
