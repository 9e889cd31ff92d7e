namespace WeedGame.UI
{
    /// <summary>
    /// One weedshop for all of it: the smoke-gear tab is the former "Gear Shop", the trade tab is the
    /// former dealer panel (same orders, same travel times), the one title and one coin readout across
    /// both. The old types stay as thin entry points so
    /// prompts, native UI files and scene wiring that call GearShopUI.Show / TradeUI.Show keep working.
    /// </summary>
    public static class GearShopUI
    {
        /// <summary>
        /// Always opens on the SmokeShop tab; delivery is passed through unchanged.
        /// </summary>
        public static void Show(bool delivery) => StoreUI.Show(StoreUI.Kind.SmokeShop, delivery);
    }
}
