// Stand-in for the game's networked player objects (NetworkGamePlayer, NetworkLobbyManager); not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

namespace Wish
{
    // One player's network presence: its avatar, name, scene and sleep state.
    public class NetworkGamePlayer : NetworkBehaviour
    {
        public Player player;
        public string playerName;
        public int scene;
        public bool sleeping;
        public bool ableToSleep = true;

        // Whether this player is in the local player's scene (its avatar is shown only then).
        private bool SameScene
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                NetworkLobbyManager lobby = NetworkLobbyManager.Instance;
                NetworkGamePlayer local = lobby != null ? lobby.LocalGamePlayer : null;
                return local == null || local == this || local.scene == scene;
            }
        }

        void Awake() { if (player == null) player = GetComponent<Player>(); }
        void OnEnable() { if (NetworkLobbyManager.Instance != null) NetworkLobbyManager.Instance.Register(this); }
        void OnDisable() { if (NetworkLobbyManager.Instance != null) NetworkLobbyManager.Instance.Unregister(this); }

        void Update()
        {
            if (player != null && player != Player.Instance && player.Graphics != null && player.Graphics != player.transform)
                player.Graphics.gameObject.SetActive(SameScene);
        }
    }

    public class NetworkLobbyManager : MonoBehaviour
    {
        public static NetworkLobbyManager Instance { get; private set; }
        public Dictionary<uint, NetworkGamePlayer> GamePlayers = new Dictionary<uint, NetworkGamePlayer>();
        public NetworkGamePlayer LocalGamePlayer;

        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        public void Register(NetworkGamePlayer gamePlayer)
        {
            if (gamePlayer == null) return;
            GamePlayers[gamePlayer.netId] = gamePlayer;
            if (gamePlayer.player != null && gamePlayer.player == Player.Instance) LocalGamePlayer = gamePlayer;
        }

        public void Unregister(NetworkGamePlayer gamePlayer)
        {
            if (gamePlayer == null) return;
            GamePlayers.Remove(gamePlayer.netId);
            if (LocalGamePlayer == gamePlayer) LocalGamePlayer = null;
        }
    }
}
