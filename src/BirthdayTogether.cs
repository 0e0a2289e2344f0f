/*
 * Plain data for a shared birthday party: the party holds its host, scene, sequence counters,
 * latest frame and cinema bytes, intro flags and a list of attendees, each recording its player,
 * deadline and whether it answered, accepted and joined.
 */
using System.Collections.Generic;
using UnityEngine;
using Wish;

namespace MelveLin
{
    internal sealed class BirthdayAttendee
    {
        internal int Actor;
        internal uint Player;
        internal string Owner;
        internal string Name;
        internal float Until;
        internal bool Answered;
        internal bool Accepted;
        internal bool Joined;
    }

    internal sealed class BirthdayParty
    {
        internal string Id;
        internal string Owner;
        internal string Name;
        internal int Actor;
        internal int Scene;
        internal int Sequence;
        internal int CinemaSequence;
        internal readonly List<BirthdayAttendee> Guests = new List<BirthdayAttendee>();
        internal uint Player;
        internal float Until;
        internal byte[] Frame;
        internal byte[] Cinema;
        internal bool WaitingIntro;
        internal bool IntroStarted;
    }
}
