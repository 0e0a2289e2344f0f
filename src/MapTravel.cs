/*
 * MapTravelTrip charges a fixed fare through an IMapTravelWorld, starts a scene change, and
 * refunds the fare when the trip cannot start or the traveller has to be sent back. Each Go
 * increments a receipt number, and every callback and refund compares its captured receipt with
 * the current one, so late callbacks from an abandoned trip do nothing. Tick must be called
 * repeatedly: it abandons a trip when the account changes and retries a pending return once the
 * world is ready. MapTravelUi builds a fast-travel button beneath an existing Back button, copies
 * its look and links navigation between the two.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace MelveLin
{
  internal sealed class MapTravelPlace
  {
    internal string Region, Key, Scene, RequiredProgress, RepairProgress;
    internal float X, Y, TargetX, TargetY, MinX, MaxX, MinY, MaxY;
    internal bool Projected;
  }

  // The charge is taken first, and the scene service must accept the route
  // before the trip counts as started. An interrupted arrival refunds this
  // trip exactly once.
  internal sealed class MapTravelTrip
  {
    /// <summary>
    /// The fare in gold, also shown on the button's price label and quoted in the refund messages.
    /// </summary>
    internal const int Cost = 500;
    readonly IMapTravelWorld _world;
    object _account;
    MapTravelPlace _origin;
    /// <summary>
    /// Set from a successful charge until arrival succeeds or Refund returns the coins. Refund pays
    /// only while this is set, which limits each trip to at most one refund.
    /// </summary>
    bool _paid;
    /// <summary>
    /// Set after a failed arrival. _returnInFlight marks a return scene change that has started but
    /// has not yet called back.
    /// </summary>
    bool _returning;
    bool _returnInFlight;
    int _receipt;
    internal bool Busy { get; private set; }
    internal MapTravelTrip(IMapTravelWorld world) { _world = world; }
    internal bool CanGo(MapTravelPlace place)
    { return !Busy && place != null && _world.Ready && _world.Allows(place) && _world.Gold >= Cost; }

    internal bool Go(MapTravelPlace place)
    {
      if (!CanGo(place)) return false;
      // Account and origin are captured before payment, so later checks can tell whether the
      // player switched wallet mid-trip.
      _account = _world.Account;
      _origin = _world.Origin;
      if (_account == null || _origin == null) return false;
      Busy = true;
      _returning = false;
      _returnInFlight = false;
      int receipt = ++_receipt;
      try
      {
        int beforePayment = _world.Gold;
        // If Coins throws, the balance is compared with the one before the charge. A drop of
        // exactly Cost, such as 1200 becoming 700, means the charge went through anyway, so _paid
        // is set and the outer catch refunds it.
        try { _world.Coins(-Cost); _paid = true; }
        catch { _paid = _world.Account == _account && _world.Gold == beforePayment - Cost; throw; }
        _world.CloseMap();
        // The world is checked again after the map closes. If any check fails or Begin declines,
        // the fare just taken is returned and Busy clears.
        if (_world.Account != _account || !_world.Ready || !_world.Allows(place)
          || !_world.Begin(place, delegate(bool ok) { Arrived(receipt, ok); }))
        { Refund(receipt, "Fast travel could not start. Your 500 gold was returned."); return false; }
        return true;
      }
      catch
      {
        if (_paid) Refund(receipt, "Fast travel could not start. Your 500 gold was returned.");
        else Busy = false;
        throw;
      }
    }

    void Arrived(int receipt, bool ok)
    {
      if (receipt != _receipt || !Busy || _returning) return;
      // A successful arrival keeps the fare: clearing _paid turns any later Refund for this
      // receipt into a no-op.
      if (ok) { _paid = false; Busy = false; return; }
      _returning = true;
      Return(receipt);
    }

    internal void Tick()
    {
      // Bumping the receipt voids every pending callback for the old account, so no refund is paid
      // into a different wallet.
      if (Busy && _world.Account != _account) { _receipt++; Busy = false; _paid = false;
        _returning = false; _returnInFlight = false; return; }
      // A return that could not start, or whose scene change reported failure, is retried here on
      // a later tick once the world is ready.
      if (Busy && _returning && !_returnInFlight && _world.Ready) Return(_receipt);
    }

    void Return(int receipt)
    {
      // A return only sends the player back to the recorded origin, and only a successful return
      // refunds. A failed one leaves _returning set so that Tick tries again.
      if (_world.Account != _account) return;
      try
      {
        _returnInFlight = true;
        // If Begin returns false or throws, the in-flight flag is cleared so that Tick can retry.
        if (!_world.Begin(_origin, delegate(bool returned)
        {
          if (receipt != _receipt) return;
          _returnInFlight = false;
          if (returned) Refund(receipt, "No clear arrival point was available. Returned you and refunded 500 gold.");
        })) _returnInFlight = false;
      }
      catch { _returnInFlight = false; }
    }

    void Refund(int receipt, string message)
    {
      if (receipt != _receipt || !_paid || _world.Account != _account) return;
      _paid = false;
      Busy = false;
      _world.Coins(Cost);
      _world.Notice(message);
    }
  }

  // A sibling button placed below the map's Back button, styled after it.
  internal sealed class MapTravelUi : IDisposable
  {
    internal readonly UnityEngine.GameObject Root;
    internal readonly Button Button;
    readonly Button _back;
    readonly Navigation _original;
    internal readonly TMP_Text Price;

    internal MapTravelUi(Button back, Image frame, TMP_Text style, Action click)
    {
      // Without the Back button, a framed image with a sprite and a text style with a font to
      // copy, nothing is created.
      if (back == null || frame == null || frame.sprite == null || style == null || style.font == null)
        throw new InvalidOperationException("The native map button style is unavailable.");
      _back = back;
      _original = back.navigation;
      // The root starts inactive so it stays hidden until fully built. Any exception during the
      // build disposes the partial object and is rethrown.
      Root = new UnityEngine.GameObject("BrivariaMapFastTravel", typeof(RectTransform));
      Root.layer = back.gameObject.layer;
      Root.SetActive(false);
      try
      {
        RectTransform rect = (RectTransform)Root.transform;
        RectTransform primary = (RectTransform)back.transform;
        rect.SetParent(primary.parent, false);
        rect.anchorMin = primary.anchorMin;
        rect.anchorMax = primary.anchorMax;
        rect.pivot = new Vector2(.5f, .5f);
        rect.sizeDelta = new Vector2(78, 40);
        // The 78 by 40 button is moved down from Back's anchored position by half of Back's
        // height, a 6-pixel gap and half of its own 40-pixel height. For a Back button 40 high,
        // that is 20 + 6 + 20 = 46 pixels.
        rect.anchoredPosition = primary.anchoredPosition
          - new Vector2(0, primary.sizeDelta.y * .5f + 6 + 20);

        Image image = Root.AddComponent<Image>();
        image.sprite = frame.sprite;
        image.type = Image.Type.Sliced;
        image.color = frame.color;
        image.material = frame.material;
        // These are borrowed visual properties only, including panel tint and
        // material.
        image.pixelsPerUnitMultiplier = frame.pixelsPerUnitMultiplier;
        Button = Root.AddComponent<Button>();
        Button.targetGraphic = image;
        // The color transitions are borrowed from Back.
        Button.colors = back.colors;
        Button.onClick.AddListener(delegate { click(); });

        // The title sits on a baseline 25 pixels up and the price on one 14 pixels up, each in a
        // 12-pixel-high strip made by Label.
        Label("Fast Travel", style, 13, 25);
        Price = Label(MapTravelTrip.Cost + " gold", style, 10, 14);

        // Up and down both lead to Back, while left and right reuse Back's original neighbours.
        // Back's own down link is then pointed at this button.
        Navigation own = Button.navigation;
        own.mode = Navigation.Mode.Explicit;
        own.selectOnUp = back;
        own.selectOnDown = back;
        own.selectOnLeft = _original.selectOnLeft;
        own.selectOnRight = _original.selectOnRight;
        Button.navigation = own;
        Navigation backNavigation = back.navigation;
        backNavigation.mode = Navigation.Mode.Explicit;
        backNavigation.selectOnDown = Button;
        back.navigation = backNavigation;
        Root.SetActive(true);
      }
      catch { Dispose(); throw; }
    }

    /// <summary>
    /// Offsets are measured from the bottom edge, so a baseline of 14 spans 8 to 20 pixels up.
    /// </summary>
    TMP_Text Label(string value, TMP_Text style, float size, float baseline)
    {
      // A strip along the bottom of the button, inset three pixels on each side.
      UnityEngine.GameObject go = new UnityEngine.GameObject(value, typeof(RectTransform));
      go.layer = Root.layer;
      go.transform.SetParent(Root.transform, false);
      RectTransform rect = (RectTransform)go.transform;
      rect.anchorMin = Vector2.zero; rect.anchorMax = new Vector2(1, 0);
      rect.offsetMin = new Vector2(3, baseline - 6); rect.offsetMax = new Vector2(-3, baseline + 6);
      TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
      text.font = style.font;
      text.fontSharedMaterial = style.fontSharedMaterial;
      text.fontStyle = style.fontStyle;
      // A fixed size keeps both labels steady.
      text.fontSize = size;
      text.enableAutoSizing = false;
      text.enableWordWrapping = false;
      text.richText = false;
      text.raycastTarget = false;
      text.alignment = TextAlignmentOptions.Midline;
      text.overflowMode = TextOverflowModes.Overflow;
      text.color = new Color(1.0f, 0.96f, 0.86f, 1.0f);
      text.text = value;
      return text;
    }

    public void Dispose()
    {
      // Back's navigation is restored only while it still points down at this button, so a later
      // change made elsewhere is left alone.
      if (_back != null && _back.navigation.selectOnDown == Button) _back.navigation = _original;
      UnityEngine.EventSystems.EventSystem system = UnityEngine.EventSystems.EventSystem.current;
      // If this button has focus when it is removed, focus moves to Back when Back is active, and
      // is cleared otherwise.
      if (system != null && system.currentSelectedGameObject == Root)
        system.SetSelectedGameObject(_back != null && _back.gameObject.activeInHierarchy
          ? _back.gameObject : null);
      if (Root != null) { Root.SetActive(false); UnityEngine.Object.Destroy(Root); }
    }
  }
}
