/*
 * Adds two private enums and the async redeem flow to the window. The redeem flow guards on a busy
 * flag and runs the redeem handler. It maps the result onto shared fields (`_redeemBusy`,
 * `_redeemFeedback`, `_redeemFeedbackPositive`, `_lockedSelection`) and calls `RebuildAll` once
 * before the await and once after it, so the UI shows first the busy state and then the outcome.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Forms = System.Windows.Forms;
using System.ComponentModel;
using System.Threading.Tasks;
using FenvoLia.Core.L10n;
using FenvoLia.Core.Fish;
using FenvoLia.Core.Settings;
using FenvoLia.App.Platform;
using Shapes = System.Windows.Shapes;
using DwProgressBar = System.Windows.Controls.ProgressBar;

namespace FenvoLia.App.Desk;

internal sealed partial class DenWindow : Window
{
    private enum TodayFocus
    {
        Stretch,
        Water,
        Stand
    }

    private enum SettingsTab
    {
        Desk,
        Care,
        SyncPro,
        More
    }

    /// <summary>
    /// Redeems the locked item through the RedeemWithFishRequested handler and turns each outcome
    /// into a feedback message. Only Succeeded and AlreadyOwned clear the selection and equip the
    /// item; every other outcome keeps it so the user can retry.
    /// </summary>
    private async Task RedeemLockedSelectionAsync(LockedSelection sel)
    {
        // A call made while a redeem is still awaiting returns at once. With no handler attached
        // the call does nothing and leaves the previous feedback shown.
        if (_redeemBusy || RedeemWithFishRequested == null)
        {
            return;
        }

        // The flag is set and the old message cleared before the first rebuild, so the busy state
        // appears without stale feedback during the await.
        _redeemBusy = true;
        _redeemFeedback = null;
        _redeemFeedbackPositive = false;
        RebuildAll();

        try
        {
            FishSpendResult result = await RedeemWithFishRequested(sel.ItemId);
            switch (result.Kind)
            {
                case FishSpendOutcomeKind.Succeeded:
                    // The amount comes from the response's `Spent`, then from the available item's
                    // `Price`, and otherwise 0. For example, a null `Response` and an item priced
                    // 40 yields 40 in the message.
                    int spent = result.Response?.Spent ?? FindAvailableFishItem(sel.ItemId)?.Price ?? 0;
                    _lockedSelection = null;
                    _redeemFeedback = WinL10n.Format("fish.redeemSuccess", spent, sel.DisplayName);
                    _redeemFeedbackPositive = true;
                    EquipRedeemedSelection(sel);
                    break;
                case FishSpendOutcomeKind.AlreadyOwned:
                    _lockedSelection = null;
                    _redeemFeedback = WinL10n.Format("fish.errAlreadyOwned", sel.DisplayName);
                    _redeemFeedbackPositive = true;
                    EquipRedeemedSelection(sel);
                    break;
                case FishSpendOutcomeKind.PriceChanged:
                    // A missing `NewPrice` shows as 0 in the message.
                    _redeemFeedback = WinL10n.Format("fish.errPriceChanged", result.NewPrice.GetValueOrDefault());
                    _redeemFeedbackPositive = false;
                    break;
                case FishSpendOutcomeKind.Insufficient:
                    _redeemFeedback = WinL10n.Get("fish.errInsufficient", null);
                    _redeemFeedbackPositive = false;
                    break;
                case FishSpendOutcomeKind.Paused:
                    _redeemFeedback = WinL10n.Get("fish.errPaused", null);
                    _redeemFeedbackPositive = false;
                    break;
                case FishSpendOutcomeKind.Unavailable:
                    _redeemFeedback = WinL10n.Get("fish.errUnavailable", null);
                    _redeemFeedbackPositive = false;
                    break;
                case FishSpendOutcomeKind.Offline:
                    _redeemFeedback = WinL10n.Get("fish.errOffline", null);
                    _redeemFeedbackPositive = false;
                    break;
                // Any outcome kind not listed above falls back to the generic failure message.
                default:
                    _redeemFeedback = WinL10n.Get("fish.errFailed", null);
                    _redeemFeedbackPositive = false;
                    break;
            }
        }
        catch (Exception ex)
        {
            // A thrown handler is logged by message only and reported as a generic failure. The
            // locked selection is kept for a retry.
            ProbeLog.Write("den fish redeem error " + ex.Message);
            _redeemFeedback = WinL10n.Get("fish.errFailed", null);
            _redeemFeedbackPositive = false;
        }
        finally
        {
            // Clearing the flag in `finally` lets later redeems run after an exception.
            _redeemBusy = false;
            RebuildAll();
        }
    }
}
