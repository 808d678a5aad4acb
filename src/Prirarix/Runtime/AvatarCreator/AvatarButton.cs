/*
 * Declares the AvatarButton class, which has no members or behaviour.
 */
namespace Prirarix.Runtime.AvatarCreator
{
    public class AvatarButton
    {
    }
}
