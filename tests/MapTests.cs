/*
 * Checks what the plug-in does on the map screen: icon and label sizes on the small and large
 * maps, label hiding where labels overlap, and the options row with its category switches, which
 * opens only on the large map. Each test sets settings, switches the map mode, and then runs
 * frames before it asserts.
 */
using System.Linq;
using ShipPins;
using TMPro;
using UnityEngine.UI;
using Xunit;

public class MapTests
{
    [Fact]
    public void PinsTakeIconSizeAndOverlappingNamesHide()
    {
        if (Isolated.Elsewhere(this)) return;
        World world = new World(typeof(Plugin));
        world.Add("Karve", 0, 0);
        world.Add("Raft", 20, 5);
        world.Frames(1);
        Minimap.PinData karve = world.Map.m_pins[0], raft = world.Map.m_pins[1];

        // IconSize 1.5 of the small map's 32; the name moves down by half the extra 16 and a tenth of 32.
        Assert.Equal(48f, karve.m_uiElement.sizeDelta.x);
        Assert.Equal(-11.2f, karve.m_NamePinData.PinNameRectTransform.anchoredPosition.y, 3);
        Assert.True(karve.m_NamePinData.PinNameText.enabled);
        // The Raft's name, only 20 across and 5 up from the Karve's, overlaps it, so the Raft,
        // added second, loses its label while the Karve keeps its own.
        Assert.False(raft.m_NamePinData.PinNameText.enabled);

        PinTests.Setting("Map", "HideOverlappingLabels").Value = false;
        world.Map.m_mode = Minimap.MapMode.Large;
        world.Frames(1);
        // On the large map the same factor 1.5 gives 72, which is 1.5 × 48.
        Assert.Equal(72f, karve.m_uiElement.sizeDelta.x);
        // With HideOverlappingLabels off, the next frame shows the Raft's label again.
        Assert.True(raft.m_NamePinData.PinNameText.enabled);
    }

    [Fact]
    public void OptionsRowOpensTheCategorySwitchesOnTheLargeMapOnly()
    {
        if (Isolated.Elsewhere(this)) return;
        World world = new World(typeof(Plugin));
        world.AddEveryPrefab();
        world.Frames(1);
        // On the small map the options button stays hidden even after a frame has run.
        Assert.False(world.Options.gameObject.activeSelf);

        world.Map.m_mode = Minimap.MapMode.Large;
        world.Frames(1);
        Assert.Equal("ShipPins Options", world.Rows);
        world.Options.onClick.Invoke();
        Toggle[] switches = world.Map.m_largeRoot.GetComponentsInChildren<Toggle>(false)
            .Where(toggle => toggle.name.StartsWith("ShipPins")).ToArray();
        Assert.Equal(new[] { "Vanilla ships", "Modded ships", "Vanilla carts", "Modded carts", "Siege carts" },
            switches.Select(toggle => toggle.GetComponentInChildren<TMP_Text>(true).text));

        // Switched off, the vanilla ships lose their pins on the next frame, without waiting out UpdateSeconds.
        switches[0].isOn = false;
        // The toggle writes its setting at once, before any frame has run.
        Assert.False(PinTests.Setting("Map", "ShowVanillaShips").Value);
        world.Frames(1);
        // Raft, Karve and Longship are gone, and the other four kinds keep their pins in the same
        // order.
        Assert.Equal("Cart (-100, 100), Catapult (100, 100), Trader's Cog (300, 100), HayWagon (500, 100)", world.Pins);

        // Back from the small map the panel is closed again; ShowMapToggles off hides the row.
        world.Map.m_mode = Minimap.MapMode.Small;
        world.Frames(1);
        Assert.False(world.Options.gameObject.activeSelf);
        world.Map.m_mode = Minimap.MapMode.Large;
        world.Frames(1);
        Assert.Equal("ShipPins Options", world.Rows);
        PinTests.Setting("Map", "ShowMapToggles").Value = false;
        world.Frames(1);
        Assert.Equal("", world.Rows);
    }
}
