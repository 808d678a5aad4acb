/*
 * Declares the abstract AvatarCreatorPanel class, which has no members or behaviour.
 */
namespace Prirarix.Runtime.AvatarCreator
{
    public abstract class AvatarCreatorPanel
    {
    }
}
