/*
 * MapTravelNative implements IMapTravelWorld against the game's save, player, scene portal
 * manager, UI handler and notification singletons. Account names the wallet: the current world
 * when money is shared, the save's world data otherwise. The trip logic compares it by reference
 * to notice save or world changes. Ready gathers the conditions under which travel may start, and
 * Allows gates destinations on scene availability, repair state and progress flags. Begin hands
 * the trip to the portal manager and reports arrival through a callback, searching for a clear
 * landing spot when the place is projected.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using Wish;

namespace MelveLin
{
  internal sealed class MapTravelNative : IMapTravelWorld
  {
    /// <summary>
    /// blocked is an optional extra veto on Ready, and report receives exceptions raised while
    /// searching for a landing point; either may be null.
    /// </summary>
    internal MapTravelNative(Func<bool> blocked, Action<Exception> report) { _blocked = blocked; _report = report; }

    readonly Func<bool> _blocked;
    readonly Action<Exception> _report;
    /// <summary>
    /// This buffer is reused for overlap queries. A query that fills all 32 entries counts as
    /// blocked, because further colliders may have been cut off.
    /// </summary>
    readonly Collider2D[] _hits = new Collider2D[32];

    public object Account
    {
      get
      {
        GameSave save = SingletonBehaviour<GameSave>.Instance;
        return save == null || save.CurrentSave == null ? null
          : LobbySettings.SharedMoney ? (object)save.CurrentWorld
          : save.CurrentSave.worldData;
      }
    }
    /// <summary>
    /// Gold reads 0 whenever there is no account, which fails the trip's fare check.
    /// </summary>
    public int Gold => Account == null ? 0 : GameSave.Coins;

    public bool Ready
    {
      get
      {
        Player player = Player.Instance;
        return player != null && player.IsOwner && !player.IsMainMenuPlayer && Account != null
          && Application.isFocused && !GameManager.SceneTransitioning && !ScenePortalManager.LoadingScenes
          && !player.pause && !player.Sleeping && !player.Dying && !player.Teleporting && !player.InMineCart
          && !Cutscene.Active && !Cutscene.DelayedStart && !Cutscene.WithinMultipartCutscene
          && (_blocked == null || !_blocked());
      }
    }

    public MapTravelPlace Origin
    {
      get
      {
        Player player = Player.Instance;
        // The return point is the player's current scene and position, tagged with the "__return"
        // key that Allows lets through without progress checks.
        return player == null ? null : new MapTravelPlace
        { Scene = ScenePortalManager.ActiveSceneName, X = player.transform.position.x,
          Y = player.transform.position.y, Key = "__return" };
      }
    }

    public bool Allows(MapTravelPlace place)
    {
      if (place == null || string.IsNullOrEmpty(place.Scene)
        || !Application.CanStreamedLevelBeLoaded(place.Scene)) return false;
      // The return key skips the repair, progress and region checks, so the traveller can be sent
      // back to any loadable origin scene.
      if (place.Key == "__return") return true;
      GameSave save = SingletonBehaviour<GameSave>.Instance;
      if (save == null || NeedsRepair(place)) return false;
      // RequiredProgress is met by either a character flag or a world flag of that name.
      if (!string.IsNullOrEmpty(place.RequiredProgress)
        && !save.GetProgressBoolCharacter(place.RequiredProgress)
        && !save.GetProgressBoolWorld(place.RequiredProgress)) return false;
      // Unknown regions are refused, and BrinestoneDeeps also needs its whirlpool-lock flag to be
      // clear.
      switch (place.Region)
      {
        case "SunHaven":
          return true;
        case "Nelvari":
          return save.GetProgressBoolCharacter("UnlockedNelvari");
        case "Withergate":
          return save.GetProgressBoolCharacter("UnlockedWithergate");
        case "BrinestoneDeeps":
          return save.GetProgressBoolCharacter("UnlockedBrinestone")
            && !save.GetProgressBoolCharacter("BrinestoneWhirlpoolLocked");
        case "GreatCity":
          return save.GetProgressBoolCharacter("UnlockedGreatCity");
        default:
          return false;
      }
    }

    internal bool NeedsRepair(MapTravelPlace place)
    {
      if (place == null || string.IsNullOrEmpty(place.RepairProgress)) return false;
      GameSave save = SingletonBehaviour<GameSave>.Instance;
      // A place with a repair flag counts as needing repair until that world flag is set, and also
      // while no save is loaded.
      return save == null || !save.GetProgressBoolWorld(place.RepairProgress);
    }

    public void Coins(int delta)
    {
      Player player = Player.Instance;
      GameSave save = SingletonBehaviour<GameSave>.Instance;
      if (player == null || save == null || Account == null)
        throw new InvalidOperationException("The travel wallet is unavailable.");
      // delta is signed: negative to charge, positive to refund. An unavailable wallet throws
      // before any change, which lets Go tell that nothing was paid.
      save.AddCoins(player.ID, delta, 60000, 1, MoneySource.House);
    }

    public void CloseMap()
    {
      if (UIHandler.Instance != null) UIHandler.Instance.CloseInventory();
    }

    public bool Begin(MapTravelPlace place, Action<bool> arrived)
    {
      ScenePortalManager manager = SingletonBehaviour<ScenePortalManager>.Instance;
      if (manager == null || !Ready || !Allows(place)) return false;
      Player player = Player.Instance;
      object account = Account;

      // Sun Haven owns every loading, save and networking transition here.
      bool landed = !place.Projected;
      manager.ChangeScene(new Vector2(place.X, place.Y), place.Scene,
        (UnityAction)delegate
        {
          // Arrival is reported only to the same player and account that began the trip. Success
          // also requires the active scene to match the destination, ignoring case.
          if (player == Player.Instance && account == Account)
            arrived(landed && string.Equals(ScenePortalManager.ActiveSceneName, place.Scene,
              StringComparison.OrdinalIgnoreCase));
        }, null, (UnityAction)delegate
        {
          // This callback settles a projected place. A cutscene or a failed search leaves landed
          // false, so arrival reports failure and the trip logic sends the player back.
          if (!place.Projected || player != Player.Instance || account != Account) return;
          if (Cutscene.Active || Cutscene.DelayedStart || Cutscene.WithinMultipartCutscene)
          { landed = false; return; }
          try
          {
            float x, y;
            landed = MapTravelArrival.Find(place, Clear, out x, out y);
            // Move the player onto the exact clear point that was found.
            if (landed) player.SetPosition(new Vector2(x, y), true);
          }
          catch (Exception error) { landed = false; if (_report != null) _report(error); }
        }, SceneFadeType.DarkFade);
      // Success is judged after the call: either a transition is now running or the player is
      // already in the target scene.
      return GameManager.SceneTransitioning
        || string.Equals(ScenePortalManager.ActiveSceneName, place.Scene, StringComparison.OrdinalIgnoreCase);
    }

    // Triggers take part in the landing overlap so portal zones are seen.
    static readonly ContactFilter2D LandingFilter = new ContactFilter2D { useTriggers = true };

    /// <summary>
    /// A point is clear when the tile found by flooring x, and y divided by 1.4142135, has no
    /// water, and when a 0.75 by 0.55 box centred 0.24 above the point overlaps no blocking
    /// collider.
    /// </summary>
    bool Clear(float x, float y)
    {
      GameManager manager = SingletonBehaviour<GameManager>.Instance;
      if (manager == null || manager.HasWater(new Vector2Int(Mathf.FloorToInt(x),
        Mathf.FloorToInt(y / 1.4142135f)))) return false;
      int count = Physics2D.OverlapBox(new Vector2(x, y + 0.24f), new Vector2(0.75f, 0.55f),
        0f, LandingFilter, _hits);
      if (count >= _hits.Length) return false;
      for (int i = 0; i < count; i++)
      {
        Collider2D hit = _hits[i];
        // Null, disabled and inactive colliders are skipped.
        if (hit == null || !hit.enabled || !hit.gameObject.activeInHierarchy) continue;
        // The player and plain triggers are passable; portal zones and solid
        // colliders block the landing.
        if (hit.GetComponentInParent<Player>() != null
          || hit.isTrigger && hit.GetComponentInParent<ScenePortalSpot>() == null) continue;
        return false;
      }
      return true;
    }

    public void Notice(string text)
    {
      NotificationStack stack = SingletonBehaviour<NotificationStack>.Instance;
      if (stack != null) stack.SendNotification(text);
    }
  }
}
