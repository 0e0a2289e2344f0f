using System;
using UnityEngine;
using Wish;

namespace MelveLin
{
    /// <summary>
    /// The local unread count for multiplayer chat, shown as a count on an envelope badge that
    /// bumps once for each new message. A click on the envelope, or opening chat, clears it.
    /// Nothing is sent to other players: every player keeps their own count.
    /// </summary>
    public sealed class ChatNotifications : MonoBehaviour
    {
        private const float BadgeWidth = 44f, BadgeHeight = 32f, Margin = 24f;
        private SettingsState _settings;
        private Func<bool> _blocked;
        private Action<Exception> _error;
        private ChatNotificationBump _bump;
        private int _unread;
        private bool _failed;
        private Texture2D _envelope, _dot;
        private GUIStyle _count;
        private AudioClip _sound;
        private float _nextSoundScan;

        /// <summary>
        /// True while the badge is shown and the mouse is over it, so the tooltip, outline and plot
        /// border stay away from it.
        /// </summary>
        internal bool PointerOver { get; private set; }

        internal void Initialize(SettingsState settings, Func<bool> blocked, Action<Exception> error)
        {
            _settings = settings;
            _blocked = blocked;
            _error = error;
            ChatWindow.onMessage += MessageArrived;
        }

        /// <summary>
        /// Shown only in multiplayer, with the badge setting on and at least one unread message.
        /// </summary>
        private bool Shown
        {
            get { return !_failed && _settings != null && _settings.UnreadChatBadgeEnabled && _unread > 0 && GameManager.Multiplayer; }
        }

        /// <summary>
        /// The badge sits in the top right corner, in GUI coordinates (y grows downward).
        /// </summary>
        private static Rect Badge
        {
            get { return new Rect(Screen.width - Margin - BadgeWidth, Margin + 72f, BadgeWidth, BadgeHeight); }
        }

        /// <summary>
        /// Counts one new message: the count grows, the badge bumps and the Chat Bubble sound plays
        /// at UnreadChatVolume. The game's chat raises it for each message.
        /// </summary>
        private void MessageArrived(string sender, string text)
        {
            if (_failed || _settings == null || !_settings.UnreadChatBadgeEnabled || !GameManager.Multiplayer) return;
            // A message arriving while chat is open is read at once.
            if (ChatOpen) return;
            _unread = Math.Min(_unread + 1, 999);
            _bump.Restart(Time.realtimeSinceStartup);
            try { PlaySound(); }
            catch (Exception error) { Fail(error); }
        }

        /// <summary>
        /// Plays the game's Chat Bubble clip through the game's audio manager, at the set volume
        /// (60 plays at 0.6; 0 mutes it). The clip is found among the loaded clips by name, as the
        /// plug-in finds the game's sprites; a scan that finds nothing is repeated at most every
        /// ten seconds.
        /// </summary>
        private void PlaySound()
        {
            AudioManager audio = AudioManager.Instance;
            if (!_settings.UnreadChatSoundEnabled || _settings.UnreadChatVolume <= 0 || audio == null) return;
            if (_sound == null && Time.realtimeSinceStartup >= _nextSoundScan)
            {
                _nextSoundScan = Time.realtimeSinceStartup + 10f;
                foreach (AudioClip clip in Resources.FindObjectsOfTypeAll<AudioClip>())
                    if (clip != null && SoundName(clip.name)) { _sound = clip; break; }
            }
            if (_sound != null) audio.PlayAudio(_sound, _settings.UnreadChatVolume / 100f, 0f, 1f, 1f);
        }

        /// <summary>
        /// "Chat Bubble", "ChatBubble" and "chat_bubble" all match; case, spaces and underscores
        /// are ignored.
        /// </summary>
        private static bool SoundName(string name)
        {
            return name != null && string.Equals(name.Replace(" ", "").Replace("_", ""), "ChatBubble", StringComparison.OrdinalIgnoreCase);
        }

        private static bool ChatOpen { get { return ChatWindow.Instance != null && ChatWindow.Instance.IsOpen; } }

        private void Clear()
        {
            _unread = 0;
            _bump.Reset();
        }

