/*
 * Simulates falling snowflakes, thrown snow clumps and a swinging ornament using plain doubles,
 * advanced by repeated Step calls that pass the frame time and viewport size. Every random draw,
 * from the constructor's flake scattering onward, comes from one seeded generator, so the same
 * sequence of calls reproduces the same motion. Spawn, impulse and flurry calls only change state
 * that the next Step moves forward. Step also switches the flurry target between heavy and light
 * snow on a timer.
 */
namespace FenvoLia.Core.Festival;

/// <summary>Vanilla C# snow / tree physics for festival palette. No WPF dependency.</summary>
public sealed class FestivalPhysicsSimulator
{
    /// <summary>
    /// The seed is fixed, so every instance starts from the same random sequence.
    /// </summary>
    private ulong _rngState = 104374009667622UL;
    private double _elapsed;

    public List<FestivalSnowFlake> Flakes { get; } = [];
    public List<FestivalSnowClump> Clumps { get; } = [];

    public double WindVelocity { get; private set; }
    public double FlurryIntensity { get; private set; } = 0.25;
    public double FlurryTarget { get; private set; } = 1.0;
    public double OrnamentAngleDeg { get; private set; }
    public double OrnamentAngularVel { get; private set; }

    /// <summary>
    /// This is the elapsed time at which Step next toggles FlurryTarget, so heavy snow first turns
    /// light after 8 seconds.
    /// </summary>
    private double _nextFlurrySwitch = 8.0;

    public FestivalPhysicsSimulator(double width, double height, int flakeCount = 56)
    {
        var w = Math.Max(1, width);
        var h = Math.Max(1, height);

        for (var i = 0; i < flakeCount; i++)
        {
            // Flakes cycle through three depth layers: 0.35, 0.67 and 0.99. The last quarter are
            // foreground flakes, which are larger and faster; with the default 56 flakes this
            // means indices 42 to 55.
            var layer = i % 3;
            var depth = 0.35 + layer * 0.32;
            var foreground = i >= flakeCount * 3 / 4;
            Flakes.Add(new FestivalSnowFlake
            {
                X = NextUnit() * w,
                Y = NextUnit() * h,
                Depth = depth,
                Radius = (foreground ? 2.0 : 1.1 + layer * 0.95) + NextUnit() * 0.8,
                Phase = NextUnit() * Math.PI * 2,
                Sway = 0.35 + NextUnit() * 0.65,
                Speed = (foreground ? 42.0 : 18.0) + NextUnit() * 26.0,
                IsForeground = foreground
            });
        }
    }

    public void TriggerBackgroundFlurry(double durationSeconds = 7.5)
    {
        FlurryTarget = 1.0;
        // Durations under 3 seconds are raised to 3.
        _nextFlurrySwitch = _elapsed + Math.Max(3.0, durationSeconds);
    }

    public void SpawnSnowClumps(double originX, double originY, int count = 12, double spreadX = 36)
    {
        var n = Math.Clamp(count, 1, 36);
        for (var i = 0; i < n; i++)
        {
            Clumps.Add(new FestivalSnowClump
            {
                X = originX + (NextUnit() - 0.5) * spreadX,
                Y = originY + (NextUnit() - 0.5) * 6,
                Vx = (NextUnit() - 0.5) * 140 + WindVelocity * 28,
                Vy = -75 + NextUnit() * 110,
                Radius = 2.2 + NextUnit() * 3.2,
                Rotation = NextUnit() * Math.PI * 2,
                AngularVelocity = (NextUnit() - 0.5) * 8.0,
                Life = 1.0,
                HasBounced = false
            });
        }

        // The oldest clumps are removed first, which keeps the list at 120 at most.
        while (Clumps.Count > 120)
            Clumps.RemoveAt(0);
    }

    public void ImpulseOrnament(double deltaVel)
    {
        OrnamentAngularVel = Math.Clamp(OrnamentAngularVel + deltaVel, -240, 240);
    }

