/*
 * Immutable integer grid coordinate with value equality, so it can key dictionaries and sets
 * without boxing.
 */
using System;
using UnityEngine;
using Wish;

namespace MelveLin
{
    struct PlotPoint : IEquatable<PlotPoint>
    {
        internal readonly int X, Y;
        internal PlotPoint(int x, int y) { X = x; Y = y; }
        public bool Equals(PlotPoint other) { return X == other.X && Y == other.Y; }
        public override bool Equals(object obj) { return obj is PlotPoint && Equals((PlotPoint)obj); }
        /// <summary>
        /// For example, (1,2) hashes to 397 ^ 2 = 399.
        /// </summary>
        public override int GetHashCode() { return X * 397 ^ Y; }
    }
}
