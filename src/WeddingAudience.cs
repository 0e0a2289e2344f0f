/*
 * Places numbered wedding guests in four columns and rising rows, each facing inward.
 */
using System;
using UnityEngine;
using Wish;

namespace MelveLin;

internal static class WeddingAudience
{
    internal static Vector3 At(int seat)
    {
        if (seat < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(seat));
        }
        float[] xs = { 97.6f, 105.4f, 96.5f, 106.5f };
        // Seat 5: x is xs[1] = 105.4, and y rises by one 1.25 row.
        return new Vector3(xs[seat % 4], 105.712450f + seat / 4 * 1.25f, 0f);
    }

    internal static Direction Facing(int seat)
    {
        return At(seat).x < 100f ? Direction.E : Direction.W;
    }
}
