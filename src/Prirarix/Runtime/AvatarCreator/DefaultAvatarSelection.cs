/*
 * Declares the DefaultAvatarSelection class, which has no members or behaviour.
 */
namespace Prirarix.Runtime.AvatarCreator
{
    public class DefaultAvatarSelection
    {
    }
}
