using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace Solrenia.FieldArtillery;

/// <summary>Cart towing helpers: finds the cart a player is attached to,
/// plays the hitch sound and tells when menus block vehicle input.</summary>
internal static class VehicleUse
{
    /// <summary>
    /// Vagon's private static instance list.
    /// </summary>
    private static readonly AccessTools.FieldRef<List<Vagon>> Carts =
        AccessTools.StaticFieldRefAccess<List<Vagon>>(AccessTools.Field(typeof(Vagon), "m_instances"));

    internal static bool IsTowing(Player player) => FindTowedWagon(player) != null;

    internal static Vagon FindTowedWagon(Player player) =>
        Carts().FirstOrDefault(wagon => wagon && wagon.IsAttached(player));
    internal static bool InputBlocked() => Hud.InRadial()
        || InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible()
        || TextInput.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());

    /// <summary>
    /// Attaching plays louder than detaching.
    /// </summary>
    internal static void HitchCue(Vagon wagon, bool attached) =>
        NativeAudio.Cue("sfx_build_hammer_wood", wagon.m_attachPoint.position, attached ? 0.31f : 0.19f);
}
