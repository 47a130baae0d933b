// Stand-in for the game's own classes: a world of ZDOs kept by sector, the scene's prefabs and the
// objects that load from them, ships, carts, the player and the map with its pins and its large map's
// public-position row. Plain work, with the names that the game uses where they are known.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class StringExtensionMethods
{
    // A hash of the text that stays the same from run to run (FNV-1a), unlike string.GetHashCode.
    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        foreach (char c in text) hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}

// A networked object of the world: the hash of its prefab and its position.
public class ZDO
{
    private int m_prefab;
    private Vector3 m_position;
    internal bool m_valid = true;

    internal ZDO(int prefab) => m_prefab = prefab;

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;

    // Moves the ZDO, and into another sector when it crosses one.
    public void SetPosition(Vector3 position)
    {
        ZDOMan.instance.SectorOf(m_position).Remove(this);
        m_position = position;
        ZDOMan.instance.SectorOf(position).Add(this);
    }
}

// The world's ZDOs, kept by sector: 100 by 100 sectors of 64 units around the world's centre, each list
// made when its first ZDO comes.
public class ZDOMan
{
    private const int Width = 100;
    private const float SectorSize = 64f;
    private readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[Width * Width];

    public ZDOMan() => instance = this;

    public static ZDOMan instance { get; private set; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(prefabHash);
        zdo.SetPosition(position);
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        SectorOf(zdo.GetPosition()).Remove(zdo);
        zdo.m_valid = false;
    }

    internal List<ZDO> SectorOf(Vector3 position)
    {
        int x = (int)System.Math.Floor(position.x / SectorSize) + Width / 2;
        int z = (int)System.Math.Floor(position.z / SectorSize) + Width / 2;
        int index = z * Width + x;
        return m_objectsBySector[index] ?? (m_objectsBySector[index] = new List<ZDO>());
    }
}

// The scene's prefabs, by the stable hash of their names, and the objects made from them.
public class ZNetScene : MonoBehaviour
{
    public List<GameObject> m_prefabs = new List<GameObject>();

    public static ZNetScene instance { get; private set; }

    private void Awake() => instance = this;

    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(prefab => prefab.name.GetStableHashCode() == hash);

    // The loaded object of a ZDO, made as the game makes it when the ZDO comes near: a copy of its prefab
    // at its position, whose ZNetView holds the ZDO from its Awake on.
    public GameObject CreateObject(ZDO zdo)
    {
        ZNetView.m_initZDO = zdo;
        GameObject go = Instantiate(GetPrefab(zdo.GetPrefab()));
        ZNetView.m_initZDO = null;
        go.transform.position = zdo.GetPosition();
        return go;
    }
}

public class ZNetView : MonoBehaviour
{
    // The ZDO that an object being made takes in its Awake.
    internal static ZDO m_initZDO;
    private ZDO m_zdo;

    private void Awake() => m_zdo = m_initZDO;

    public ZDO GetZDO() => m_zdo;
}

public class Piece : MonoBehaviour
{
    public string m_name;
    public Sprite m_icon;
}

public class Ship : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class Vagon : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    // The ship whose helm the player holds, set and cleared by the host.
    public Ship m_controlledShip;

    public Ship GetControlledShip() => m_controlledShip;
}

public class Localization
{
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance { get; } = new Localization();

    public void AddWord(string key, string value) => m_translations[key] = value;

    // Each $key token becomes its translation; one with none stays as it is.
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)",
        token => m_translations.TryGetValue(token.Groups[1].Value, out string word) ? word : token.Value);
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Death }

    public class PinNameData
    {
        public RectTransform PinNameRectTransform;
        public TMP_Text PinNameText;
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public Sprite m_icon;
        public bool m_doubleSize;
        public RectTransform m_uiElement;
        public PinNameData m_NamePinData;
    }

    public MapMode m_mode = MapMode.Small;
    public float m_pinSizeSmall = 32f;
    public float m_pinSizeLarge = 48f;
    public GameObject m_largeRoot;
    public List<PinData> m_pins = new List<PinData>();
    private RectTransform m_pinRoot;
    private Toggle m_publicPosition;
    private GameObject m_sharedMapHint;

    // The map's UI: the pins' root, and on the large map a panel that holds the public-position toggle
    // and its label, with the shared map hint above it.
    private void Awake()
    {
        m_pinRoot = Element("Pins", transform, new Vector2(0, 0), new Vector2(1000, 1000));
        m_largeRoot = Element("Large", transform, new Vector2(0, 0), new Vector2(1000, 1000)).gameObject;
        RectTransform panel = Element("PublicPanel", m_largeRoot.transform, new Vector2(-380, -450), new Vector2(200, 30));
        panel.gameObject.AddComponent<Image>();
        m_publicPosition = Element("PublicPosition", panel, new Vector2(-85, 0), new Vector2(24, 24)).gameObject.AddComponent<Toggle>();
        Element("Label", m_publicPosition.transform, new Vector2(90, 0), new Vector2(150, 24))
            .gameObject.AddComponent<TextMeshProUGUI>().text = "Public position";
        m_sharedMapHint = Element("SharedMapHint", m_largeRoot.transform, new Vector2(-380, -420), new Vector2(200, 20)).gameObject;
    }

    private static RectTransform Element(string name, Transform parent, Vector2 position, Vector2 size)
    {
        RectTransform element = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        element.SetParent(parent);
        element.anchoredPosition = position;
        element.sizeDelta = size;
        return element;
    }

    // One frame of the map, as the game runs it: the map, then its pins.
    public void Update(float dt)
    {
        UpdateMap(Player.m_localPlayer, dt, true);
        UpdatePins();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMap(Player player, float dt, bool takeInput) => m_largeRoot.SetActive(m_mode == MapMode.Large);

    // Each pin gets its UI element, sized by the mode's pin size and placed at its map position (a world
    // unit is a map unit), and a named pin its name, with the text below it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePins()
    {
        float size = m_mode == MapMode.Large ? m_pinSizeLarge : m_pinSizeSmall;
        foreach (PinData pin in m_pins)
        {
            if (!pin.m_uiElement)
            {
                pin.m_uiElement = Element(pin.m_name, m_pinRoot, new Vector2(0, 0), new Vector2(0, 0));
                pin.m_uiElement.gameObject.AddComponent<Image>();
                if (!string.IsNullOrEmpty(pin.m_name))
                {
                    RectTransform name = Element(pin.m_name + " name", m_pinRoot, new Vector2(0, 0), new Vector2(0, 0));
                    TMP_Text text = Element("Text", name, new Vector2(0, -size), new Vector2(120, 20))
                        .gameObject.AddComponent<TextMeshProUGUI>();
                    text.text = pin.m_name;
                    pin.m_NamePinData = new PinNameData { PinNameRectTransform = name, PinNameText = text };
                }
            }
            float pinSize = pin.m_doubleSize ? size * 2 : size;
            pin.m_uiElement.sizeDelta = new Vector2(pinSize, pinSize);
            pin.m_uiElement.anchoredPosition = new Vector2(pin.m_pos.x, pin.m_pos.z);
            if (pin.m_NamePinData != null) pin.m_NamePinData.PinNameRectTransform.anchoredPosition = pin.m_uiElement.anchoredPosition;
        }
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        PinData pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin.m_uiElement) Destroy(pin.m_uiElement.gameObject);
        if (pin.m_NamePinData != null) Destroy(pin.m_NamePinData.PinNameRectTransform.gameObject);
        m_pins.Remove(pin);
    }
}
