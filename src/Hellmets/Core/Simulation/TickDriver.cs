using System;

namespace Hellmets.Core.Simulation;

public class TickDriver
{
    public float TickDelta { get; }
    public int CurrentTick { get; private set; }
    private float _accumulator;

    private bool _isRunning;
    private float _adjustedTickTime;
    private const int MaxCatchUpTicks = 4;
    private bool _firstSync = true;
    public event Action<int, float> OnTick;
    public event Action<int, float> PostTick; // called after OnTick within the same catch-up iteration

    /// <summary>
    /// Initializes a new instance of the TickDriver class with the specified tick rate.
    /// </summary>
    /// <param name="tickRate">The number of ticks per second. Determines how frequently ticks are generated. Must be a positive
    /// value.</param>
    public TickDriver(int tickRate)
    {
        TickDelta = 1f / tickRate;
        _adjustedTickTime = 1f / tickRate;
    }

    /// <summary>
    /// Starts or stops the tick driver based on the specified value.
    /// </summary>
    /// <param name="value">True to start the tick driver; false to stop it.</param>
    public void SetRunning(bool value)
    {
        _isRunning = value;
    }

    /// <summary>
    /// Resets the current tick count to the specified starting value and clears any accumulated time.
    /// </summary>
    /// <param name="startTick">The tick number to reset to. Defaults to 0 if not specified.</param>
    public void ResetTick(int startTick = 0)
    {
        CurrentTick = startTick;
        _accumulator = 0;
    }

    /// <summary>
    /// Updates the current tick to synchronize with the server tick, accounting for half the provided round-trip time
    /// and an additional three ticks of safety margin.
    /// </summary>
    /// <param name="serverTick">The tick number received from the server.</param>
    /// <param name="rtt">The round-trip time, in seconds, used to estimate network latency.</param>
    public void DriftTick(int serverTick, float rtt)
    {
        var halfRttTicks = rtt / 2 / TickDelta;
        // The target runs ahead of the server by the rounded one-way latency plus a margin of
        // ceil(half RTT in ticks) + 3. At 60 Hz with rtt 0.1 s, half RTT is 3 ticks, so wanted =
        // server + 3 and the offset is 6.
        var tickOffset = (int)MathF.Ceiling(halfRttTicks) + 3;
        var wantedTick = serverTick + (int)MathF.Round(halfRttTicks);
        int tickDiff = CurrentTick - wantedTick - tickOffset;

        // A gap of more than 10 ticks, or the first sync, jumps straight to the target. Smaller
        // gaps are only corrected by changing the tick length.
        if (Math.Abs(tickDiff) > 10 || _firstSync)
        {
            // The first sync always jumps, so it is not counted as a resync.
            if (!_firstSync)
                HardResyncCount++;
            CurrentTick = wantedTick + tickOffset;  // hard resync, add tick offset too
            _accumulator = 0;
            _adjustedTickTime = TickDelta;
            _firstSync = false;
        }
        else if (MathF.Abs(tickDiff) <= 1)
        {
            _adjustedTickTime = TickDelta;
            return;
        }
        else if (tickDiff < 0)  // client behind, speed up
        {
            // Ticks 2% shorter fire slightly faster, closing the gap gradually.
            _adjustedTickTime = TickDelta * 0.98f;
            return;
        }
        else                    // client ahead, slow down
        {
            // Ticks 2% longer fire slightly slower while the client is ahead.
            _adjustedTickTime = TickDelta * 1.02f;
        }
    }

    public int CatchUpOverflowCount { get; private set; }   // times cap was hit
    public int HardResyncCount { get; private set; }
    public int DroppedCatchUpTicks { get; private set; }    // ticks discarded when cap was hit

    /// <summary>
    /// Advances the simulation time and triggers the OnTick and PostTick events for each elapsed tick interval.
    /// </summary>
    /// <remarks>Call this method regularly to keep the simulation advancing. If called with a
    /// large deltaTime, multiple OnTick events may be fired to catch up, up to a fixed cap. Does nothing if the tick driver is not
    /// running.</remarks>
    /// <param name="deltaTime">The amount of time, in seconds, that has elapsed since the last call to Update. Must be non-negative.</param>
    public void Update(float deltaTime)
    {
        if (!_isRunning) return;
        _accumulator += deltaTime;
        var count = 0;
        // Ticks are spaced by the adjusted time, but handlers still receive the nominal TickDelta,
        // so the simulation step stays fixed while only the wall-clock pacing drifts.
        while (_accumulator >= _adjustedTickTime)
        {
            // At most MaxCatchUpTicks run per call. Whatever time is left is thrown away rather
            // than carried over, so a long stall cannot cause a burst of ticks on later frames.
            if (count >= MaxCatchUpTicks)
            {
                // For example, with 5.5 tick lengths still pending after 4 ticks, 5 ticks are
                // recorded as dropped.
                var dropped = (int)(_accumulator / _adjustedTickTime);
                CatchUpOverflowCount++;
                DroppedCatchUpTicks += dropped;
                _accumulator = 0;
                break;
            }
            // Both events receive the same tick number before it is incremented.
            OnTick?.Invoke(CurrentTick, TickDelta);
            PostTick?.Invoke(CurrentTick, TickDelta);
            CurrentTick++;
            _accumulator -= _adjustedTickTime;
            count++;
        }
    }
}
