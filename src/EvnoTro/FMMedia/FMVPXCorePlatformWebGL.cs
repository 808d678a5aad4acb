/*
 * Declares FMVPXCorePlatformWebGL with no members.
 */
namespace EvnoTro.FMMedia
{
    public class FMVPXCorePlatformWebGL
    {

    }

}
