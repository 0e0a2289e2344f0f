/*
 * Narrow contracts through which logic reaches game state: action sessions, barn flooring,
 * searchable hardware items and map travel. Slow steps report back through callbacks rather than
 * return values. Inspect passes a bool, Load calls ready with the art or missing, and Begin passes
 * whether travel arrived.
 */
using System;

namespace MelveLin;

internal interface IActionSession
{
    bool IsCurrent { get; }
    bool CanAct { get; }
    int CandidateCount { get; }
    void Inspect(int candidate, Action<bool> complete);
    bool Equip(int candidate);
    bool UseOnce();
    bool Finished { get; }
    void Restore();
}

internal interface IBarnFlooringPort
{
    object World { get; }
    bool Alive { get; }
    bool Enabled { get; }
    bool CanEdit { get; }
    int HeldItem { get; }
    int Read();
    void Write(int item);
    /// <summary>
    /// On success the object handed to ready is what Apply later receives.
    /// </summary>
    void Load(int item, Action<object> ready, Action missing);
    bool Apply(object art);
    void Restore();
}

internal interface IHardwareSearchItem
{
    string Name { get; }
    bool Visible { get; }
    void Show(bool visible);
}

internal interface IInteractiveActionSession
{
    void UpdateInput();
}

internal interface IMapTravelWorld
{
    object Account { get; }
    int Gold { get; }
    bool Ready { get; }
    MapTravelPlace Origin { get; }
    bool Allows(MapTravelPlace place);
    void Coins(int delta);
    void CloseMap();
    bool Begin(MapTravelPlace place, Action<bool> arrived);
    void Notice(string text);
}
