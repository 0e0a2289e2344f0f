/*
 * Plain data holder for the values an interface shows: the player's status and partner, the roles,
 * the pair id, a list of player rows and flags for the actions that are allowed.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using I2.Loc;
using Mirror;
using MemoryPack;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.UI;
using ZeroFormatter;

namespace MelveLin
{
    internal sealed class LifeUi
    {
        internal string Status;
        internal string Partner;
        internal string OwnRole;
        internal string PartnerRole;
        internal string Character;
        internal string PairId;
        /// <summary>
        /// Starts as an empty array, so readers can iterate it without a null check.
        /// </summary>
        internal LifePlayerRow[] Players = new LifePlayerRow[0];
        internal bool CanRequest;
        internal bool CanAnswer;
        internal bool CanCancel;
        internal bool Paired;
        internal bool CanEnd;
    }
}
