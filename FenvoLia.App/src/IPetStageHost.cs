/*
 * Declares what a pet stage host reports and the pet transitions it handles.
 */
namespace FenvoLia.App;

internal interface IPetStageHost
{
    bool Shown { get; }

    bool Moving { get; }

    void PetLeaving(Action after);

    void PetIncoming();

    void PetGone();

    void PetEnsureHere();
}
