// Stand-in for the game's multiplayer chat window; not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Wish
{
    // The multiplayer chat: a window that Return opens and Escape closes, and the messages players send.
    public class ChatWindow : MonoBehaviour
    {
        public static ChatWindow Instance { get; private set; }
        // Raised for each new message: the sender's name and the text.
        public static event Action<string, string> onMessage;

        public bool IsOpen { get; private set; }
        public readonly List<string> Messages = new List<string>();

        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        public void Open() { IsOpen = true; }
        public void Close() { IsOpen = false; }

        // A message from a player reaches this window.
        public void ReceiveMessage(string sender, string text)
        {
            Messages.Add(sender + ": " + text);
            onMessage?.Invoke(sender, text);
        }

        void Update()
        {
            if (!IsOpen && Input.GetKeyDown(KeyCode.Return)) Open();
            else if (IsOpen && Input.GetKeyDown(KeyCode.Escape)) Close();
        }
    }
}
