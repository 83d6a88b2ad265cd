/*
 * Bundles a source call avatar with the main call actions view model, both fixed at construction
 * and exposed read-only.
 */
using GalteVan.Communicator.BusinessLogic.Models.Calls;

namespace GalteVan.Communicator.Controls.Calls;

public class CallTransferAvatarViewModel(
    CallAvatarViewModel sourceCallAvatarViewModel,
    MainCallActionsViewModel mainCallActionsViewModel)
{
    public CallAvatarViewModel SourceCallAvatarViewModel { get; } = sourceCallAvatarViewModel;

    public MainCallActionsViewModel MainCallActionsViewModel { get; } = mainCallActionsViewModel;
}
