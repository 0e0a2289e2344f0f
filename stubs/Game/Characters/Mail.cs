// Stand-in for the game's mail (MailAsset, MailData, MailManager, Mailbox); not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MemoryPack;
using UnityEngine;

namespace Wish
{
    public class MailAsset : ScriptableObject
    {
        public string senderName;
        public string keySenderName;
        public string message;
        public string keyMessage;
        public string signOff;
        public string postScript;
        public string keyPostScript;
    }

    [MemoryPackable]
    public partial class MailData
    {
        public List<ItemAmount> items = new List<ItemAmount>();
        public bool read;
    }

    // Letters by name.
    public class MailManager : MonoBehaviour
    {
        public static MailManager Instance { get; private set; }
        private readonly Dictionary<string, MailAsset> _mail = new Dictionary<string, MailAsset>();

        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        // Host/test helper: registers a letter under its asset name.
        public void AddMail(MailAsset asset) { if (asset != null) _mail[asset.name] = asset; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MailAsset GetMail(string name) => name != null && _mail.TryGetValue(name, out MailAsset asset) ? asset : null;
    }

    // Opens the character's letters one at a time; finishing a letter takes its items and removes it.
    public class Mailbox : MonoBehaviour, IInteractable
    {
        private string currentMailName;
        private MailData currentMail;
        private MailAsset _currentAsset;
        private bool _open;

        public bool IsOpen => _open;
        public MailAsset CurrentLetter => _currentAsset;

        public InteractionInfo InteractionPoint => new InteractionInfo { transform = transform, interactionPoint = transform.position, canInteract = true, interactionText = new List<string> { "Open" } };

        public void Interact(int interactType)
        {
            _open = true;
            CharacterData character = GameSave.CurrentCharacter;
            if (character == null || character.Mail == null) return;
            foreach (KeyValuePair<string, MailData> letter in character.Mail) { OpenMail(letter.Key); return; }
        }

        public void EndInteract(int interactType)
        {
            _open = false;
            currentMail = null; currentMailName = null; _currentAsset = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OpenMail(string mailName)
        {
            CharacterData character = GameSave.CurrentCharacter;
            currentMailName = mailName;
            currentMail = character != null && character.Mail != null && mailName != null && character.Mail.TryGetValue(mailName, out MailData data) ? data : null;
            if (currentMail != null) currentMail.read = true;
            _currentAsset = MailManager.Instance != null ? MailManager.Instance.GetMail(mailName) : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FinishOpeningMail()
        {
            if (currentMail == null || currentMailName == null) return;
            Inventory inventory = Player.Instance != null ? Player.Instance.Inventory : null;
            if (inventory != null && currentMail.items != null)
                foreach (ItemAmount gift in currentMail.items) if (gift != null && gift.item != null && gift.amount > 0) inventory.AddItem(gift.item, gift.amount, true);
            CharacterData character = GameSave.CurrentCharacter;
            if (character != null && character.Mail != null) character.Mail.Remove(currentMailName);
            currentMail = null;
            currentMailName = null;
        }

        // Host/test helper: the letter's collect button.
        public void Collect() { FinishOpeningMail(); }
    }
}
