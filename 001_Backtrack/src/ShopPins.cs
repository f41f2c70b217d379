/*
 * Restores a pinned merchant's stock when its room is applied. It finds the active recorded run,
 * picks the pin whose act index, column and row match the player's current position, then
 * overwrites each card, colorless card, relic and potion entry with the recorded item, sale flag
 * and price. Entries and recorded items are paired by position, so the shorter list sets how many
 * are changed. Private setters and the cost field are written by reflection. Any exception is
 * logged, and changes already made stay in place.
 */
using HarmonyLib;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using MegaCrit.Sts2.Core.Saves;

namespace Backtrack;

/// <summary>
/// A pinned merchant keeps its recorded stock.
///
/// When the merchant's room is entered in a singleplayer run that pinned it, the cards,
/// colorless cards, relics and potions on offer, their sale flags and their prices are set
/// back to what was recorded.
/// </summary>
internal static class ShopPins
{
    public static void Apply(NMerchantRoom node)
    {
        try
        {
            var run = Targets.ActiveRun();
            if (run is null || run.Multiplayer
                || run.PinnedShops == null || run.PinnedShops.Count == 0)
                return;

            var inventory = GameCompat.MerchantInventory(node);
            var player = inventory.Player;
            var state = player.RunState;
            // A pin can only be matched against a map coordinate, so without one nothing is
            // restored.
            if (!state.CurrentMapCoord.HasValue)
                return;

            var here = state.CurrentMapCoord.Value;
            // Only the first pin at this act and coordinate is used.
            var pin = run.PinnedShops.FirstOrDefault(p =>
                p.ActIndex == state.CurrentActIndex
                && p.Col == here.col && p.Row == here.row);
            if (pin == null)
                return;

            PinCards(inventory.CharacterCardEntries, pin.Cards, state, player);
            PinCards(inventory.ColorlessCardEntries, pin.Colorless, state, player);

            foreach (var (entry, wanted) in inventory.RelicEntries.Zip(pin.Relics))
            {
                // An unknown recorded id throws here; the outer catch logs it, and earlier entries
                // keep their restored values.
                var relic = ModelDb.GetById<RelicModel>(ModelId.Deserialize(wanted.Id));
                // Entries that already hold the recorded relic keep their model, but still have
                // their price reset and are marked seen.
                if (entry.Model?.Id != relic.Id)
                {
                    // Taken out of the grab bags too, so the relic is not drawn a second time.
                    player.RelicGrabBag.Remove(relic);
                    state.SharedRelicGrabBag.Remove(relic);
                    SetProperty(entry, "Model", relic.ToMutable());
                }
                SetCost(entry, wanted.Cost);
                SaveManager.Instance.MarkRelicAsSeen(entry.Model);
            }

            foreach (var (entry, wanted) in inventory.PotionEntries.Zip(pin.Potions))
            {
                var potion = ModelDb.GetById<PotionModel>(ModelId.Deserialize(wanted.Id));
                if (entry.Model?.Id != potion.Id)
                    SetProperty(entry, "Model", potion.ToMutable());
                SetCost(entry, wanted.Cost);
                SaveManager.Instance.MarkPotionAsSeen(entry.Model!);
            }

            // ActIndex is zero-based, so act index 0 is logged as act 1.
            Log.Info($"[Backtrack] Restored the recorded stock of the merchant at act {pin.ActIndex + 1} ({pin.Col},{pin.Row})");
        }
        catch (Exception ex)
        {
            Log.Error($"[Backtrack] Could not restore a pinned merchant stock: {ex}");
        }
    }

    private static void PinCards(
        IReadOnlyList<MegaCrit.Sts2.Core.Entities.Merchant.MerchantCardEntry> entries,
        List<PinnedItem> items,
        MegaCrit.Sts2.Core.Runs.IRunState state,
        MegaCrit.Sts2.Core.Entities.Players.Player player)
    {
        foreach (var (entry, wanted) in entries.Zip(items))
        {
            var card = ModelDb.GetById<CardModel>(ModelId.Deserialize(wanted.Id));
            // A fresh card instance is made through the run state for this player, not by reusing
            // the model from ModelDb.
            if (entry.CreationResult?.Card.Id != card.Id)
            {
                var created = state.CreateCard(card, player);
                SetProperty(entry, "CreationResult", new MegaCrit.Sts2.Core.Entities.Cards.CardCreationResult(created));
            }
            SetProperty(entry, "IsOnSale", wanted.OnSale);
            SetCost(entry, wanted.Cost);
        }
    }

    // The entries' setters and cost field are reached by reflection.
    private static void SetProperty(object target, string name, object? value)
        => AccessTools.Property(target.GetType(), name).SetValue(target, value);

    /// <summary>
    /// Writes the base MerchantEntry's private _cost field, so the same call serves card, relic and
    /// potion entries.
    /// </summary>
    private static void SetCost(MegaCrit.Sts2.Core.Entities.Merchant.MerchantEntry entry, int cost)
        => AccessTools.Field(typeof(MegaCrit.Sts2.Core.Entities.Merchant.MerchantEntry), "_cost")
            .SetValue(entry, cost);
}
