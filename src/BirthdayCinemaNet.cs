/*
 * Serializes a cutscene view, meaning camera, dialogue panel, texts, choice options and up to
 * three extra actors, into a versioned byte layout and parses it back with strict checks. Encode
 * writes fields in a fixed order and decodes its own output before returning, so a view the
 * receiver would reject throws on the sender instead. Decode rejects inputs over 6 KiB,
 * out-of-range or non-finite numbers, strings over their byte limits, unknown actors and trailing
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace MelveLin;
internal sealed class BirthdayCinema
{
    internal bool Watching;
    internal bool Dialogue;
    internal bool Nameplate;
    internal Vector3 CameraAt;
    internal Vector3 CameraEuler;
    internal Vector3 BustAt;
    internal Vector3 BustSize;
    internal float Fade;
    internal Vector3 PanelScale = new Vector3(1, 1, 1);
    internal float Zoom = 7.5f;
    internal string Text = "", Speaker = "", Bust = "", Box = "", Emote = "", BustKey = "", EmoteKey = "";
    internal float PanelHeight = 225;
    internal int Selected = -1;
    internal readonly List<string> Options = new List<string>();
    internal readonly List<BirthdayExtra> Extras = new List<BirthdayExtra>();

    /// <summary>
    /// Also rejects magnitudes above 100000.
    /// </summary>
    internal static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n) && Math.Abs(n) <= 100000;

    private static void Vector(BinaryWriter w, Vector3 p) { w.Write(p.x); w.Write(p.y); w.Write(p.z); }
    private static Vector3 Vector(BinaryReader r)
    {
        var p = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        if (!Finite(p.x) || !Finite(p.y) || !Finite(p.z)) throw new InvalidDataException("Invalid event position.");
        return p;
    }
    /// <summary>
    /// Trims to a UTF-8 byte budget and backs off a trailing high surrogate so a pair is not split.
    /// For example, "héllo" with a 3-byte budget is 6 bytes; n starts at 3, "hél" is 4 bytes, so n
    /// becomes 2, and "hé" fits at 3 bytes.
    /// </summary>
    internal static string Limit(string text, int bytes)
    {
        text = text ?? ""; if (Encoding.UTF8.GetByteCount(text) <= bytes) return text;
        int n = Math.Min(text.Length, bytes);
        while (n > 0 && Encoding.UTF8.GetByteCount(text.Substring(0, n)) > bytes) n--;
        if (n > 0 && char.IsHighSurrogate(text[n - 1])) n--;
        return text.Substring(0, n);
    }
    /// <summary>
    /// The limit counts UTF-8 bytes, not characters.
    /// </summary>
    private static string TextValue(BinaryReader r, int limit)
    {
        string text = r.ReadString();
        if (Encoding.UTF8.GetByteCount(text) > limit) throw new InvalidDataException("Event text is too long.");
        return text;
    }
    internal byte[] Encode()
    {
        using (var stream = new MemoryStream())
        using (var w = new BinaryWriter(stream, Encoding.UTF8))
        {
            // The leading byte 1 is the layout version that Decode requires.
            w.Write((byte)1); w.Write(Watching); w.Write(Dialogue); w.Write(Nameplate);
            Vector(w, CameraAt); Vector(w, CameraEuler); w.Write(Zoom); w.Write(Fade);
            w.Write(PanelHeight); Vector(w, PanelScale); Vector(w, BustAt); Vector(w, BustSize);
            w.Write(Text); w.Write(Speaker); w.Write(Bust); w.Write(Box); w.Write(Emote);
            w.Write(BustKey); w.Write(EmoteKey);
            w.Write(Selected); w.Write(Options.Count);
            foreach (string o in Options) w.Write(o);
            w.Write(Extras.Count);
            foreach (BirthdayExtra e in Extras)
            {
                w.Write(e.Name); Vector(w, e.At); w.Write(e.Facing); w.Write(e.Animation); w.Write(e.Time); w.Write(e.Glow);
            }
            var packet = stream.ToArray();
            // Round-trip check that throws if the view breaks Decode's rules.
            Decode(packet);
            return packet;
        }
    }
    internal static BirthdayCinema Decode(byte[] bytes)
    {
        if (bytes == null || bytes.Length > 6 * 1024) throw new InvalidDataException("Invalid event view size.");
        using (var stream = new MemoryStream(bytes))
        using (var r = new BinaryReader(stream, Encoding.UTF8))
        {
            if (r.ReadByte() != 1) throw new InvalidDataException("Unknown event view.");
            var c = new BirthdayCinema { Watching = r.ReadBoolean(), Dialogue = r.ReadBoolean(), Nameplate = r.ReadBoolean(),
                CameraAt = Vector(r), CameraEuler = Vector(r), Zoom = r.ReadSingle(), Fade = r.ReadSingle(), PanelHeight = r.ReadSingle(), PanelScale = Vector(r), BustAt = Vector(r), BustSize = Vector(r),
                Text = TextValue(r, 2560), Speaker = TextValue(r, 160), Bust = TextValue(r, 160), Box = TextValue(r, 160), Emote = TextValue(r, 160), BustKey = TextValue(r, 256), EmoteKey = TextValue(r, 256), Selected = r.ReadInt32() };
            int count = r.ReadInt32();
            // Selected must be -1 or a valid option index, and Dialogue requires Watching. Zoom
            // must lie in 0.1 to 100, Fade in 0 to 1 and PanelHeight in 1 to 2000, with at most 8
            // options.
            if (count < 0 || count > 8 || c.Selected < -1 || c.Selected >= count || !Finite(c.Zoom) || c.Zoom < .1f || c.Zoom > 100 || !Finite(c.Fade) || c.Fade < 0 || c.Fade > 1 || !Finite(c.PanelHeight) || c.PanelHeight < 1 || c.PanelHeight > 2000 || c.Dialogue && !c.Watching) throw new InvalidDataException("Invalid event view.");
            while (count-- > 0) c.Options.Add(TextValue(r, 256));
            count = r.ReadInt32();
            if (count < 0 || count > 3) throw new InvalidDataException("Invalid event actors.");
            var seen = new HashSet<string>();
            while (count-- > 0)
            {
                var e = new BirthdayExtra { Name = TextValue(r, 32), At = Vector(r), Facing = r.ReadByte(), Animation = r.ReadInt32(), Time = r.ReadSingle(), Glow = r.ReadBoolean() };
                // Only the three listed names are accepted, each at most once, with Facing from 0
                // to 4 and a finite Time.
                if (e.Name != "Ronald" && e.Name != "Lucia" && e.Name != "Nathaniel" || !seen.Add(e.Name) || e.Facing > 4 || !Finite(e.Time)) throw new InvalidDataException("Invalid event actor.");
                c.Extras.Add(e);
            }
            // Leftover bytes mean a layout mismatch.
            if (stream.Position != stream.Length) throw new InvalidDataException("Unexpected event view data.");
            return c;
        }
    }
}

/// <summary>
/// Extra actor in a cutscene view; a decoded Facing is always between 0 and 4.
/// </summary>
internal sealed class BirthdayExtra
{
    internal string Name;
    internal Vector3 At;
    internal byte Facing;
    internal int Animation;
    internal float Time;
    internal bool Glow;
}
