/*
 * Declares the LoginWithEmailSelection class, which has no members or behaviour.
 */
namespace Prirarix.Runtime.AvatarCreator
{
    public class LoginWithEmailSelection
    {
    }
}
