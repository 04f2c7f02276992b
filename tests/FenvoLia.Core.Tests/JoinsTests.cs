/*
 * Checks that jump-crouch planning from the standing-right hub uses the stand-to-crouch transition
 * clip only while the pet is not yet crouched; the clip index is parsed from an inline manifest
 * holding just that clip.
 */
using FenvoLia.Core.Clips;
using FenvoLia.Core.Motion;

namespace FenvoLia.Core.Tests;

public class JoinsTests
{
    [Fact]
    public void AnAlreadyCrouchedPetGetsNoCrouchStartSteps()
    {
        var clips = ClipIndex.Parse("""
            {"version":1,"sitPx":100,"clips":[{"id":"tr.standRToCrouch","file":"c.mp4","frames":30,"fps":60,
             "width":10,"height":10,"anchorX":5,"footY":10,"libraryVersion":"v5"}]}
            """);
        var steps = clips.PlanJumpCrouchSteps(MotionHub.StandR, true, true, alreadyCrouched: false);
        Assert.Equal("tr.standRToCrouch", Assert.Single(steps).ClipId);
        // Already crouched, no steps are planned at all.
        Assert.Empty(clips.PlanJumpCrouchSteps(MotionHub.StandR, true, true, alreadyCrouched: true));
    }
}
