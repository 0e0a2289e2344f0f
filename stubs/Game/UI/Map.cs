// Stand-in for the game's world map window (Map, map images, locations, town types); not the game's code.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace Wish
{
    public enum TownType { SunHaven, Nelvari, Withergate, GreatCity, BrinestoneDeeps }

    // A place on the map.
    public class LocationName : MonoBehaviour
    {
        public MapImage mapImage;
        public string description;
    }

    // A clickable image of a place on the map.
    public class MapImage : MonoBehaviour
    {
        public string locationKey;
        public LocationName locationName;
    }

    // The map: one town shown at a time; choosing a place shows its description.
    public class Map : MonoBehaviour
    {
        private TownType townType;
        private UnityEngine.UI.Button closeMapDescriptionButton;
        private UnityEngine.UI.Button nelvariMapButton;
        private TextMeshProUGUI locationDescriptionTMP;
        private LocationName _selected;

        public TownType TownType => townType;
        public LocationName SelectedLocation => _selected;

        void Awake()
        {
            GameObject close = new GameObject("CloseDescription", typeof(RectTransform)); close.transform.SetParent(transform, false);
            closeMapDescriptionButton = close.AddComponent<UnityEngine.UI.Button>();
            closeMapDescriptionButton.onClick.AddListener(CloseLocation);
            GameObject nelvari = new GameObject("NelvariMap", typeof(RectTransform)); nelvari.transform.SetParent(transform, false);
            nelvari.AddComponent<UnityEngine.UI.Image>().sprite = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), new Vector2(.5f, .5f));
            nelvariMapButton = nelvari.AddComponent<UnityEngine.UI.Button>();
            nelvariMapButton.onClick.AddListener(() => SetTownType(TownType.Nelvari));
            GameObject text = new GameObject("LocationDescription", typeof(RectTransform)); text.transform.SetParent(transform, false);
            locationDescriptionTMP = text.AddComponent<TextMeshProUGUI>();
            locationDescriptionTMP.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OpenLocation(string description, LocationName location)
        {
            _selected = location;
            locationDescriptionTMP.text = description ?? "";
            closeMapDescriptionButton.gameObject.SetActive(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CloseLocation()
        {
            _selected = null;
            locationDescriptionTMP.text = "";
            closeMapDescriptionButton.gameObject.SetActive(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTownType(TownType type)
        {
            CloseLocation();
            townType = type;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDisable() { if (_selected != null) CloseLocation(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (_selected != null && PlayerInput.GetButtonDown(Button.Escape, true)) CloseLocation();
        }
    }
}
