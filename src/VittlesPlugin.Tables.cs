/*
 * Supplies the static data the add-on uses to stock port shops: per-port shelf layouts in fixed
 * world coordinates, rules that add goods next to matching stock spots, config-gated food sales,
 * bowl definitions tied to mug indices, and a small bitmap font. All tables are built once when
 * the class is first used. The lambdas in MoreSales and FoodSales run only when called, so they
 * see templates and config values as they are at that moment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Vittles
{
    public partial class VittlesPlugin : BaseUnityPlugin
    {
        private struct Mark
        {
            public string path, key;
            public Vector3 pos;
            public Quaternion rot;
        }

        private class KitItem
        {
            public string name;
            public GameObject t;
            public System.Action<ShipItem> after;
            public bool big;
        }

        /// <summary>
        /// kind runs 0 to 3 across FoodSales. spot names the new shop spot and beside names the
        /// stock it joins. stock tests a stock name, and on decides whether the sale is active.
        /// </summary>
        private struct FoodSale
        {
            public int kind;
            public string spot, beside;
            public Func<string, bool> stock;
            public Func<bool> on;
        }

        /// <summary>
        /// beside picks the spawners, given their port region, that get this extra good. count is
        /// how many are added, and only the three cask rules set floor.
        /// </summary>
        private struct MoreSale
        {
            public string spot, what;
            public int count;
            public Func<ShopItemSpawner, PortRegion, bool> beside;
            public Func<GameObject> template;
            public bool floor;
        }

        /// <summary>
        /// Coordinates are world-space and tied to each port's scenery. At Fort Aestrin and Dragon
        /// Cliffs, every taken spot reappears as the like of the pan, bowl or sheet put, and Gold
        /// Rock's one taken spot is the bowl's like. At the fort the moved spots 48 to 45 sit 0.33
        /// apart in x at z 43.45. The pork puts reuse those x values at z 44.05, the beef puts
        /// continue the same 0.33 step in two rows, and the casks stand lower at y 2.1, 0.75 apart.
        /// </summary>
        private static readonly Layout[] Layouts =
        {
            new Layout { shop = "(fort)", name = "Fort Aestrin",
                take = new[] { "shop item (256)", "shop item (255)", "shop item (260)", "shop item (131)" },
                move = new[]
                {
                    new FixedMove { spot = "shop item (42)", x = -99.291f, z = 43.896f, table = true },
                    new FixedMove { spot = "shop item (40)", x = -99.042f, z = 43.795f, table = true },
                    new FixedMove { spot = "shop item (41)", x = -98.808f, z = 43.923f, table = true },
                    new FixedMove { spot = "shop item (43)", x = -98.567f, z = 43.772f, table = true },
                    new FixedMove { spot = "shop item (44)", x = -98.313f, z = 43.884f, table = true },
                    new FixedMove { spot = "shop item (35)", x = -98f, z = 43.45f, table = true },
                    new FixedMove { spot = "shop item (36)", x = -97.7f, z = 43.45f, table = true },
                    new FixedMove { spot = "shop item (38)", x = -97.4f, z = 43.45f, table = true },
                    new FixedMove { spot = "shop item (39)", x = -97.85f, z = 44.05f, table = true },
                    new FixedMove { spot = "shop item (48)", x = -95.45f, z = 43.45f, table = true },
                    new FixedMove { spot = "shop item (47)", x = -95.12f, z = 43.45f, table = true },
                    new FixedMove { spot = "shop item (46)", x = -94.79f, z = 43.45f, table = true },
                    new FixedMove { spot = "shop item (45)", x = -94.46f, z = 43.45f, table = true },
                    new FixedMove { spot = "shop item (37)", x = -95.45f, z = 44.05f, table = true }
                },
                put = new[]
                {
                    new FixedPut { what = "pan", like = "shop item (256)", x = -23.922f, y = 2.987f, z = 65.723f, yaw = 116.1f },
                    new FixedPut { what = "bowl", like = "shop item (255)", x = -24.291f, y = 2.9336f, z = 65.3755f, yaw = -153.9f },
                    new FixedPut { what = "sheet", like = "shop item (260)", x = -25.372f, y = 3.101f, z = 65.234f, yaw = -153.9f },
                    new FixedPut { what = "coop", like = "shop item (91)", x = -12.769f, y = 1.95f, z = 47.556f, yaw = 205.8f },
                    new FixedPut { what = "jar", like = "shop item (215)", x = -21.107f, y = 2.93f, z = 64.107f, yaw = 89.2f },
                    new FixedPut { what = "lamb", like = "shop item (37)", x = -97.55f, y = 3.055f, z = 44.05f, yaw = 90f },
                    new FixedPut { what = "beef", like = "shop item (37)", x = -96.85f, y = 3.055f, z = 43.45f, yaw = 90f },
                    new FixedPut { what = "beef", like = "shop item (37)", x = -96.85f, y = 3.055f, z = 44.05f, yaw = 90f },
                    new FixedPut { what = "beef", like = "shop item (37)", x = -96.52f, y = 3.055f, z = 43.45f, yaw = 90f },
                    new FixedPut { what = "beef", like = "shop item (37)", x = -96.52f, y = 3.055f, z = 44.05f, yaw = 90f },
                    new FixedPut { what = "beef", like = "shop item (37)", x = -96.19f, y = 3.055f, z = 43.45f, yaw = 90f },
                    new FixedPut { what = "beef", like = "shop item (37)", x = -96.19f, y = 3.055f, z = 44.05f, yaw = 90f },
                    new FixedPut { what = "beef", like = "shop item (37)", x = -95.86f, y = 3.055f, z = 43.45f, yaw = 90f },
                    new FixedPut { what = "beef", like = "shop item (37)", x = -95.86f, y = 3.055f, z = 44.05f, yaw = 90f },
                    new FixedPut { what = "pork", like = "shop item (37)", x = -95.12f, y = 3.055f, z = 44.05f, yaw = 90f },
                    new FixedPut { what = "pork", like = "shop item (37)", x = -94.79f, y = 3.055f, z = 44.05f, yaw = 90f },
                    new FixedPut { what = "pork", like = "shop item (37)", x = -94.46f, y = 3.055f, z = 44.05f, yaw = 90f },
                    new FixedPut { what = "porkcask", like = "shop item (37)", x = -95.9f, y = 2.1f, z = 45f, yaw = 0f },
                    new FixedPut { what = "beefcask", like = "shop item (37)", x = -96.65f, y = 2.1f, z = 45f, yaw = 0f },
                    new FixedPut { what = "emptycask", like = "shop item (37)", x = -97.4f, y = 2.1f, z = 45f, yaw = 0f }
                }
            },
            new Layout { shop = "(dragon cliffs)", name = "Dragon Cliffs",
                take = new[] { "shop item spawner (221)", "shop item spawner (77)", "shop item spawner (228)", "shop item spawner (214)" },
                move = new FixedMove[0],
                put = new[]
                {
                    new FixedPut { what = "pan", like = "shop item spawner (228)", x = -84.36f, y = 4.423f, z = -549.105f, yaw = 59.9f },
                    new FixedPut { what = "sheet", like = "shop item spawner (221)", x = -83.8746f, y = 4.321f, z = -549.4952f, yaw = -134.7f },
                    new FixedPut { what = "bowl", like = "shop item spawner (77)", x = -84.087f, y = 4.2575f, z = -549.252f, yaw = -159.7f },
                    new FixedPut { what = "jar", like = "shop item spawner (216)", x = -84.838f, y = 4.48f, z = -547.838f, yaw = -135f }
                }
            },
            new Layout { shop = "(gold rock)", name = "Gold Rock",
                take = new[] { "shop item (156)" },
                move = new[]
                {
                    new FixedMove { spot = "shop item (202)", x = 1528.323f, z = -396.463f },
                    new FixedMove { spot = "shop item (204)", x = 1529.197f, z = -395.796f },
                    new FixedMove { spot = "shop item (203)", x = 1530.072f, z = -395.128f },
                    new FixedMove { spot = "shop item (205)", x = 1530.946f, z = -394.46f }
                },
                put = new[]
                {
                    new FixedPut { what = "pan", like = "shop item (205)", x = 1527.295f, y = 7.43f, z = -394.73f, yaw = 143.1f },
                    new FixedPut { what = "sheet", like = "shop item (204)", x = 1527.935f, y = 7.19f, z = -395.57f, yaw = -36.9f },
                    new FixedPut { what = "bowl", like = "shop item (156)", x = 1538f, y = 7.299f, z = -382.951f, yaw = 0f },
                    new FixedPut { what = "coop", like = "shop item (20)", x = 1550.558f, y = 7.07f, z = -424.28f, yaw = -214.2f },
                    new FixedPut { what = "jar", like = "shop item (208)", x = 1529.116f, y = 7.34f, z = -394.163f, yaw = -114.2f }
                }
            },
            new Layout { shop = "(mount malefic)", name = "Mount Malefic",
                take = new string[0], move = new FixedMove[0],
                put = new[] { new FixedPut { what = "coop", like = "shop item (3)", x = -435.333f, y = 2.18f, z = 318.937f, yaw = 229.3f } }
            },
            new Layout { shop = "island 20 a (oasis)", name = "Al'Ankh's Oasis",
                take = new string[0], move = new FixedMove[0],
                put = new[] { new FixedPut { what = "coop", like = "shop item (13)", x = 107.29f, y = 11.84f, z = -68.851f, yaw = 90f } }
            },
            new Layout { shop = "(chronos)", name = "Chronos",
                take = new string[0], move = new FixedMove[0],
                put = new[] { new FixedPut { what = "jar", like = "shop item (125)", x = 552.639f, y = 7.58f, z = 441.539f, yaw = -90.1f } }
            },
            new Layout { shop = "island 41 scenery", name = "island 41",
                take = new string[0], move = new FixedMove[0],
                put = new[] { new FixedPut { what = "jar", like = "shop item (22)", x = 36.083f, y = 26.62f, z = 2.803f, yaw = -28.5f } }
            }
        };

        private static readonly string[] BowlPiece = { "bowl_wood", "bowl_metal", "bowl_porcelain" };
        internal static readonly string[] BowlName = { "wooden bowl", "metal bowl", "porcelain bowl" };

        /// <summary>
        /// Each character maps to seven rows of five columns, top row first, where '#' marks a
        /// filled cell and '.' an empty one.
        /// </summary>
        private static readonly Dictionary<char, string[]> Glyphs = new Dictionary<char, string[]>
        {
            { 'O', new[] { ".###.", "#...#", "#...#", "#...#", "#...#", "#...#", ".###." } },
            { 'A', new[] { ".###.", "#...#", "#...#", "#####", "#...#", "#...#", "#...#" } },
            { 'T', new[] { "#####", "..#..", "..#..", "..#..", "..#..", "..#..", "..#.." } },
            { 'S', new[] { ".####", "#....", "#....", ".###.", "....#", "....#", "####." } },
            { 'F', new[] { "#####", "#....", "#....", "####.", "#....", "#....", "#...." } },
            { 'L', new[] { "#....", "#....", "#....", "#....", "#....", "#....", "#####" } },
            { 'U', new[] { "#...#", "#...#", "#...#", "#...#", "#...#", "#...#", ".###." } },
            { 'R', new[] { "####.", "#...#", "#...#", "####.", "#.#..", "#..#.", "#...#" } },
            { 'I', new[] { "#####", "..#..", "..#..", "..#..", "..#..", "..#..", "#####" } },
            { 'C', new[] { ".####", "#....", "#....", "#....", "#....", "#....", ".####" } },
            { 'E', new[] { "#####", "#....", "#....", "####.", "#....", "#....", "#####" } },
        };
        private static int _potValue = 120;
        private static float _shopWindowUntil = -1f;
        private static bool[] _inRange = new bool[0];
        /// <summary>
        /// Templates are wrapped in lambdas because SheetTemplate has no initializer and is still
        /// null when this table is built; reading it on call sees its later value. Beef follows the
        /// port region: Emerald needs pork stock, Al'Ankh needs lamb, and any other region takes
        /// either, so an Aestrin lamb spot gets four beef. The two filled casks appear only in
        /// Aestrin ports, while the empty cask ignores region.
        /// </summary>
        private static readonly MoreSale[] MoreSales =
        {
            new MoreSale { spot = SheetSpot, what = "sheet", count = 1,
                beside = (s, r) => r != PortRegion.emerald && (Ix(s, SmallPot) || Ix(s, BigPot)),
                template = () => SheetTemplate },
            new MoreSale { spot = BeefSpot, what = "beef", count = 4,
                beside = (s, r) => Food(s) && (r == PortRegion.emerald ? StockName(s).Contains("pork")
                    : r == PortRegion.alankh ? StockName(s).Contains("lamb")
                    : StockName(s).Contains("pork") || StockName(s).Contains("lamb")),
                template = () => VFoods.Template(VFoods.Beef) },
            new MoreSale { spot = PorkCaskSpot, what = "porkcask", count = 1,
                beside = (s, r) => r == PortRegion.medi && Food(s) && StockName(s).Contains("pork"),
                template = () => SaltMeat.PorkCask, floor = true },
            new MoreSale { spot = BeefCaskSpot, what = "beefcask", count = 1,
                beside = (s, r) => r == PortRegion.medi && Food(s) && (StockName(s).Contains("pork") || StockName(s).Contains("lamb")),
                template = () => SaltMeat.BeefCask, floor = true },
            new MoreSale { spot = EmptyCaskSpot, what = "emptycask", count = 1,
                beside = (s, r) => Ix(s, 800) || StockName(s).Contains("empty crate"),
                template = () => SaltMeat.EmptyCask, floor = true }
        };

        /// <summary>
        /// Names are matched as substrings, except buns: "bun" or "bun loaf" match, but "bunting"
        /// does not, because only the exact word or a "bun " prefix counts. Since on reads
        /// ConfigEntry.Value on every call, changing a switch takes effect at the next check.
        /// </summary>
        private static readonly FoodSale[] FoodSales =
        {
            new FoodSale { kind = 0, spot = "cabbage (shop spot)", beside = "carrots", stock = n => n.Contains("carrot"), on = () => SellGreens.Value },
            new FoodSale { kind = 1, spot = "peas (shop spot)", beside = "carrots", stock = n => n.Contains("carrot"), on = () => SellGreens.Value },
            new FoodSale { kind = 2, spot = "lime (shop spot)", beside = "oranges", stock = n => n.Contains("orange"), on = () => SellLimes.Value },
            new FoodSale { kind = 3, spot = "sea biscuit (shop spot)", beside = "bread", stock = n => n.Contains("bread") || n.Contains("baguette") || n == "bun" || n.StartsWith("bun "), on = () => SellBiscuits.Value }
        };
    }
}
