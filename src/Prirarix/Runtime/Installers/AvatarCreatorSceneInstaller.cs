/*
 * Declares an empty class with no members, base type or bindings.
 */
namespace Prirarix.Runtime.Installers
{
    public class AvatarCreatorSceneInstaller
    {

    }
}
