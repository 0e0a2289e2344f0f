/*
 * Shows a dismissible card during multiplayer when other players' mod versions differ from the
 * local one or cannot be verified. Update polls once a second of unscaled time. It reads the host
 * advert (version and nonce) from the world save, publishes the host's netId binding when this
 * process is the server, and gathers up to eight lobby players with their greeting records.
 * ModVersionStatus.Update turns these into Title, Details and Text, and OnGUI draws them through
 * ModVersionCard while Visible holds. A session resets whenever the world, local player or advert
 * nonce changes, and any exception latches _failed, which ends the banner for the component's
 * lifetime.
 */
using Mirror;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Wish;

namespace MelveLin {
    /// <summary>
    /// A negative execution order makes Unity run this Update ahead of components left at the
    /// default order of 0.
    /// </summary>
    [DefaultExecutionOrder(-9900)]
    public sealed class ModVersionBanner : MonoBehaviour {
        /// <summary>
        /// _world and _local identify the current session by reference; a change to either starts a
        /// fresh session.
        /// </summary>
        private WorldData _world;
        private NetworkIdentity _local;
        /// <summary>
        /// Nonce from the last parsed host advert; a different value starts a fresh session.
        /// </summary>
        private string _nonce;
        /// <summary>
        /// Unscaled time of the next poll, so polling runs at most once per second.
        /// </summary>
        private float _next;
        /// <summary>
        /// _failed is never cleared once set; _dismissed lasts until the next session reset;
        /// _closeGesture is true while a press that began on the close button is held.
        /// </summary>
        private bool _failed, _dismissed, _closeGesture;
        private readonly ModVersionStatus _status = new ModVersionStatus();
        private readonly List<VersionPeer> _peers = new List<VersionPeer>(8);
        private readonly SettingsInputGuard _input = new SettingsInputGuard();
        private readonly ModVersionCard _card = new ModVersionCard();
        /// <summary>
        /// Text is non-null only after ModVersionStatus has something to report, so an empty status
        /// hides the card.
        /// </summary>
        private bool Visible { get {
            return !_dismissed && _status.Text != null && GameManager.Multiplayer && Application.isFocused && Screen.width >= 100 && Screen.height >= 100; } }
        /// <summary>
        /// Clears per-session state but leaves _world, _local and _failed alone; callers that leave
        /// the session null the identity fields themselves. Zeroing _next makes the next Update
        /// poll at once.
        /// </summary>
        private void ResetSession() {
            _input.Release();
            _closeGesture = false;
            _dismissed = false;
            _nonce = null;
            _next = 0f;
            _status.Reset();
        }
        private static Rect CloseRect() { return ModVersionCard.DismissRect(Screen.width); }
        private void UpdateCloseInput() {
            // Losing focus cancels any gesture in progress, so a release while unfocused never
            // counts.
            if (!Application.isFocused) { _closeGesture = false; _input.Release(); return; }
            if (Visible && Input.GetMouseButtonDown(0)) {
                // Input has a bottom-left origin; GUI space has a top-left origin.
                Vector2 point = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
                // Only a press that starts inside the button begins a gesture; a press elsewhere
                // that slides onto it does not.
                if (CloseRect().Contains(point)) _closeGesture = true;
            }
            // The guard stays acquired through the frame where the button goes up, and the frame
            // after that falls through and releases it.
            if (_closeGesture && (Input.GetMouseButton(0) || Input.GetMouseButtonUp(0))) { _input.Acquire(blockMouse: true); return; }
            _closeGesture = false;
            _input.Release();
        }
        private void Update() {
            if (_failed) return;
            GameSave save = SingletonBehaviour<GameSave>.Instance;
            Player player = Player.Instance;
            // Any missing precondition also drops the session identity, so returning later always
            // begins with a reset.
            if (!GameManager.Multiplayer || save == null || save.CurrentWorld == null || player == null || !player.IsOwner || player.IsMainMenuPlayer || NetworkClient.localPlayer == null) { ResetSession(); _world = null; _local = null; return; }
            if (!ReferenceEquals(_world, save.CurrentWorld) || !ReferenceEquals(_local, NetworkClient.localPlayer)) { ResetSession(); _world = save.CurrentWorld; _local = NetworkClient.localPlayer; }
            try {
                UpdateCloseInput();
                // Unscaled time keeps the poll rate independent of time scale or pausing.
                if (Time.unscaledTime < _next) return;
                _next = Time.unscaledTime + 1f;
                // Host's return value is ignored; a malformed advert leaves both outputs null,
                // which the later calls treat as no session.
                string version, nonce; ModVersionStatus.Host(save.GetProgressStringWorld(ModVersionStatus.AdvertKey), out version, out nonce);
                // ResetSession zeroes _next, so the one-second delay is set again here.
                if (_nonce != nonce) { ResetSession(); _nonce = nonce; _next = Time.unscaledTime + 1f; }
                uint self = NetworkClient.localPlayer.netId;
                // Only the server publishes, and only when the advert carries the local version.
                // The binding is "<nonce>|<netId>", so netId 5 gives "<nonce>|5". It is written
                // only when it differs, not every poll.
                if (NetworkServer.active && nonce != null && version == "0.0.152") {
                    string binding = nonce + "|" + self;
                    if (save.GetProgressStringWorld(ModVersionStatus.HostIdKey) != binding) save.SetProgressStringWorld(ModVersionStatus.HostIdKey, binding, true);
                }
                // HostId returns 0 unless the binding's nonce matches the current advert, so a
                // binding left from an earlier advert is ignored.
                uint verifiedHost = ModVersionStatus.HostId(save.GetProgressStringWorld(ModVersionStatus.HostIdKey), nonce);
                NetworkLobbyManager lobby = NetworkLobbyManager.Instance;
                _peers.Clear();
                // Entries that are null or have netId 0 are skipped, and at most eight are
                // collected.
                if (lobby != null) foreach (NetworkGamePlayer gamePlayer in lobby.GamePlayers.Values) {
                    if (gamePlayer == null || gamePlayer.netId == 0) continue;
                    if (_peers.Count >= 8) break;
                    // Each player's greeting sits under GreetingKey plus "." plus its netId, so
                    // netId 7 reads GreetingKey + ".7".
                    _peers.Add(new VersionPeer { Id = gamePlayer.netId, Name = gamePlayer.playerName, Version = ModVersionStatus.PeerVersion(save.GetProgressStringWorld(ModVersionStatus.GreetingKey + "." + gamePlayer.netId), nonce, gamePlayer.netId) });
                }
                // With no verified host, a client in a two-player lobby takes the other player as
                // host; with three or more players nothing is guessed.
                if (verifiedHost == 0 && !NetworkServer.active && _peers.Count == 2) foreach (VersionPeer peer in _peers) if (peer.Id != self) verifiedHost = peer.Id;
                _status.Update("0.0.152", version, verifiedHost, self, _peers, Time.unscaledTime);
            } catch (Exception error) {
                _failed = true;
                // Clearing the status makes Visible false, so OnGUI stops drawing too.
                ResetSession();
                Debug.LogWarning("Brivaria QoL version banner unavailable: " + error);
            }
        }
        private void OnGUI() {
            if (!Visible || Event.current == null) return;
            // The caller's GUI depth and colors are saved here and restored in finally, so later
            // OnGUI code does not inherit them.
            int depth = GUI.depth; Color color = GUI.color, background = GUI.backgroundColor, content = GUI.contentColor;
            try {
                GUI.depth = -19000;
                Color neutral = Color.white;
                GUI.contentColor = neutral; GUI.backgroundColor = neutral;
                // Draw returns true on the event where "Got it" is clicked; the card stays hidden
                // until a session reset.
                if (_card.Draw(_status.Title, _status.Details)) _dismissed = true;
            } catch (Exception error) {
                _failed = true;
                ResetSession();
                // After Dispose the card never rebuilds, because Build checks _disposed.
                _card.Dispose();
                Debug.LogWarning("Brivaria QoL version card unavailable: " + error);
            } finally { GUI.depth = depth; GUI.color = color; GUI.backgroundColor = background; GUI.contentColor = content; }
        }
        private void OnDisable() { ResetSession(); _world = null; _local = null; }
        private void OnDestroy() { _input.Dispose(); _card.Dispose(); }
    }
    /// <summary>
    /// Builds its textures and styles lazily on the first Draw and caches layout heights per width
    /// and text. The panel is painted only on Repaint, but the button runs on every event so it can
    /// receive clicks.
    /// </summary>
    internal sealed class ModVersionCard : IDisposable {
        private readonly Texture2D[] _textures = new Texture2D[5];
        private Font _font; private GUIStyle _panel, _button, _brand, _title, _summary, _details, _hint, _icon;
        private string _text, _titleText; private float _width, _height, _titleHeight, _summaryHeight, _detailsHeight;
        private bool _built, _disposed, _ownedFont;
        /// <summary>
        /// The panel is capped at 1120 and keeps 16 px on each side: a 1920 screen gives 1120, an
        /// 800 screen gives 768.
        /// </summary>
        internal static float Width(float screenWidth) { return Math.Min(1120f, screenWidth - 32f); }
        /// <summary>
        /// Shared with the banner's raw mouse hit test, so that test and GUI.Button agree. On a
        /// 1920 screen the width is 1120 and left is 400, giving (1336, 56, 160, 44).
        /// </summary>
        internal static Rect DismissRect(float screenWidth) {
            float width = Width(screenWidth); float left = (screenWidth - width) / 2f;
            if (width < 420f) { float w = Math.Min(152f, width - 32f); return new Rect(left + (width - w) / 2f, 66f, w, 42f); }
            return width < 760f ? new Rect(left + width - 148f, 36f, 130f, 40f) : new Rect(left + width - 184f, 56f, 160f, 44f);
        }
        /// <summary>
        /// Unpacks a 0xRRGGBB integer into a Color with the given alpha.
        /// </summary>
        private static Color Rgb(int rgb, float alpha = 1f) { return new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, alpha); }
        /// <summary>
        /// Linear interpolation per channel with opaque alpha; amount 0 gives the first color and 1
        /// the second.
        /// </summary>
        private static Color Blend(int top, int bottom, float amount) { Color a = Rgb(top), b = Rgb(bottom); return new Color(a.r + (b.r - a.r) * amount, a.g + (b.g - a.g) * amount, a.b + (b.b - a.b) * amount, 1); }
        /// <summary>
        /// distance is the pixel's distance from the nearest edge. cut adds the horizontal and
        /// vertical edge distances, so cut below 6 clips the corners along a diagonal and leaves
        /// them transparent. light &gt; 0 selects the hover fill, light &lt; 0 the pressed fill and
        /// 0 the normal fill.
        /// </summary>
        private static Texture2D Frame(int width, int height, bool button, int light = 0) {
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = "Brivaria QoL notice " + (button ? "button" : "panel"), filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            Color[] pixels = new Color[width * height];
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) {
                int distance = Math.Min(Math.Min(x, width - 1 - x), Math.Min(y, height - 1 - y));
                int cut = Math.Min(x, width - 1 - x) + Math.Min(y, height - 1 - y);
                if (cut < 6) pixels[y * width + x] = new Color(0, 0, 0, 0);
                else {
                    // Near the clipped corner the rings follow the diagonal: at x=2, y=5 in a
                    // 64x64 frame, distance is 2 and cut is 7, so distance becomes 1.
                    if (cut < 10) distance = Math.Min(distance, cut - 6);
                    // Rings 0 to 3 (ring 4 only for buttons) form the border, and the rest is a
                    // vertical gradient from row 0 to the last row.
                    pixels[y * width + x] = distance == 0 ? Rgb(0x201309) : distance == 1 ? Rgb(button ? 0x8F5D24 : 0x8D652D) :
                        distance == 2 ? Rgb(button ? 0xF3D38A : 0xD4AC65) : distance == 3 ? Rgb(button ? 0xB67E32 : 0x765128) :
                        distance == 4 && button ? Rgb(0xF0CB77) :
                        button ? light < 0 ? Blend(0xA77128, 0xD5A84E, y / (float)(height - 1)) : Blend(light > 0 ? 0xD5A045 : 0xBB812C, light > 0 ? 0xFFE09A : 0xEDC66B, y / (float)(height - 1)) :
                        Blend(0x2B1B12, 0x432A1A, y / (float)(height - 1));
                }
            }
            // Uploads without mipmaps and marks the texture no longer readable, dropping the
            // CPU-side copy.
            texture.SetPixels(pixels); texture.Apply(false, true); return texture;
        }
        private static Texture2D Badge() {
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "Brivaria QoL notice badge", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            Color[] pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) {
                // range mixes square, diagonal and scaled-minimum metrics to form an octagon. The
                // corner pixel (0,0) has range max(31.5, 45.99, 45.045) and stays transparent,
                // since new Color arrays start at zero.
                float dx = Math.Abs(x - 31.5f), dy = Math.Abs(y - 31.5f), range = Math.Max(Math.Max(dx, dy), Math.Max((dx + dy) * .73f, Math.Min(dx, dy) * 1.43f));
                if (range > 30f) continue;
                pixels[y * 64 + x] = range > 28f ? Rgb(0x36200F) : range > 26f ? Rgb(0xEAC575) : range > 24f ? Rgb(0x96682C) : Blend(0x523016, 0x91612A, y / 63f);
            }
            texture.SetPixels(pixels); texture.Apply(false, true); return texture;
        }
        /// <summary>
        /// Zero padding and margin make the rects computed in Draw exact, and rich text is off so
        /// player names show literally.
        /// </summary>
        private GUIStyle Label(int size, int color, bool bold, bool wrap) { GUIStyle s = new GUIStyle(GUI.skin.label) { font = _font, fontSize = size, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, richText = false, wordWrap = wrap, alignment = TextAnchor.UpperLeft, padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0) }; s.normal.textColor = Rgb(color); return s; }
        private void Build() {
            if (_built || _disposed) return;
            // If font creation throws or returns null, the skin's label font is used; _ownedFont
            // records whether Dispose must destroy the font.
            try { _font = Font.CreateDynamicFontFromOSFont(new[] { "Georgia", "Cambria", "Times New Roman" }, 24); } catch { _font = null; }
            _ownedFont = _font != null; if (_font == null) _font = GUI.skin.label.font;
            // Slots: 0 panel, 1 normal button, 2 hover, 3 pressed, 4 badge.
            _textures[0] = Frame(64, 64, false); _textures[1] = Frame(64, 48, true); _textures[2] = Frame(64, 48, true, 1); _textures[3] = Frame(64, 48, true, -1); _textures[4] = Badge();
            // A 12 px border makes the panel nine-sliced, so the corners never stretch.
            _panel = new GUIStyle { border = new RectOffset(12, 12, 12, 12) }; _panel.normal.background = _textures[0];
            _button = new GUIStyle(GUI.skin.button) { font = _font, fontSize = 21, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, richText = false, wordWrap = false, border = new RectOffset(10, 10, 10, 10), padding = new RectOffset(10, 10, 4, 4), margin = new RectOffset(0, 0, 0, 0) };
            _button.normal.background = _button.focused.background = _textures[1]; _button.hover.background = _textures[2]; _button.active.background = _textures[3];
            _button.normal.textColor = _button.hover.textColor = _button.active.textColor = _button.focused.textColor = Rgb(0x301C0D);
            _brand = Label(13, 0xD9BC8A, true, false); _title = Label(27, 0xFFF1D5, true, true); _summary = Label(16, 0xF4E4C8, false, true); _details = Label(12, 0xC9AF87, false, true);
            _hint = Label(13, 0xD0B185, false, true); _hint.alignment = TextAnchor.UpperCenter; _icon = Label(44, 0xF2CE79, true, false); _icon.alignment = TextAnchor.MiddleCenter;
            _built = true;
        }
        internal bool Draw(string title, string details) {
            if (_disposed) return false;
            Build();
            // Compact layouts keep 18 px on each side for text; wide layouts reserve a 128 px left
            // column for the badge plus room on the right for the button.
            float width = Width(Screen.width); bool compact = width < 760f, narrow = width < 420f;
            float textWidth = compact ? width - 36f : width - 350f;
            // Heights are measured again only when width, title or details change, not on every
            // event.
            if (_width != width || _titleText != title || _text != details) {
                _width = width; _titleText = title; _text = details;
                _title.fontSize = compact ? 22 : 27; _summary.fontSize = compact ? 14 : 16;
                _titleHeight = Math.Max(34f, _title.CalcHeight(new GUIContent(title), textWidth));
                _summaryHeight = _summary.CalcHeight(new GUIContent("Shared features require compatible players."), textWidth);
                _detailsHeight = _details.CalcHeight(new GUIContent(details), textWidth);
                // For a wide layout where CalcHeight gives a title of 34, a summary of 20 and
                // details of 30: 60 - 18 + 34 + 8 + 20 + 10 + 30 + 20 = 164.
                _height = (narrow ? 134 : compact ? 78 : 60) - 18 + _titleHeight + 8f +
                    _summaryHeight + 10f + _detailsHeight + 20f + (compact && !narrow ? 24 : 0);
            }
            float left = (Screen.width - width) / 2f; Rect panel = new Rect(left, 18f, width, _height), close = DismissRect(Screen.width);
            if (Event.current.type == EventType.Repaint) {
                // A shadow copy offset by (2, 4) at 28% alpha is drawn first, beneath the panel.
                GUI.color = new Color(0, 0, 0, .28f); GUI.Box(new Rect(left + 2, 22, width, _height), GUIContent.none, _panel);
                GUI.color = Color.white; GUI.Box(panel, GUIContent.none, _panel);
                float contentLeft = left + (compact ? 18 : 128), titleTop = compact ? narrow ? 134 : 78 : 60;
                GUI.Label(new Rect(contentLeft, 38, compact && !narrow ? width - 188 : textWidth, 18), "BRIVARIA QOL", _brand);
                if (!compact) {
                    // The badge is centered vertically in the panel, whatever its cached height.
                    GUI.DrawTexture(new Rect(left + 24, 18 + (_height - 64) / 2f, 64, 64), _textures[4]);
                    GUI.Label(new Rect(left + 24, 18 + (_height - 64) / 2f - 2, 64, 64), "i", _icon);
                    GUI.color = Rgb(0x806039); GUI.DrawTexture(new Rect(left + 104, 38, 2, _height - 40), Texture2D.whiteTexture); GUI.color = Color.white;
                }
                GUI.Label(new Rect(contentLeft, titleTop, textWidth, _titleHeight), title, _title);
                float y = titleTop + _titleHeight + 8f;
                GUI.Label(new Rect(contentLeft, y, textWidth, _summaryHeight), "Shared features require compatible players.", _summary);
                GUI.Label(new Rect(contentLeft, y + _summaryHeight + 10f, textWidth, _detailsHeight), details, _details);
                // The hint sits under the button when wide, above the title when narrow, and after
                // the details when compact.
                if (!compact) GUI.Label(new Rect(close.x - 8, close.y + 54, close.width + 16, 34), "Until you reconnect", _hint);
                else if (narrow) GUI.Label(new Rect(left + 18, 114, width - 36, 16), "Until you reconnect", _hint);
                else GUI.Label(new Rect(left + 18, y + _summaryHeight + _detailsHeight + 18, width - 36, 18), "Until you reconnect", _hint);
            }
            // Resets the shadow tint before the button, which is drawn on every event type.
            GUI.color = Color.white;
            return GUI.Button(close, "Got it", _button);
        }
        /// <summary>
        /// A second call does nothing. Only a font created in Build is destroyed, and _disposed
        /// stops any rebuild, so Draw returns false from then on.
        /// </summary>
        public void Dispose() { if (_disposed) return; _disposed = true; foreach (Texture2D t in _textures) if (t != null) UnityEngine.Object.Destroy(t); if (_ownedFont && _font != null) UnityEngine.Object.Destroy(_font); _font = null; _built = false; }
    }
    internal sealed class VersionPeer { internal uint Id; internal string Name, Version; }
    /// <summary>
    /// Parses the save records, tracks how long each peer has been present, and builds the texts
    /// the card shows.
    /// </summary>
    internal sealed class ModVersionStatus {
        internal const string AdvertKey = "MelveLin.Beds.Host.v1", GreetingKey = "MelveLin.Beds.Hello.v1", HostIdKey = "MelveLin.Version.HostId.v1";
        /// <summary>
        /// Maps each netId to the time it was first seen, giving a grace period before a peer is
        /// called unverified.
        /// </summary>
        private readonly Dictionary<uint, double> _joined = new Dictionary<uint, double>();
        /// <summary>
        /// Time of the first Update since the last Reset, or -1; nothing is shown during the first
        /// 3 seconds.
        /// </summary>
        private double _started = -1;
        internal string Text { get; private set; } internal string Title { get; private set; } internal string Details { get; private set; }
        internal void Reset() { _joined.Clear(); _started = -1; Details = null; Text = Title = null; }
        /// <summary>
        /// Accepts exactly 32 hex digits in Guid "N" form.
        /// </summary>
        internal static bool Token(string value) { Guid _; return value != null && value.Length == 32 && Guid.TryParseExact(value, "N", out _); }
        /// <summary>
        /// Requires a leading digit, at most 32 chars from letters, digits, '.', '-' and '+', and a
        /// dot after the first char: "0.0.152" passes, "v1.2" and "152" fail.
        /// </summary>
        internal static bool Version(string value) {
            if (string.IsNullOrEmpty(value) || value.Length > 32 || value[0] < '0' || value[0] > '9') return false;
            foreach (char c in value) {
                if (!(c >= '0' && c <= '9' || c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c == '.' || c == '-' || c == '+')) return false;
            }
            return value.IndexOf('.') > 0;
        }
        /// <summary>
        /// Expects exactly "version|nonce"; on any failure both outputs stay null.
        /// </summary>
        internal static bool Host(string raw, out string version, out string nonce) {
            version = nonce = null;
            if (string.IsNullOrEmpty(raw) || raw.Length > 66) return false;
            string[] parts = raw.Split('|');
            if (parts.Length != 2 || !Version(parts[0]) || !Token(parts[1])) return false;
            version = parts[0]; nonce = parts[1]; return true;
        }
        /// <summary>
        /// Expects five fields: nonce, version, id and two tokens. The record is accepted only when
        /// its nonce matches the current advert and its id matches the lobby netId, so a greeting
        /// from another session or stored under another key gives null.
        /// </summary>
        internal static string PeerVersion(string raw, string nonce, uint id) {
            if (string.IsNullOrEmpty(raw) || raw.Length > 150 || nonce == null) return null;
            string[] parts = raw.Split('|'); uint actual;
            return parts.Length == 5 && parts[0] == nonce && Version(parts[1]) && uint.TryParse(parts[2], out actual) && actual == id && Token(parts[3]) && Token(parts[4]) ? parts[1] : null;
        }
        /// <summary>
        /// Returns 0 to mean no host; a stored id of "0" reads the same way.
        /// </summary>
        internal static uint HostId(string raw, string nonce) {
            if (string.IsNullOrEmpty(raw) || raw.Length > 48 || nonce == null) return 0;
            string[] parts = raw.Split('|'); uint value;
            return parts.Length == 2 && parts[0] == nonce && uint.TryParse(parts[1], out value) ? value : 0;
        }
        private static string Name(string value) {
            if (string.IsNullOrWhiteSpace(value)) return "Player";
            StringBuilder result = new StringBuilder();
            // The length check runs after each append, so the result never exceeds 24 chars.
            foreach (char c in value) { if (!char.IsControl(c)) result.Append(c); if (result.Length >= 24) break; }
            return result.Length == 0 ? "Player" : result.ToString();
        }
        internal void Update(string local, string host, uint hostId, uint self, IList<VersionPeer> peers, double now) {
            if (_started < 0) _started = now;
            HashSet<uint> live = new HashSet<uint>();
            List<string> different = new List<string>(), unknown = new List<string>();
            bool hostKnown = false;
            for (int index = 0; index < peers.Count && index < 8; index++) {
                VersionPeer peer = peers[index];
                // Skips self, id 0 and repeated ids; live.Add returns false for a repeat.
                if (peer == null || peer.Id == 0 || peer.Id == self || !live.Add(peer.Id)) continue;
                double joined; if (!_joined.TryGetValue(peer.Id, out joined)) _joined[peer.Id] = joined = now;
                string reported = peer.Version;
                // When the advert is valid, it overrides the host's own greeting.
                if (peer.Id == hostId) { hostKnown = true; if (Version(host)) reported = host; }
                // A matching version is not listed; a missing one counts as unverified only after
                // 10 seconds of presence.
                if (Version(reported)) { if (reported != local) different.Add(Name(peer.Name) + ": v" + reported); }
                else if (now - joined >= 10) unknown.Add(Name(peer.Name));
            }
            // Departed peers are forgotten, so rejoining restarts their grace period.
            foreach (uint id in new List<uint>(_joined.Keys)) if (!live.Contains(id)) _joined.Remove(id);
            // When the host is not among the lobby peers and is not this player, a differing
            // advert version is still reported first.
            if (!hostKnown && hostId != self && Version(host) && host != local) different.Insert(0, "Host: v" + host);
            if (now - _started < 3 || different.Count == 0 && unknown.Count == 0) { Details = null; Text = Title = null; return; }
            Title = different.Count > 0 ? "Different mod versions" : "Version unverified";
            // For a blank-named peer on v0.0.150, local v0.0.152 and nothing unverified, Details
            // reads "Player: v0.0.150\nYour version: v0.0.152".
            Details = string.Join(" | ", different.ToArray());
            if (unknown.Count > 0) Details += (Details.Length == 0 ? "" : "\n") + "Version unverified: " + string.Join(", ", unknown.ToArray());
            Details += "\nYour version: v" + local;
            // Text is a longer plain form; Visible checks it, while the card draws Title and
            // Details.
            Text = (different.Count > 0 ? "Brivaria QoL - different mod versions\n" + string.Join(" | ", different.ToArray()) : "Brivaria QoL - version unverified");
            if (unknown.Count > 0) Text += "\nVersion unverified: " + string.Join(", ", unknown.ToArray());
            Text += "\nYour version: v" + local + ". Use the same version for co-op features.";
        }
    }
}
