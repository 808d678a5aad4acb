/*
 * Declares a public data class for the avatar creator that holds no fields or methods.
 */
namespace Prirarix.Runtime.AvatarCreator
{
    public class AvatarCreatorData
    {
        
    }
}
