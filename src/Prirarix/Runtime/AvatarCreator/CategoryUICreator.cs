/*
 * Declares the CategoryUICreator class, which has no members or behaviour.
 */
namespace Prirarix.Runtime.AvatarCreator
{
    public class CategoryUICreator
    {
    }
}
