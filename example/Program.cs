// The host's part for ShipPins, done as the game and the mod loader do it: a small world of the game's
// stand-ins, the loader loading the plug-ins, and the map's frames. With --vplus, V+ loads too.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;
using ValheimPlus;

public class World
{
    public readonly Minimap Map;
    public readonly Player Player;

    // The plug-ins load as the game starts, then come the scene with its prefabs, the world and the map.
    public World(params Type[] plugins)
    {
        Chainloader.Start(plugins);
        ZNetScene scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
        Localization.instance.AddWord("ship_cog", "Trader's Cog");
        Localization.instance.AddWord("piece_catapult", "Catapult");
        scene.m_prefabs.AddRange(new[]
        {
            Prefab("Raft", typeof(Ship), "$ship_raft"),
            Prefab("Karve", typeof(Ship), "$ship_karve"),
            Prefab("VikingShip", typeof(Ship), "$ship_longship"),
            Prefab("Cart", typeof(Vagon), "$tool_cart"),
            Prefab("Catapult", typeof(Vagon), "$piece_catapult"),
            Prefab("Cog", typeof(Ship), "$ship_cog"),
            Prefab("HayWagon", typeof(Vagon), null),
            Prefab("Beehive", null, "$piece_beehive"),
        });
        new ZDOMan();
        Player.m_localPlayer = Player = new GameObject("Player").AddComponent<Player>();
        Map = new GameObject("_Minimap", typeof(RectTransform)).AddComponent<Minimap>();
    }

    // A prefab with a ZNetView, then its Ship or Vagon if it is one, and its Piece if it has a name.
    private static GameObject Prefab(string name, Type vehicle, string piece)
    {
        GameObject prefab = new GameObject(name);
        prefab.AddComponent<ZNetView>();
        if (vehicle != null) prefab.AddComponent(vehicle);
        if (piece == null) return prefab;
        Piece built = prefab.AddComponent<Piece>();
        built.m_name = piece;
        built.m_icon = new Sprite { name = piece };
        return prefab;
    }

    // One ZDO of each prefab, 200 units apart, in the prefabs' order.
    public ZDO[] AddEveryPrefab() =>
        ZNetScene.instance.m_prefabs.Select((prefab, i) => Add(prefab.name, 200 * i - 700, 100)).ToArray();

    public ZDO Add(string prefab, float x, float z) =>
        ZDOMan.instance.CreateNewZDO(new Vector3(x, 0, z), prefab.GetStableHashCode());

    // Frames of half a second each.
    public void Frames(int count)
    {
        for (int i = 0; i < count; i++) Map.Update(0.5f);
    }

    public string Pins => string.Join(", ", Map.m_pins.Select(pin => $"{pin.m_name} ({pin.m_pos.x:0}, {pin.m_pos.z:0})"));

    // The large map's options header, and the rows of ShipPins that it shows.
    public Button Options => Map.m_largeRoot.GetComponentsInChildren<Button>(true).FirstOrDefault();
    public string Rows => string.Join(", ", Map.m_largeRoot.GetComponentsInChildren<Image>(false)
        .Where(row => row.name.StartsWith("ShipPins")).Select(row => row.name));
}

public static class Program
{
    public static void Main(string[] args)
    {
        World world = args.Contains("--vplus")
            ? new World(typeof(ShipPins.Plugin), typeof(ValheimPlusPlugin))
            : new World(typeof(ShipPins.Plugin));
        ZDO raft = world.AddEveryPrefab()[0];
        world.Add("Cart", -80, 110); // close enough to the first Cart that the two names overlap

        // Eight seconds of frames while the Raft sails east, the last two on the large map.
        string shown = null;
        for (int frame = 1; frame <= 16; frame++)
        {
            raft.SetPosition(raft.GetPosition() + new Vector3(5, 0, 0));
            if (frame == 13) world.Map.m_mode = Minimap.MapMode.Large;
            world.Frames(1);
            if (world.Pins != shown) Console.WriteLine($"{frame * 0.5f:0.0} s, pins: {shown = world.Pins}");
        }
        foreach (Minimap.PinData pin in world.Map.m_pins)
            Console.WriteLine($"{pin.m_name}: size {pin.m_uiElement.sizeDelta.x:0.#}, name " +
                (pin.m_NamePinData.PinNameText.enabled ? "shown" : "hidden"));
        Console.WriteLine("large map: " + world.Rows);
        world.Options.onClick.Invoke();
        Console.WriteLine("after a click on the options: " + world.Rows);
    }
}
