/*
 * Popup kinds: information, warning, error and a confirmation prompt.
 */
namespace Prirarix.Runtime.Popups
{
  public enum PopupType
  {
    Info,
    Warning,
    Error,
    Confirm
  }
}
