using BepInEx;
using ShipPins;
using TMPro;
using UnityEngine;
using ValheimPlus;
using Xunit;

public class VPlusTests
{
    private const string VanillaPins = "Raft (-700, 100), Karve (-500, 100), VikingShip (-300, 100), Cart (-100, 100)";

    // A V+ whose pin code and settings have another shape: none of them is found by name.
    [BepInPlugin(ValheimPlusPlugin.Guid, "Valheim Plus", "0.9.0")]
    public class OtherVPlus : BaseUnityPlugin { }

    [Fact]
    public void WithVPlusEachShipHasOnePinAndVPlusPinsComeBackWhenDisabled()
    {
        if (Isolated.Elsewhere(this)) return;
        // Listed after ShipPins, V+ still loads first, as a soft dependency that is present.
        World world = new World(typeof(Plugin), typeof(ValheimPlusPlugin));
        world.AddEveryPrefab();
        world.Frames(1);
        Assert.Equal(PinTests.EveryKind, world.Pins);
        Assert.Contains("ShipPins 1.2.0 loaded, pinning every ship and cart in place of V+'s boat and cart pins",
            Isolated.Console.ToString());

        PinTests.Setting("General", "Enabled").Value = false;
        world.Frames(1);
        Assert.Equal(VanillaPins, world.Pins);
    }

    [Fact]
    public void VPlusPinsComeBackWhenShipPinsFails()
    {
        if (Isolated.Elsewhere(this)) return;
        World world = new World(typeof(Plugin), typeof(ValheimPlusPlugin));
        world.AddEveryPrefab();
        // Without the public-position label, the options menu that ShipPins copies from it fails to build.
        Object.Destroy(world.Map.m_largeRoot.GetComponentInChildren<TMP_Text>(true).gameObject);
        world.Frames(2);
        Assert.Equal(VanillaPins, world.Pins);
    }

    [Fact]
    public void WhereVPlusPinCodeIsNotFoundItKeepsTheVanillaPins()
    {
        if (Isolated.Elsewhere(this)) return;
        World world = new World(typeof(Plugin), typeof(OtherVPlus));
        world.AddEveryPrefab();
        world.Frames(1);
        Assert.Equal("Catapult (100, 100), Trader's Cog (300, 100), HayWagon (500, 100)", world.Pins);
        Assert.Contains("V+'s boat pin code not found", Isolated.Console.ToString());
    }
}