        private void Update()
        {
            if (_failed || _settings == null) return;
            try
            {
                // Turning the badge off, or leaving multiplayer, drops the count.
                if (!_settings.UnreadChatBadgeEnabled || !GameManager.Multiplayer) { Clear(); PointerOver = false; return; }
                // Opening chat reads the messages.
                if (_unread > 0 && ChatOpen) Clear();
                Vector3 mouse = Input.mousePosition;
                PointerOver = Shown && Badge.Contains(new Vector2(mouse.x, Screen.height - mouse.y));
                if (PointerOver && Input.GetMouseButtonDown(0) && (_blocked == null || !_blocked())) Clear();
            }
            catch (Exception error) { Fail(error); }
        }

        private void OnGUI()
        {
            if (!Shown || Event.current == null || (_blocked != null && _blocked())) return;
            Color color = GUI.color;
            try
            {
                Build();
                // The bump scales the badge about its centre; ScaleAt is called on the stored field
                // so its own reset after the bump is kept.
                float scale = _bump.ScaleAt(Time.realtimeSinceStartup);
                Rect badge = Badge;
                Rect drawn = new Rect(badge.center.x - badge.width * scale / 2f, badge.center.y - badge.height * scale / 2f,
                    badge.width * scale, badge.height * scale);
                GUI.color = PointerOver ? new Color(1f, 1f, 1f, 1f) : new Color(1f, 1f, 1f, .92f);
                GUI.DrawTexture(drawn, _envelope);
                float dot = 22f * scale;
                Rect count = new Rect(drawn.x + drawn.width - dot * .7f, drawn.y - dot * .3f, dot, dot);
                GUI.color = Color.white;
                GUI.DrawTexture(count, _dot);
                _count.fontSize = Math.Max(8, Mathf.RoundToInt((_unread > 99 ? 9f : 12f) * scale));
                GUI.Label(count, _unread > 99 ? "99+" : _unread.ToString(), _count);
            }
            catch (Exception error) { Fail(error); }
            finally { GUI.color = color; }
        }

        /// <summary>
        /// Builds the envelope and the count dot once: a cream envelope with a brown border and
        /// flap, and a red disc.
        /// </summary>
        private void Build()
        {
            if (_envelope != null) return;
            const int w = 44, h = 32, d = 22;
            Color32 paper = new Color32(250, 240, 214, 255), ink = new Color32(122, 84, 48, 255), clear = new Color32(0, 0, 0, 0);
            Color32[] pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    bool border = x < 2 || y < 2 || x >= w - 2 || y >= h - 2;
                    // The flap runs from the top corners to the middle; rows count up from the
                    // bottom, so the top edge is y = h - 1.
                    float flapY = h - 1 - Math.Abs(x - (w - 1) / 2f) * (h * .55f) / ((w - 1) / 2f);
                    bool flap = Math.Abs(y - flapY) < 1.2f && y > h * .4f;
                    pixels[y * w + x] = border || flap ? ink : paper;
                }
            _envelope = Texture(w, h, pixels, "MelveLin unread chat envelope");
            Color32 red = new Color32(208, 52, 44, 255);
            pixels = new Color32[d * d];
            for (int y = 0; y < d; y++)
                for (int x = 0; x < d; x++)
                {
                    float dx = x + .5f - d / 2f, dy = y + .5f - d / 2f;
                    pixels[y * d + x] = dx * dx + dy * dy <= d * d / 4f ? red : clear;
                }
            _dot = Texture(d, d, pixels, "MelveLin unread chat count");
            _count = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, richText = false, wordWrap = false, padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0) };
            _count.normal.textColor = Color.white;
        }

        private static Texture2D Texture(int width, int height, Color32[] pixels, string name)
        {
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = name, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// After one error the badge stays off for the session, with its count cleared.
        /// </summary>
        private void Fail(Exception error)
        {
            _failed = true;
            Clear();
            PointerOver = false;
            if (_error != null) _error(error);
        }

        private void OnDisable()
        {
            PointerOver = false;
        }

        private void OnDestroy()
        {
            ChatWindow.onMessage -= MessageArrived;
            PointerOver = false;
            if (_envelope != null) Destroy(_envelope);
            if (_dot != null) Destroy(_dot);
            _envelope = _dot = null;
        }
    }
}
