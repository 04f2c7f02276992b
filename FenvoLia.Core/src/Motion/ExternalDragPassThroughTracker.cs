using System;

namespace FenvoLia.Core.Motion;

/// <summary>
/// Tracks where a left-mouse press started so a stage overlay can stop collecting input mid-drag.
/// Gesture origin is sticky until the button is released.
/// Pure geometry: The caller supplies hit-test results in screen DIP space.
/// </summary>
public sealed class ExternalDragPassThroughTracker
{
    public const double DragDistanceThresholdDip = 8.0;
    public const double PerchedTitleBarPadXDip = 24.0;
    public const double PerchedTitleBarPadTopDip = 24.0;
    public const double PerchedTitleBarDepthDip = 64.0;

    private double _startX;
    private double _startY;

    public PressOrigin Origin { get; private set; } = PressOrigin.None;

    /// <summary>
    /// True if (px, py) lies in the padded title-bar band at the top of a perched window.
    /// </summary>
    public static bool IsPointInPerchedWindowTitleBar(double px, double py,
        double winLeft, double winTop, double winRight)
    {
        // The band reaches 24 DIP above the window top and 64 DIP below it, widened by 24 DIP on
        // each side. Example: a window from 100 to 500 with top 200 accepts px 76..524 and py
        // 176..264.
        return px >= winLeft - PerchedTitleBarPadXDip &&
               px <= winRight + PerchedTitleBarPadXDip &&
               py >= winTop - PerchedTitleBarPadTopDip &&
               py <= winTop + PerchedTitleBarDepthDip;
    }

    public void Reset()
    {
        Origin = PressOrigin.None;
    }

    /// <summary>
    /// Returns true once a press that began outside the stage has moved at least
    /// <see cref="DragDistanceThresholdDip"/>.
    /// Caller owns the mouse button state, hit-tests, and geometry lookups.
    /// </summary>
    public bool Update(
        bool isLeftButtonHeld,
        bool isOwnInteraction,
        double x, double y,
        bool isOverStageWithEnterPad,
        bool isInteractingWithPerchedWindow)
    {
        // Releasing the button is the only thing that clears a sticky origin mid-gesture, apart
        // from Reset.
        if (!isLeftButtonHeld)
        {
            Origin = PressOrigin.None;
            return false;
        }

        // Own and perched-window interactions overwrite the origin on every call, even after an
        // outside press has been recorded.
        if (isOwnInteraction)
        {
            Origin = PressOrigin.OwnInteraction;
            return false;
        }

        if (isInteractingWithPerchedWindow)
        {
            Origin = PressOrigin.PerchedWindow;
            return false;
        }

        // The origin and start point are taken only on the first held sample, so later movement
        // over the stage cannot reclassify the press.
        if (Origin == PressOrigin.None)
        {
            if (isOverStageWithEnterPad)
            {
                Origin = PressOrigin.InsideStage;
            }
            else
            {
                Origin = PressOrigin.OutsideStage;
                _startX = x;
                _startY = y;
            }
        }

        if (Origin != PressOrigin.OutsideStage) return false;

        var dx = x - _startX;
        var dy = y - _startY;
        // Straight-line distance, inclusive. Example: moving 6 DIP right and 6 DIP down covers
        // about 8.49 DIP, which reaches the 8 DIP threshold.
        return Math.Sqrt(dx * dx + dy * dy) >= DragDistanceThresholdDip;
    }

    public enum PressOrigin
    {
        None,
        OwnInteraction,
        PerchedWindow,
        InsideStage,
        OutsideStage,
    }
}
