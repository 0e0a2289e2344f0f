/*
 * Supports moving a storage container as a packed item, from choosing its new tile to restoring
 * its contents. StorageMovePreview borrows a copy of a game Placeable, drives its private preview
 * members through reflection, and reports the targeted tile and whether it can be placed there.
 * StoragePickupAssets plugs into Addressables so that numeric keys of catalog ids resolve to
 * ItemData cloned from each entry's base item. StoragePickupCatalog persists those entries and
 * per-save owner ids in a checksummed file, and rolls back its in-memory change whenever a save
 * throws. StoragePickupContents turns chest contents into canonical serialized bytes so that they
 * can be compared and stored.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using MemoryPack;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;
using Wish;
using ZeroFormatter;

namespace MelveLin
{
    /// <summary>
    /// Creates a copy of a placeable prefab, shows its native preview, and reads the targeted tile
    /// and placement validity from it. Dispose destroys the copy and re-equips the held placeable
    /// that was hidden, but only if nothing about the player's selection has changed since
    /// construction.
    /// </summary>
    internal sealed class StorageMovePreview : IDisposable
    {
        private static readonly BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
        private static readonly MethodInfo Make = typeof(Placeable).GetMethod("MakeDecorationPreview", Hidden);
        private static readonly MethodInfo LateUpdateMethod = typeof(Placeable).GetMethod("LateUpdate", Hidden);
        private static readonly FieldInfo Spot = typeof(Placeable).GetField("roundedMousePos", Hidden);
        private static readonly FieldInfo VariationField = typeof(Placeable).GetField("variation", Hidden);
        private static readonly FieldInfo Allowed = typeof(Placeable).GetField("canBePlaced", Hidden);
        private static readonly PropertyInfo Artwork = typeof(Placeable).GetProperty("PreviewSprite", Hidden);
        private readonly Player _player;
        private readonly UseItem _previous;
        private readonly int _slot;
        private readonly int _item;
        private readonly bool _suspended;
        private Placeable _tool;
        private PlaceableSpriteLoader _loader;
        private readonly byte _variation;
        private bool _visible;
        private Exception _previewError;

        internal StorageMovePreview(Placeable prefab, byte variation)
        {
            // Checks every reflected member before any player state is touched, so this failure
            // leaves nothing to undo.
            if (Make == null || LateUpdateMethod == null || Spot == null || VariationField == null || Allowed == null || Artwork == null)
                throw new MissingMethodException("Currently unsupported native placement preview.");
            _variation = variation;
            _player = Player.Instance;
            _previous = _player.UseItem;
            _slot = PlayerInventory.CurrentSlot;
            // Checked before anything is hidden or instantiated, so an item that is mid-use is
            // never interrupted.
            if (_previous != null && _previous.Using)
                throw new InvalidOperationException("Finish using your current item before moving storage.");
            // The held item id is recorded so Dispose can confirm that the same item is still in
            // the slot. A slot outside the inventory records 0.
            _item = _slot >= 0 && _slot < _player.Inventory.Items.Count ? _player.Inventory.Items[_slot].id : 0;
            // Only a held Placeable whose object is active gets hidden. Dispose uses _suspended to
            // decide whether to re-equip it.
            _suspended = _previous is Placeable && _previous.gameObject.activeSelf;
            try
            {
                if (_suspended) _previous.gameObject.SetActive(false);
                _tool = UnityEngine.Object.Instantiate(prefab);
                _tool.SetPlayer(_player);
                _tool.range = float.MaxValue;
                VariationField.SetValue(_tool, variation);
                _loader = _tool.GetComponent<PlaceableSpriteLoader>();
                // The sprite may load later. Subscribing before CreatePreview means the preview is
                // still built when the artwork arrives.
                if (_loader != null) _loader.OnLoadedAsset += ArtworkLoaded;
                CreatePreview();
            }
            catch
            {
                // Undoes any partial setup, which includes unsubscribing, destroying the copy and
                // re-equipping the hidden item, before rethrowing.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// True only while the same player, slot and UseItem are in place as at construction. An
        /// error captured from the asynchronous artwork callback is rethrown here, so it surfaces
        /// on the next poll.
        /// </summary>
        internal bool Current
        {
            get
            {
                if (_previewError != null)
                    throw new InvalidOperationException("Currently unsupported storage preview.", _previewError);
                return _tool != null && _player == Player.Instance && PlayerInventory.CurrentSlot == _slot && ReferenceEquals(_player.UseItem, _previous);
            }
        }

        private void CreatePreview()
        {
            // Runs at most once. Without artwork it returns with _visible still false, which keeps
            // TryTarget returning false until ArtworkLoaded retries.
            if (_visible || _tool == null || (Sprite)Artwork.GetValue(_tool, null) == null) return;
            Make.Invoke(_tool, new object[] { _variation });
            LateUpdateMethod.Invoke(_tool, null);
            _visible = true;
        }

        private void ArtworkLoaded(Sprite sprite)
        {
            if (_tool == null) return;
            // This runs inside the loader's event, so errors are stored rather than thrown, and
            // Current rethrows them.
            try { CreatePreview(); }
            catch (Exception error) { _previewError = error; }
        }

        /// <summary>
        /// Runs the copy's LateUpdate, then reads its rounded mouse tile as x and y with z 0, plus
        /// the variation, and returns canBePlaced. Position and variation are filled even when
        /// placement is not allowed. A stale or invisible preview returns false with zeroed
        /// outputs.
        /// </summary>
        internal bool TryTarget(out Vector3Int position, out byte variation)
        {
            position = new Vector3Int();
            variation = 0;
            if (!Current || !_visible) return false;
            LateUpdateMethod.Invoke(_tool, null);
            var spot = (Vector2Int)Spot.GetValue(_tool);
            position = new Vector3Int(spot.x, spot.y, 0);
            variation = (byte)VariationField.GetValue(_tool);
            return (bool)Allowed.GetValue(_tool);
        }

        public void Dispose()
        {
            if (_loader != null)
            {
                _loader.OnLoadedAsset -= ArtworkLoaded;
                _loader = null;
            }
            if (_tool != null)
            {
                // Unity's Destroy takes effect at the end of the frame, so the copy is deactivated
                // first to stop it updating or showing in the meantime.
                _tool.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(_tool.gameObject);
                _tool = null;
            }
            // Re-equipping happens only when the player, use item, slot and item id all still
            // match. Otherwise the player has moved on, and restoring would override their choice.
            if (_suspended && _player != null && _player == Player.Instance && ReferenceEquals(_player.UseItem, _previous) && PlayerInventory.CurrentSlot == _slot &&
                _slot >= 0 && _slot < _player.Inventory.Items.Count && _player.Inventory.Items[_slot].id == _item)
                _player.SetUseItem((ushort)_item, _slot, true);
        }
    }

    /// <summary>
    /// Serves as both the resource locator and the provider for packed items. Locate maps a packed
    /// id to a location whose single dependency is the base item's location, and Provide clones
    /// that dependency into the packed ItemData.
    /// </summary>
    internal sealed class StoragePickupAssets : ResourceProviderBase, UnityEngine.AddressableAssets.ResourceLocators.IResourceLocator
    {
        private readonly StoragePickupCatalog _catalog;

        internal StoragePickupAssets(StoragePickupCatalog catalog)
        {
            _catalog = catalog;
        }

        internal static StoragePickupAssets Install(StoragePickupCatalog catalog)
        {
            var locator = new StoragePickupAssets(catalog);
            var providers = Addressables.ResourceManager.ResourceProviders;
            providers.Add(locator);
            // If registering the locator throws, the provider is removed as well, so neither half
            // stays registered.
            try { Addressables.AddResourceLocator(locator); }
            catch { providers.Remove(locator); throw; }
            return locator;
        }

        public string LocatorId => ProviderId;
        public override Type GetDefaultType(IResourceLocation location) { return typeof(ItemData); }

        public bool Locate(object key, Type type, out IList<IResourceLocation> locations)
        {
            locations = null;
            int id;
            var token = key as string;
            StorageCatalogEntry entry;
            // The key must be plain digits, because NumberStyles.None rejects signs and
            // whitespace. It must also pass Reserved, suit the requested type, and exist in the
            // catalog.
            if (!int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out id) ||
                !StoragePickupData.Reserved(id) || type != null && !type.IsAssignableFrom(typeof(ItemData)) ||
                !_catalog.Entries.TryGetValue(id, out entry)) return false;

            var baseKey = entry.BaseId.ToString(CultureInfo.InvariantCulture);
            // Asks each registered locator for the base id as a decimal string. The first location
            // found becomes the dependency.
            foreach (var locator in Addressables.ResourceLocators)
            {
                IList<IResourceLocation> found;
                if (!locator.Locate(baseKey, typeof(ItemData), out found) || found == null || found.Count == 0) continue;
                // The packed key serves as both the InternalId and the primary key. Provide parses
                // it back and receives the base ItemData as dependency 0.
                locations = new[] { new ResourceLocationBase(token, token, ProviderId, typeof(ItemData), found[0]) };
                return true;
            }
            return false;
        }

        public override void Provide(ProvideHandle handle)
        {
            ItemData item;
            try
            {
                // Parsing and the dictionary lookup throw if the id is malformed or no longer
                // catalogued. The catch then reports a failed completion instead of letting the
                // exception escape.
                var id = int.Parse(handle.Location.InternalId, CultureInfo.InvariantCulture);
                StorageCatalogEntry entry = _catalog.Entries[id];
                // The base asset is cloned so that the edits below stay off it. Release destroys
                // this clone.
                item = UnityEngine.Object.Instantiate(handle.GetDependency<ItemData>(0));
                item.id = entry.Id;
                item.name = "Packed " + entry.Name;
                item.keyDisplayName = "";
                item.description = "Storage with saved contents. Select this hotbar slot and place it in its original world. Packed storage stays with its owner until placed.";
                item.keyDescription = "";
                item.keyHelpDescription = "";
                item.keyUseDescription = "";
                item.stackSize = 1;
                // Each packed item is a single unstackable unit that cannot be sold, traded or
                // trashed.
                item.canSell = item.canTrade = item.canTrash = false;
            }
            catch (Exception error) { handle.Complete<ItemData>(null, false, error); return; }
            handle.Complete(item, true, null);
        }

        public override void Release(IResourceLocation location, object asset)
        {
            var item = asset as ItemData;
            if (item != null) UnityEngine.Object.Destroy(item);
        }

        /// <summary>
        /// Yields each catalog id as an invariant decimal string, the same form that Locate parses.
        /// </summary>
        public IEnumerable<object> Keys { get { foreach (var key in _catalog.Entries.Keys) yield return key.ToString(CultureInfo.InvariantCulture); } }
    }

    internal sealed class StorageCatalogEntry
    {
        internal int Id, BaseId;
        internal string Token, World, Owner, Name;
        /// <summary>
        /// Compares every identity field except Name, so two parcels that differ only in display
        /// name still match.
        /// </summary>
        internal bool Matches(StorageParcel p) { return Id == p.Carrier && BaseId == p.Source.Item && Token == p.Token && World == p.World && Owner == p.Owner; }
    }

    /// <summary>
    /// Holds packed entries by id, plus owner ids keyed by save file, mirrored to the file at
    /// _path. Each mutation saves immediately and reverts the in-memory change if the save throws.
    /// </summary>
    internal sealed class StoragePickupCatalog
    {
        private readonly string _path;
        internal readonly Dictionary<int, StorageCatalogEntry> Entries = new Dictionary<int, StorageCatalogEntry>();
        /// <summary>
        /// Save-file keys are compared case-insensitively.
        /// </summary>
        private readonly Dictionary<string, string> _owners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal StoragePickupCatalog(string path)
        {
            _path = path;
            // A missing file leaves the catalog empty. An existing file that fails validation
            // makes the constructor throw.
            if (File.Exists(path)) Read(File.ReadAllBytes(path));
        }

        /// <summary>
        /// A suggestion in 32-hex-digit "N" GUID form replaces any stored owner for the save file.
        /// An invalid suggestion keeps the stored owner, or generates a fresh GUID when none is
        /// stored. The 256 limit applies only to adding a new save file.
        /// </summary>
        internal string Owner(string saveFile, string suggested)
        {
            if (string.IsNullOrEmpty(saveFile) || saveFile.Length > 512) throw new InvalidDataException("Storage owner save is not ready.");
            string existing;
            Guid recovered;
            var preferred = Guid.TryParseExact(suggested, "N", out recovered);
            if (_owners.TryGetValue(saveFile, out existing))
            {
                if (!preferred || existing == suggested) return existing;
                _owners[saveFile] = suggested;
                try { Save(); } catch { _owners[saveFile] = existing; throw; }
                return suggested;
            }
            if (!preferred) suggested = Guid.NewGuid().ToString("N");
            if (_owners.Count >= 256) throw new InvalidDataException("Storage owner catalog is full.");
            _owners.Add(saveFile, suggested);
            try { Save(); } catch { _owners.Remove(saveFile); throw; }
            return suggested;
        }

        internal void Register(StorageParcel p)
        {
            p.Validate();
            StorageCatalogEntry existing;
            // Re-registering an identical parcel is a no-op that skips saving. The same id with
            // different identity fields is refused.
            if (Entries.TryGetValue(p.Carrier, out existing))
            {
                if (!existing.Matches(p)) throw new InvalidDataException("Packed storage ID conflict; nothing was moved.");
                return;
            }
            if (Entries.Count >= 8192) throw new InvalidDataException("Packed storage catalog is full.");
            var entry = new StorageCatalogEntry { Id = p.Carrier, BaseId = p.Source.Item, Token = p.Token, World = p.World, Owner = p.Owner, Name = p.Name };
            Entries.Add(entry.Id, entry);
            try { Save(); }
            catch { Entries.Remove(entry.Id); throw; }
        }

        /// <summary>
        /// Picks ids in the range 1600000000 to 1999999999 from the first four bytes of a new GUID,
        /// modulo 400000000. For example, a remainder of 123 gives 1600000123. The largest result
        /// stays below int.MaxValue, so the addition cannot overflow. It gives up after 64
        /// collisions with the catalog or native ids.
        /// </summary>
        internal int NewId(Func<int, bool> nativeExists)
        {
            for (var i = 0; i < 64; i++)
            {
                var id = 1600000000 + (int)(BitConverter.ToUInt32(Guid.NewGuid().ToByteArray(), 0) % 400000000u);
                if (!Entries.ContainsKey(id) && !nativeExists(id)) return id;
            }
            throw new InvalidOperationException("Currently unsupported packed storage identity.");
        }

        /// <summary>
        /// The file holds a 32-byte SHA-256 of the payload followed by the payload itself. The
        /// payload is version 2, the entry count, six fields per entry, the owner count, then the
        /// owner pairs, with strings length-prefixed in UTF-8 by BinaryWriter.
        /// </summary>
        private void Save()
        {
            byte[] content;
            using (var memory = new MemoryStream())
            using (var writer = new BinaryWriter(memory, Encoding.UTF8))
            {
                writer.Write(2);
                writer.Write(Entries.Count);
                foreach (var entry in Entries.Values)
                {
                    writer.Write(entry.Id); writer.Write(entry.BaseId); writer.Write(entry.Token);
                    writer.Write(entry.World); writer.Write(entry.Owner); writer.Write(entry.Name);
                }
                writer.Write(_owners.Count);
                foreach (var owner in _owners)
                {
                    writer.Write(owner.Key); writer.Write(owner.Value);
                }
                content = memory.ToArray();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            // A unique temp name combined with CreateNew never overwrites an existing file.
            // Flush(true) pushes the bytes to disk before the swap.
            string temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var hash = SHA256.Create())
                {
                    var checksum = hash.ComputeHash(content);
                    stream.Write(checksum, 0, checksum.Length);
                    stream.Write(content, 0, content.Length);
                    stream.Flush(true);
                }
                // File.Replace keeps the previous catalog as .bak. The finally block removes the
                // temp file if either the write or the swap failed.
                if (File.Exists(_path)) File.Replace(temp, _path, _path + ".bak");
                else File.Move(temp, _path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        private void Read(byte[] bytes)
        {
            // 40 bytes is the minimum size: a 32-byte checksum plus the version and entry-count
            // integers. Files above 4 MiB are rejected.
            if (bytes.Length < 40 || bytes.Length > 4194304) throw new InvalidDataException("Packed storage catalog is unreadable.");
            using (var hash = SHA256.Create())
            {
                // Hashes everything after the first 32 bytes and compares the result with that
                // prefix.
                var expected = hash.ComputeHash(bytes, 32, bytes.Length - 32);
                for (var i = 0; i < 32; i++) if (bytes[i] != expected[i]) throw new InvalidDataException("Packed storage catalog checksum failed. Preserve its backup.");
            }
            using (var memory = new MemoryStream(bytes, 32, bytes.Length - 32))
            using (var reader = new BinaryReader(memory, Encoding.UTF8))
            {
                var version = reader.ReadInt32();
                // Version 1 files have no owner section but are still accepted. The next Save
                // rewrites them as version 2.
                if (version < 1 || version > 2) throw new InvalidDataException("Unsupported packed storage catalog.");
                var count = reader.ReadInt32();
                if (count < 0 || count > 8192) throw new InvalidDataException("Invalid packed storage catalog.");
                for (var i = 0; i < count; i++)
                {
                    var entry = new StorageCatalogEntry { Id = reader.ReadInt32(), BaseId = reader.ReadInt32(), Token = reader.ReadString(), World = reader.ReadString(), Owner = reader.ReadString(), Name = reader.ReadString() };
                    Guid ignored;
                    // Any bad entry rejects the whole file, including an unreserved id, a base id
                    // outside 1 to 65535, a non-"N" GUID, a name over 160 characters, or a
                    // duplicate id.
                    if (!StoragePickupData.Reserved(entry.Id) || entry.BaseId <= 0 || entry.BaseId > 65535 ||
                        !Guid.TryParseExact(entry.Token, "N", out ignored) || !Guid.TryParseExact(entry.World, "N", out ignored) ||
                        !Guid.TryParseExact(entry.Owner, "N", out ignored) || entry.Name.Length > 160 || Entries.ContainsKey(entry.Id)) throw new InvalidDataException("Invalid packed storage catalog entry.");
                    Entries.Add(entry.Id, entry);
                }
                if (version == 2)
                {
                    count = reader.ReadInt32();
                    if (count < 0 || count > 256) throw new InvalidDataException("Invalid packed owner catalog.");
                    for (var i = 0; i < count; i++)
                    {
                        var save = reader.ReadString(); var owner = reader.ReadString(); Guid ignored;
                        if (save.Length == 0 || save.Length > 512 || !Guid.TryParseExact(owner, "N", out ignored) || _owners.ContainsKey(save)) throw new InvalidDataException("Invalid packed owner entry.");
                        _owners.Add(save, owner);
                    }
                }
                // Bytes left over after the last section mean the file is malformed.
                if (memory.Position != memory.Length) throw new InvalidDataException("Trailing packed storage catalog data.");
            }
        }
    }

    internal static class StoragePickupContents
    {
        internal static byte[] Capture(ChestData loaded, IList<SlotItemData> slots)
        {
            // Builds the snapshot from the open slots and compares it with the chest's own
            // serialized data. A mismatch means the two have not converged yet, so the move is
            // refused.
            var snapshot = Canonical(AutomationStorage.Snapshot(loaded, slots, false));
            if (!Equivalent(ZeroFormatterSerializer.Serialize(loaded), snapshot)) throw new InvalidOperationException("Storage inventory is still loading. Close it and try again.");
            return snapshot;
        }

        internal static byte[] Canonical(byte[] bytes) { return Canonical(bytes, false, false); }
        /// <summary>
        /// The saved side drops empty entries and tolerates its inUse flag. The snapshot side drops
        /// empty entries but still rejects inUse.
        /// </summary>
        internal static bool Equivalent(byte[] saved, byte[] snapshot) { return AutomationNative.Equal(Canonical(saved, true, true), Canonical(snapshot, true, false)); }

        /// <summary>
        /// Rebuilds the chest with inUse cleared and with items converted and inserted in ascending
        /// slot order. The same contents therefore serialize to comparable bytes. A size limit
        /// applies to both the input and the output.
        /// </summary>
        private static byte[] Canonical(byte[] bytes, bool ignoreEmpty, bool allowSavedUseFlag)
        {
            if (bytes == null || bytes.Length == 0 || bytes.Length > StoragePickupData.MaxContents) throw new InvalidDataException("Currently unsupported storage data size.");
            var loaded = AutomationStorage.Read(bytes);
            if (loaded == null || loaded.items == null || loaded.items.Count > 512 || loaded.inUse && !allowSavedUseFlag) throw new InvalidOperationException("Close storage before moving it.");
            var safe = new ChestData
            {
                x = loaded.x, y = loaded.y, name = loaded.name, color = loaded.color, inUse = false,
                items = new Dictionary<short, InventoryItemData>()
            };
            var keys = new List<short>(loaded.items.Keys);
            keys.Sort();
            foreach (var key in keys)
            {
                var value = loaded.items[key];
                if (key < 0 || key >= 512 || value == null || value.Item == null || value.Amount < 0) throw new InvalidDataException("Currently unsupported storage contents.");
                // An entry counts as empty only when its amount is 0 and its item ID is 0. It is
                // skipped only when ignoreEmpty is set.
                if (ignoreEmpty && value.Amount == 0 && value.Item.ID() == 0) continue;
                var snapshot = GameSaveConverter.ConvertItem(value.Item);
                if (snapshot == null) throw new InvalidDataException("Currently unsupported item data.");
                var animal = snapshot as AnimalItem;
                // Animal and pet data are swapped for instances rebuilt by Detach before being
                // stored in the snapshot.
                if (animal != null && animal.animalData != null) animal.animalData = Detach(animal.animalData);
                var pet = snapshot as PetItem;
                if (pet != null && pet.petData != null) pet.petData = Detach(pet.petData);
                safe.items.Add(key, new InventoryItemData { Item = snapshot, Amount = value.Amount });
            }
            var output = ZeroFormatterSerializer.Serialize(safe);
            // Conversion can change the size, so the limit is checked again on the output.
            if (output.Length > StoragePickupData.MaxContents) throw new InvalidDataException("Currently unsupported storage data size.");
            return output;
        }

        /// <summary>
        /// Serializes and deserializes through MemoryPack, returning a newly built instance of the
        /// value.
        /// </summary>
        private static T Detach<T>(T value)
        {
            var bytes = MemoryPackSerializer.Serialize(typeof(T), value);
            var sequence = new ReadOnlySequence<byte>(bytes);
            return (T)MemoryPackSerializer.Deserialize(typeof(T), ref sequence);
        }
    }
}
