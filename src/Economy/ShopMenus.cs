/*
 * Holds the fixed menus of the food and drink counters, each a list of ShopItem values stored
 * under a shop id string. Get is the only way to read them. It hands back the stored array for a
 * known id, and a fresh empty array for null or any id not in the table, so callers can iterate
 * the result without a null check.
 */
using System.Collections.Generic;

namespace WeedGame.Economy
{
    /// <summary>One line on a counter's menu.</summary>
    public struct ShopItem
    {
        /// <summary>
        /// Display name. The same name may appear on several menus, as Cold Soda does.
        /// </summary>
        public string name;
        /// <summary>
        /// A whole-number price, from 2 to 12 across these menus.
        /// </summary>
        public int price;
        /// <summary>
        /// Groups the item as Food, Drink, Coffee or Treat, the only four values these menus use.
        /// </summary>
        public ConsumableKind kind;
        /// <summary>
        /// Description text, stored by the constructor as given, null included.
        /// </summary>
        public string blurb;
        /// <summary>
        /// A positional constructor whose arguments go in field order: name, price, kind, blurb.
        /// </summary>
        public ShopItem(string name, int price, ConsumableKind kind, string blurb)
        { this.name = name; this.price = price; this.kind = kind; this.blurb = blurb; }
    }

    /// <summary>
    /// Everything every food counter sells, keyed by the `shop` string a ShopCounter
    /// carries.
    /// </summary>
    public static class ShopMenus
    {
        /// <summary>
        /// Keys use the default string comparer, so lookups are case-sensitive and "Cafe" finds
        /// nothing. Because the initializer uses the indexer form, a repeated key would quietly
        /// replace the earlier menu instead of throwing.
        /// </summary>
        static readonly Dictionary<string, ShopItem[]> Menus = new Dictionary<string, ShopItem[]>
        {
            ["casino_bar"] = new[]
            {
                new ShopItem("Lucky Tide Punch",       6, ConsumableKind.Drink,  "Rum-free tropical punch with a paper umbrella."),
                new ShopItem("Espresso Martini (virgin)", 7, ConsumableKind.Coffee, "Keeps you sharp for one more hand."),
                new ShopItem("Salted Pretzels",        3, ConsumableKind.Food,   "The house nibble. Cures the munchies."),
                new ShopItem("Shrimp Basket",          9, ConsumableKind.Food,   "Fresh off the boat. Literally."),
                new ShopItem("Chocolate Coins",        4, ConsumableKind.Treat,  "The only chips you can eat."),
            },
            ["cafe"] = new[]
            {
                new ShopItem("Coffee",           4, ConsumableKind.Coffee, "Hot and strong. A little zip in your step."),
                new ShopItem("Vanilla Latte",    5, ConsumableKind.Coffee, "Sweet, foamy, fast."),
                new ShopItem("Butter Croissant", 3, ConsumableKind.Food,   "Flaky. Buttery. Gone in two bites."),
                new ShopItem("Blueberry Muffin", 3, ConsumableKind.Food,   "Big as your fist."),
            },
            ["diner"] = new[]
            {
                new ShopItem("Meatloaf Plate",      9, ConsumableKind.Food,   "Comes with mashed potatoes and gravy."),
                new ShopItem("Apple Pie",           5, ConsumableKind.Food,   "Warm, with a scoop of vanilla."),
                new ShopItem("Chocolate Milkshake", 5, ConsumableKind.Treat,  "Extra thick."),
                new ShopItem("Bottomless Coffee",   2, ConsumableKind.Coffee, "Refills forever (not really)."),
            },
            ["burger"] = new[]
            {
                new ShopItem("Cheeseburger",      6, ConsumableKind.Food,   "The house special."),
                new ShopItem("Double Barn Burger",9, ConsumableKind.Food,   "Two patties. No regrets."),
                new ShopItem("Fries",             3, ConsumableKind.Food,   "Salty and hot."),
                new ShopItem("Strawberry Shake",  4, ConsumableKind.Treat,  "Pink and frosty."),
            },
            ["pizza"] = new[]
            {
                new ShopItem("Pepperoni Slice", 4, ConsumableKind.Food,  "Foldable. Greasy. Perfect."),
                new ShopItem("Whole Margherita",12,ConsumableKind.Food,  "You'll finish it. Trust."),
                new ShopItem("Cold Soda",       2, ConsumableKind.Drink, "Fizzy."),
            },
            ["taco"] = new[]
            {
                new ShopItem("Street Taco",  3, ConsumableKind.Food,  "Lime, cilantro, done."),
                new ShopItem("Big Burrito",  6, ConsumableKind.Food,  "Wrapped like a gift."),
                new ShopItem("Loaded Nachos",5, ConsumableKind.Food,  "Cheese everywhere."),
                new ShopItem("Horchata",     3, ConsumableKind.Drink, "Cinnamon and cool."),
            },
            ["quick"] = new[]
            {
                new ShopItem("Bag of Chips",  2, ConsumableKind.Food,  "Family size. Just for you."),
                new ShopItem("Candy Bar",     2, ConsumableKind.Treat, "Chocolate, caramel, crunch."),
                new ShopItem("Hot Dog",       3, ConsumableKind.Food,  "Been rolling since noon."),
                new ShopItem("Cold Soda",     2, ConsumableKind.Drink, "Fizzy."),
                new ShopItem("Energy Drink",  4, ConsumableKind.Coffee,"Tastes like blue."),
            },
            ["icecream"] = new[]
            {
                new ShopItem("Ice Cream Cone",    3, ConsumableKind.Treat, "Two scoops."),
                new ShopItem("Fruit Popsicle",    2, ConsumableKind.Treat, "Melts fast in the sun."),
                new ShopItem("Hot Fudge Sundae",  5, ConsumableKind.Treat, "Cherry on top."),
            },
            ["tiki"] = new[]
            {
                new ShopItem("Virgin Piña Colada", 6, ConsumableKind.Drink, "Tiny umbrella included."),
                new ShopItem("Fresh Coconut",      4, ConsumableKind.Drink, "Straight from the palm."),
            },
        };

        /// <summary>
        /// A known id returns the dictionary's own array, not a copy, so assigning into its
        /// elements changes that menu for every later caller. Unknown ids get a new empty array on
        /// each call.
        /// </summary>
        public static ShopItem[] Get(string id) =>
            id != null && Menus.TryGetValue(id, out ShopItem[] items) ? items : new ShopItem[0];
    }
}
