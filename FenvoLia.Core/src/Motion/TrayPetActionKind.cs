/*
 * Names three tray pet actions, implicitly numbered zero to two.
 */
namespace FenvoLia.Core.Motion;

public enum TrayPetActionKind
{
    CallHere,
    HideTemporarily,
    ShowAgain
}
