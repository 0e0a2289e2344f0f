/*
 * Defines the binary wire format for a player-to-player present and the persistent gift history. A
 * GiftParcel carries either gold or an opaque block of item bytes, checks itself with Valid, and
 * round-trips through Encode and Decode. Its Hash, SentKey and SeenKey feed GiftLedger's Sent and
 * Seen tables, where Used and Remember keep one stamp per key. GiftLedger also holds the current
 * picker selection, a pending parcel and the gift experience budgets. Saved and Load convert all
 * of these to and from a versioned Base64 string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MelveLin
{
    // Wire parcel for an in-world present.
    internal sealed class GiftParcel
    {
        /// <summary>
        /// Valid requires Id, World, From and To to be dash-less 32-character GUIDs, and the two
        /// names to be at most 64 characters each.
        /// </summary>
        internal string Id, World, From, To, FromName, ToName;
        internal long Day;
        /// <summary>
        /// A positive Gold marks a gold parcel and zero marks an item parcel. Scene must fit in a
        /// short.
        /// </summary>
        internal int Scene, Gold;
        internal byte[] Items;
        internal bool IsGold => Gold > 0;

        /// <summary>
        /// Requires exactly 32 characters that parse in "N" form, so null, dashed or braced values
        /// fail.
        /// </summary>
        internal static bool GuidValue(string value)
        {
            Guid id;
            return value != null && value.Length == 32 &&
                   Guid.TryParseExact(value, "N", out id);
        }

        /// <summary>
        /// Gold and item parcels exclude each other. A gold parcel has no Items, while an item
        /// parcel has Gold exactly 0 and 1 to 4096 item bytes, so negative gold fails both
        /// branches. Day must be a whole-day tick count, and sender and recipient must differ.
        /// </summary>
        internal bool Valid
        {
            get
            {
                return GuidValue(Id) && GuidValue(World) && GuidValue(From) &&
                       GuidValue(To) && From != To && FromName != null &&
                       ToName != null && FromName.Length <= 64 &&
                       ToName.Length <= 64 && Day >= 0 &&
                       Day <= DateTime.MaxValue.Ticks &&
                       Day % TimeSpan.TicksPerDay == 0 && Scene >= 0 &&
                       Scene <= short.MaxValue &&
                       (IsGold ? Items == null
                              : Gold == 0 && Items != null && Items.Length > 0 &&
                                Items.Length <= 4096);
            }
        }

        /// <summary>
        /// The layout is a format byte (1 for items, 2 for gold), six length-prefixed UTF-8
        /// strings, Day as Int64 and Scene as Int32. It ends with either Gold as Int32, or an Int32
        /// length followed by the item bytes. An invalid parcel throws before anything is written.
        /// </summary>
        internal byte[] Encode()
        {
            if (!Valid) throw new InvalidDataException("Invalid player gift.");
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms, Encoding.UTF8))
            {
                bw.Write((byte)(IsGold ? 2 : 1));
                bw.Write(Id); bw.Write(World); bw.Write(From); bw.Write(To);
                bw.Write(FromName); bw.Write(ToName); bw.Write(Day); bw.Write(Scene);
                if (IsGold) bw.Write(Gold);
                else
                {
                    bw.Write(Items.Length);
                    bw.Write(Items);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Reads the Encode layout and throws on input over 6144 bytes, an unknown format, an item
        /// length outside 1 to 4096, a parcel failing Valid, or trailing bytes. A truncated string
        /// or number surfaces as EndOfStreamException from the reader.
        /// </summary>
        internal static GiftParcel Decode(byte[] bytes)
        {
            if (bytes == null || bytes.Length > 6144)
                throw new InvalidDataException("Invalid gift size.");
            using (var ms = new MemoryStream(bytes))
            using (var br = new BinaryReader(ms, Encoding.UTF8))
            {
                byte format = br.ReadByte();
                if (format != 1 && format != 2)
                    throw new InvalidDataException("Unknown gift format.");
                var p = new GiftParcel
                {
                    Id = br.ReadString(), World = br.ReadString(),
                    From = br.ReadString(), To = br.ReadString(),
                    FromName = br.ReadString(), ToName = br.ReadString(),
                    Day = br.ReadInt64(), Scene = br.ReadInt32()
                };
                if (format == 2) p.Gold = br.ReadInt32();
                else
                {
                    int length = br.ReadInt32();
                    if (length < 1 || length > 4096)
                        throw new InvalidDataException("Invalid gift items.");
                    p.Items = br.ReadBytes(length);
                    // ReadBytes returns fewer bytes at the end of the stream instead of throwing,
                    // so the length is compared explicitly.
                    if (p.Items.Length != length) throw new EndOfStreamException();
                }
                if (!p.Valid || ms.Position != ms.Length)
                    throw new InvalidDataException("Invalid gift contents.");
                return p;
            }
        }

        /// <summary>
        /// Base64 of a SHA-256 digest, always 44 characters, which Load checks for. Item parcels
        /// hash their item bytes. Gold parcels hash sender, recipient and amount, so equal gold
        /// gifts between the same pair share a hash.
        /// </summary>
        internal string Hash
        {
            get
            {
                using (var sha = SHA256.Create())
                    return Convert.ToBase64String(sha.ComputeHash(IsGold
                        ? Encoding.ASCII.GetBytes(From + To +
                            Gold.ToString(CultureInfo.InvariantCulture))
                        : Items));
            }
        }

        // Gold is fungible, so repeated parcels must both be honored. The
        // unique envelope ID keeps delivery and transaction replay defense.
        internal string SentKey { get { return World + (IsGold ? Id : To); } }
        /// <summary>
        /// Both keys are the world GUID followed by one more GUID, making 64 characters, the exact
        /// shape Load demands of every row key.
        /// </summary>
        internal string SeenKey { get { return World + (IsGold ? Id : From); } }
    }

    /// <summary>
    /// Records which parcel, with which content hash and day, last used a Sent or Seen key.
    /// </summary>
    internal sealed class GiftStamp
    {
        internal string Id, Hash;
        internal long Day;
    }

    internal sealed class GiftLedger
    {
        /// <summary>
        /// Empty strings mean no recipient is picked. A non-empty Picker must be a GUID for Load to
        /// accept it.
        /// </summary>
        internal string Picker = "", PickerWorld = "", PickerName = "";
        internal GiftParcel Pending;
        internal readonly Dictionary<string, GiftStamp> Sent = new Dictionary<string, GiftStamp>();
        internal readonly Dictionary<string, GiftStamp> Seen = new Dictionary<string, GiftStamp>();
        internal long ExperienceDay;
        internal int ExperienceUsed;
        internal readonly Dictionary<string, GiftExperienceBudget>
            ExperienceWorlds = new Dictionary<string, GiftExperienceBudget>();

        /// <summary>
        /// A key counts as used when its stamp's day is equal to or later than the given day. An
        /// older stamp lets the key be used again.
        /// </summary>
        internal static bool Used(Dictionary<string, GiftStamp> rows, string key,
            long day)
        {
            GiftStamp stamp;
            return rows.TryGetValue(key, out stamp) && stamp.Day >= day;
        }

        /// <summary>
        /// Overwriting an existing key always succeeds. Only adding a new key beyond 4096 rows
        /// throws, matching the row count Load accepts.
        /// </summary>
        internal static void Remember(Dictionary<string, GiftStamp> rows, string key,
            GiftParcel parcel)
        {
            if (!rows.ContainsKey(key) && rows.Count >= 4096)
                throw new InvalidDataException("The gift history is full.");
            rows[key] = new GiftStamp { Id = parcel.Id, Hash = parcel.Hash, Day = parcel.Day };
        }

        /// <summary>
        /// Writes format 3: the three picker strings, then a flag and the length-prefixed encoded
        /// pending parcel. After those come the Sent and Seen tables, each as a count plus rows,
        /// then the global experience day and usage, then the per-world budgets. The result is
        /// Base64-encoded. An invalid pending parcel makes this getter throw.
        /// </summary>
        internal string Saved
        {
            get
            {
                using (var ms = new MemoryStream())
                using (var bw = new BinaryWriter(ms, Encoding.UTF8))
                {
                    bw.Write((byte)3);
                    bw.Write(Picker ?? ""); bw.Write(PickerWorld ?? ""); bw.Write(PickerName ?? "");
                    bw.Write(Pending != null);
                    if (Pending != null)
                    {
                        byte[] b = Pending.Encode();
                        bw.Write(b.Length); bw.Write(b);
                    }
                    foreach (Dictionary<string, GiftStamp> rows in new[] { Sent, Seen })
                    {
                        bw.Write(rows.Count);
                        foreach (KeyValuePair<string, GiftStamp> row in rows)
                        {
                            bw.Write(row.Key); bw.Write(row.Value.Id);
                            bw.Write(row.Value.Hash); bw.Write(row.Value.Day);
                        }
                    }
                    bw.Write(ExperienceDay); bw.Write(ExperienceUsed);
                    bw.Write(ExperienceWorlds.Count);
                    foreach (KeyValuePair<string, GiftExperienceBudget> row in
                             ExperienceWorlds)
                    {
                        bw.Write(row.Key); bw.Write(row.Value.Day);
                        bw.Write(row.Value.Used);
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Null or empty input yields an empty ledger. Format 1 ends after the two stamp tables and
        /// format 2 after the global experience budget; later fields keep their defaults. Every row
        /// is validated and duplicate keys throw.
        /// </summary>
        internal static GiftLedger Load(string value)
        {
            var ledger = new GiftLedger();
            if (string.IsNullOrEmpty(value)) return ledger;
            if (value.Length > 2000000)
                throw new InvalidDataException("Gift history is too large.");
            byte[] bytes = Convert.FromBase64String(value);
            using (var ms = new MemoryStream(bytes))
            using (var br = new BinaryReader(ms, Encoding.UTF8))
            {
                byte format = br.ReadByte();
                if (format < 1 || format > 3) throw new InvalidDataException("Unknown gift history.");
                ledger.Picker = br.ReadString();
                ledger.PickerWorld = br.ReadString();
                ledger.PickerName = br.ReadString();
                // The GUID checks apply only when Picker is non-empty. The 64-character name limit
                // applies in every case.
                if ((ledger.Picker != "" && (!GiftParcel.GuidValue(ledger.Picker) ||
                     !GiftParcel.GuidValue(ledger.PickerWorld))) ||
                    ledger.PickerName.Length > 64)
                    throw new InvalidDataException("Invalid gift selection.");
                if (br.ReadBoolean())
                {
                    int length = br.ReadInt32();
                    // 6144 is the same size limit that Decode enforces on a parcel.
                    if (length < 1 || length > 6144) throw new InvalidDataException("Invalid pending gift.");
                    byte[] b = br.ReadBytes(length);
                    if (b.Length != length) throw new EndOfStreamException();
                    ledger.Pending = GiftParcel.Decode(b);
                }
                foreach (Dictionary<string, GiftStamp> rows in new[] { ledger.Sent, ledger.Seen })
                {
                    int count = br.ReadInt32();
                    if (count < 0 || count > 4096) throw new InvalidDataException("Invalid gift history count.");
                    while (count-- > 0)
                    {
                        string key = br.ReadString();
                        var stamp = new GiftStamp { Id = br.ReadString(), Hash = br.ReadString(), Day = br.ReadInt64() };
                        // Each key must be two GUIDs back to back, and each hash must have the
                        // 44-character length of a Base64 SHA-256 digest.
                        if (key.Length != 64 || !GiftParcel.GuidValue(key.Substring(0, 32)) ||
                            !GiftParcel.GuidValue(key.Substring(32)) ||
                            !GiftParcel.GuidValue(stamp.Id) || stamp.Hash.Length != 44 ||
                            stamp.Day < 0 || stamp.Day > DateTime.MaxValue.Ticks ||
                            stamp.Day % TimeSpan.TicksPerDay != 0 || rows.ContainsKey(key))
                            throw new InvalidDataException("Invalid gift receipt.");
                        rows.Add(key, stamp);
                    }
                }
                // The global experience budget exists only from format 2 on.
                if (format >= 2)
                {
                    ledger.ExperienceDay = br.ReadInt64();
                    ledger.ExperienceUsed = br.ReadInt32();
                    if (!GiftExperienceBudget.Valid(ledger.ExperienceDay,
                            ledger.ExperienceUsed))
                        throw new InvalidDataException("Invalid gift experience history.");
                }
                // Per-world budgets exist only from format 3 on and are capped at the 256 worlds
                // that Claim allows.
                if (format >= 3)
                {
                    int count = br.ReadInt32();
                    if (count < 0 || count > 256) throw new InvalidDataException("Too many gift XP worlds.");
                    while (count-- > 0)
                    {
                        string world = br.ReadString();
                        var budget = new GiftExperienceBudget
                        {
                            Day = br.ReadInt64(), Used = br.ReadInt32()
                        };
                        if (!GiftParcel.GuidValue(world) ||
                            !GiftExperienceBudget.Valid(budget.Day, budget.Used) ||
                            ledger.ExperienceWorlds.ContainsKey(world))
                            throw new InvalidDataException("Invalid world gift XP budget.");
                        ledger.ExperienceWorlds.Add(world, budget);
                    }
                }
                // Any bytes left after the last expected field mean the data does not match the
                // declared format, so it is rejected rather than partially loaded.
                if (ms.Position != ms.Length) throw new InvalidDataException("Unexpected gift history.");
                return ledger;
            }
        }
    }
}