    public void Step(double rawDt, double width, double height, double floorY, bool upwardGlow = false)
    {
        // Frame time is capped at 0.05 s. Zero or negative time, or a viewport of 1 or less, skips
        // the whole step.
        var dt = Math.Clamp(rawDt, 0.0, 0.05);
        if (dt <= 0 || width <= 1 || height <= 1) return;

        _elapsed += dt;
        if (_elapsed >= _nextFlurrySwitch)
        {
            FlurryTarget = FlurryTarget > 0.5 ? 0.16 : 1.0;
            _nextFlurrySwitch = _elapsed + (FlurryTarget > 0.5 ? 6.0 + NextUnit() * 5.0 : 9.0 + NextUnit() * 8.0);
        }

        // Intensity eases toward its target. At dt 0.05 each step closes 7% of the remaining gap.
        FlurryIntensity += (FlurryTarget - FlurryIntensity) * Math.Min(1.0, dt * 1.4);
        WindVelocity = Math.Sin(_elapsed * 0.45) * 26.0 + Math.Sin(_elapsed * 1.15) * 11.0;

        // With upward glow, flakes rise at 45% of their normal falling speed.
        var yDir = upwardGlow ? -0.45 : 1.0;

        foreach (var f in Flakes)
        {
            f.Y += yDir * f.Speed * (0.55 + f.Depth * 0.72) * dt;
            f.X += (WindVelocity * f.Depth + Math.Sin(_elapsed * 1.65 + f.Phase) * f.Sway * 22.0) * dt;

            // Flakes that leave the view reappear at the opposite edge. A vertical exit also picks
            // a new random X.
            if (f.Y > height + 8) { f.Y = -6; f.X = NextUnit() * width; }
            if (f.Y < -8) { f.Y = height + 6; f.X = NextUnit() * width; }
            if (f.X < -10) f.X = width + 8;
            if (f.X > width + 10) f.X = -8;
        }

        // The loop runs backward so that RemoveAt does not skip the next clump.
        for (var i = Clumps.Count - 1; i >= 0; i--)
        {
            var c = Clumps[i];
            c.X += c.Vx * dt;
            c.Y += c.Vy * dt;
            c.Vy += 520.0 * dt;
            // The horizontal velocity keeps 45% of its value per second, whatever the frame rate.
            c.Vx *= Math.Pow(0.45, dt);
            c.Rotation += c.AngularVelocity * dt;

            if (c.Y >= floorY)
            {
                c.Y = floorY;
                // The first landing faster than 65 bounces back at 28% of its speed. After that
                // the clump rests and fades at 1.8 life per second; in the air it fades at 0.65.
                if (!c.HasBounced && c.Vy > 65)
                {
                    c.Vy = -c.Vy * 0.28;
                    c.Vx *= 0.55;
                    c.HasBounced = true;
                }
                else
                {
                    c.Vy = 0;
                    c.Vx *= 0.65;
                    c.Life -= dt * 1.8;
                }
            }
            else
            {
                c.Life -= dt * 0.65;
            }

            if (c.Life <= 0)
                Clumps.RemoveAt(i);
        }

        const double stiffness = 24.0;
        const double damping = 3.2;
        // A damped spring pulls the angle back toward zero.
        var angAcc = -stiffness * OrnamentAngleDeg - damping * OrnamentAngularVel;
        OrnamentAngularVel += angAcc * dt;
        OrnamentAngleDeg += OrnamentAngularVel * dt;

        // Tiny leftover motion is snapped to an exact rest.
        if (Math.Abs(OrnamentAngleDeg) < 0.04 && Math.Abs(OrnamentAngularVel) < 0.08)
        {
            OrnamentAngleDeg = 0;
            OrnamentAngularVel = 0;
        }
    }

    private double NextUnit()
    {
        // This relies on ulong arithmetic wrapping modulo 2^64.
        _rngState = _rngState * 6364136223846793005UL + 1442695040888963407UL;
        // The top 31 bits are divided by int.MaxValue, which gives a value from 0 to 1 inclusive.
        return (double)((_rngState >> 33) & 0x7FFFFFFF) / int.MaxValue;
    }
}
