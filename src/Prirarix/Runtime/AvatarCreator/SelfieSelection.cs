/*
 * Declares the SelfieSelection class, which has no members or behaviour.
 */
namespace Prirarix.Runtime.AvatarCreator
{
    public class SelfieSelection
    {
    }
}
