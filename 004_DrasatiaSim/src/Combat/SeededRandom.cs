using System;

namespace Drasatia.Sim.Combat;

/// <summary>xorshift64* — plenty for crit and dodge rolls, and deterministic for tests.</summary>
public sealed class SeededRandom : IRandom
{
    private ulong _state;
    /// <summary>
    /// xorshift gets stuck at zero forever, so a zero seed is replaced with a fixed nonzero
    /// constant.
    /// </summary>
    public SeededRandom(ulong seed) => _state = seed == 0 ? 0x9E3779B97F4A7C15UL : seed;

    public float Next()
    {
        _state ^= _state >> 12;
        _state ^= _state << 25;
        _state ^= _state >> 27;
        var v = _state * 2685821657736338717UL;
        // The top 24 bits are divided by 2^24, which gives a value in [0, 1) that a float holds
        // exactly.
        return (float)(v >> 40) / (1 << 24);
    }
}

/// <summary>Plays a fixed sequence — lets tests force a crit or a dodge.</summary>
public sealed class FixedRandom : IRandom
{
    private readonly float[] _values;
    private int _i;
    public FixedRandom(params float[] values) => _values = values.Length > 0 ? values : new[] { 0.5f };
    /// <summary>
    /// After the sequence runs out, the last value repeats forever. An empty sequence acts like a
    /// constant 0.5.
    /// </summary>
    public float Next() => _values[Math.Min(_i++, _values.Length - 1)];
}
