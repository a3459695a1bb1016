// Jobs C1-C6: a pot's label, its cooling off the fire, drink in a pot, soup in a mug, a cold mix
// in a dry pot, and the cook readout in a pan's look text.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace Vittles.Tests
{
    /// <summary>
    /// Shares its stove clearing with PanTests, and like it gets a new instance, and so a
    /// constructor run, for every test.
    /// </summary>
    public class PotTests
    {
        // The game is started, and the boat's stove is free for the test.
        public PotTests()
        {
            FreeTheStove();
        }

        // Whatever a failed test left on the boat's stove goes.
        internal static void FreeTheStove()
        {
            string unused = Game.Log;
            // Any food on a place is destroyed, and the place's reference is set to null even when
            // it already was, so every place of the boat's stove ends empty.
            foreach (StoveCookTrigger place in World.Stove.slots)
            {
                if (place.currentFood != null) place.currentFood.GetComponent<ShipItem>().DestroyItem();
                place.currentFood = null;
            }
        }

        static void Sip(ShipItem held)
        {
            // Taking the container and using it on nothing drinks or eats one portion, seen in the
            // tests as the count in the look text dropping by one.
            Game.Take(held);
            Game.Use(null);
        }

        /// <summary>
        /// The pot's heat as its CookableFood reports it.
        /// </summary>
        static float Heat(ShipItemSoup pot) => pot.GetComponent<CookableFood>().GetCurrentHeat();

        // The game's tuna, and the shared foods' sack of dried peas and lime, by their save numbers.
        const int Tuna = 47, Peas = 32745, Lime = 32746, Crumbs = 32751;

        [Fact]
        public void APotsLabelNamesItsDishWaterAndHowCookedItIs()
        {
            // Game.PotOf with only a pot gives a small pot full of water, 10 of 10.
            ShipItemSoup pot = Game.PotOf(Kitchen.SmallPot);
            Assert.Equal("pot of water\n10 / 10", Game.Look(pot));
            Game.Hold(Game.Buy<ShipItemFood>(Kitchen.Pork));
            Game.Use(pot);
            foreach (ShipItemFood pile in Kitchen.Cut(Game.Buy<ShipItemFood>(Peas)).Take(2))
            {
                Game.Hold(pile);
                Game.Use(pot);
            }
            string raw = Game.Look(pot);
            // Before cooking, the label already names the dish and carries a comma and more after
            // the count.
            Assert.StartsWith("pot of pease soup\n10 / 10, ", raw);
            Game.Take(pot);
            Game.Use(World.Stove);
            Engine.Run(120f, 0.25f);
            string cooking = Game.Look(pot);
            // After 120 seconds on the stove, a whole-number percentage cooked follows the count,
            // and the text differs from the raw one.
            Assert.Matches(@"^pot of pease soup\n10 / 10, \d+% cooked$", cooking);
            Assert.NotEqual(raw, cooking);
            pot.DestroyItem();
            // A lamb chop is the lamb of a lobscouse, as pork is.
            ShipItemSoup lamb = Game.PotOf(Kitchen.BigPot, Kitchen.LambChop, Crumbs, Crumbs, Crumbs, Kitchen.Potato, Kitchen.Carrot);
            Assert.StartsWith("pot of lobscouse\n", Game.Look(lamb));
            lamb.DestroyItem();
        }

        [Fact]
        public void APotOffTheFireStopsSteamingInTheSetMinutes()
        {
            // The cooling time is set to 2 minutes for this test and set back to the saved value
            // at its end.
            float was = Cooling.Minutes.Value;
            Cooling.Minutes.Value = 2f;
            ShipItemSoup pot = Game.PotOf(Kitchen.SmallPot);
            Game.Take(pot);
            Game.Use(World.Stove);
            Engine.Run(100f, 0.25f);
            Assert.Equal(2f, Heat(pot));
            ParticleSystem steam = pot.GetComponent<ParticleSystem>();
            Game.Take(pot);
            World.Player.DropItem();
            // The pot still steams 105 seconds after coming off the fire and has stopped by 135,
            // so the two checks bracket the set two minutes.
            Engine.Run(105f, 0.25f);
            Assert.True(steam.emission.enabled);
            Engine.Run(30f, 0.25f);
            Assert.False(steam.emission.enabled);
            Cooling.Minutes.Value = was;
            pot.DestroyItem();
        }

        [Fact]
        public void WineInAPotIsDrunkWithItsOwnThirstAndSpirit()
        {
            ShipItemSoup pot = Game.Buy<ShipItemSoup>(Kitchen.SmallPot);
            ShipItemBottle wine = Game.Buy<ShipItemBottle>(Kitchen.Wine);
            Game.Hold(wine);
            // The empty pot takes 10 of the bottle's 12, leaving 2.
            Assert.Equal("You pour 10 of wine into the pot (10 / 10).", Game.NotesOf(() => Game.Use(pot)));
            Assert.StartsWith("wine of wine\n2 / 12", Game.Look(wine));
            Assert.Equal("pot of wine\n10 / 10", Game.Look(pot));
            float water = PlayerNeeds.water, spirit = PlayerNeeds.alcohol;
            Sip(pot);
            // One sip gives wine's own hydration and alcohol as Liquids reports them, and the pot
            // falls from 10 to 9.
            Assert.Equal(Liquids.GetLiquidHydration(Kitchen.LiquidWine), PlayerNeeds.water - water, 3);
            Assert.Equal(Liquids.GetLiquidAlcohol(Kitchen.LiquidWine), PlayerNeeds.alcohol - spirit, 3);
            Assert.Equal("pot of wine\n9 / 10", Game.Look(pot));
            pot.DestroyItem();
            wine.DestroyItem();
        }

        [Fact]
        public void WineJoinsTheWaterOfAPotOnlyWhereThereIsRoom()
        {
            ShipItemSoup pot = Game.PotOf(Kitchen.SmallPot);
            ShipItemBottle wine = Game.Buy<ShipItemBottle>(Kitchen.Wine);
            Game.Hold(wine);
            // A pot already full of water refuses the wine.
            Assert.Equal("The pot is full.", Game.NotesOf(() => Game.Use(pot)));
            // Two sips leave 8 of water, so 2 of wine fit when the pot is held to the bottle.
            Sip(pot);
            Sip(pot);
            // The pot held to the bottle takes what fits.
            Game.Take(pot);
            Assert.Equal("You pour 2 of wine into the pot (10 / 10).", Game.NotesOf(() => Game.Use(wine)));
            Assert.Equal("pot of water and wine\n10 / 10", Game.Look(pot));
            // A fifth of every sip is wine: a little spirit, and less thirst quenched than water.
            float water = PlayerNeeds.water, spirit = PlayerNeeds.alcohol;
            Sip(pot);
            // The pot holds 2 of wine in 10, the 0.2 that scales wine's alcohol here.
            Assert.Equal(0.2f * Liquids.GetLiquidAlcohol(Kitchen.LiquidWine), PlayerNeeds.alcohol - spirit, 3);
            Assert.True(PlayerNeeds.water - water < Liquids.GetLiquidHydration(Kitchen.LiquidWater));
            pot.DestroyItem();
            wine.DestroyItem();
        }

        [Fact]
        public void AMugOfSoupIsSippedAndKeepsHotLongerThanABowl()
        {
            ShipItemSoup pot = Game.PotOf(Kitchen.BigPot);
            Game.Hold(Game.Buy<ShipItemFood>(Kitchen.Carrot));
            Game.Use(pot);
            Game.Take(pot);
            Game.Use(World.Stove);
            Engine.Run(60f, 0.25f);
            ShipItemBottle mug = Game.Buy<ShipItemBottle>(Kitchen.MugWood);
            ShipItemBottle bowl = Game.Buy<ShipItemBottle>(VittlesPlugin.MetalBowlIndex);
            Game.Hold(mug);
            Game.Use(pot);
            Game.Hold(bowl);
            Game.Use(pot);
            // The mug and the bowl take 3 each, so the big pot's 30 falls to 24.
            Assert.Equal("wooden mug of hot soup\n3 / 3", Game.Look(mug));
            Assert.Equal("bowl of hot soup\n3 / 3", Game.Look(bowl));
            Assert.Equal("pot of soup\n24 / 30", Game.Look(pot));
            float food = PlayerNeeds.food;
            Sip(mug);
            Assert.True(PlayerNeeds.food > food);
            Assert.Equal("wooden mug of hot soup\n2 / 3", Game.Look(mug));
            World.Player.DropItem();
            // After 180 seconds set down, the bowl reads cold while the mug, already sipped once,
            // still reads hot.
            Engine.Run(180f, 0.25f);
            Assert.Equal("bowl of cold soup\n3 / 3", Game.Look(bowl));
            Assert.Equal("wooden mug of hot soup\n2 / 3", Game.Look(mug));
            foreach (ShipItem item in new ShipItem[] { pot, mug, bowl }) item.DestroyItem();
        }

        [Fact]
        public void SlicesInADryPotMakeAColdMixThatIsTippedOut()
        {
            ShipItemSoup pot = Game.Buy<ShipItemSoup>(Kitchen.SmallPot);
            foreach (ShipItemFood slice in Kitchen.Cut(Game.Buy<ShipItemFood>(Kitchen.Bread)))
            {
                Game.Hold(slice);
                Game.Use(pot);
            }
            Engine.Run(1f);
            // The loaf's four slices of 5 give 20. A dry small pot holds a mix up to 60, six times
            // its 10 of water.
            Assert.Equal("pot of cold mix\n20 / 60", Game.Look(pot));
            Assert.True(pot.transform.Find("cold mix").childCount > 0);
            Game.Take(pot);
            World.Player.HoldAlt(true);
            // Holding the key for 1.5 seconds tips the pot out with this one note and no warning
            // first.
            Assert.Equal("You tip the cold mix out of the pot.", Game.NotesOf(() => Engine.Run(1.5f)));
            World.Player.HoldAlt(false);
            Engine.Step();
            // The label returns to the item name, and the drawn "cold mix" child is removed
            // altogether.
            Assert.Equal("small pot", Game.Look(pot));
            Assert.Null(pot.transform.Find("cold mix"));
            pot.DestroyItem();
        }

        [Fact]
        public void AColdMixTakesNoMoreThanSixTimesThePotAndWarmsOnTheFire()
        {
            ShipItemSoup pot = Game.Buy<ShipItemSoup>(Kitchen.SmallPot);
            List<ShipItemFood> slices = new List<ShipItemFood>();
            // Four loaves are cut, sixteen slices in all.
            for (int i = 0; i < 4; i++) slices.AddRange(Kitchen.Cut(Game.Buy<ShipItemFood>(Kitchen.Bread)));
            // Twelve slices of 5 fill a pot of 10 (60); the thirteenth is refused and stays in hand.
            string notes = Game.NotesOf(() =>
            {
                foreach (ShipItemFood slice in slices)
                {
                    Game.Hold(slice);
                    Game.Use(pot);
                }
            });
            // Four refusals, one for each slice past the twelfth.
            Assert.Equal("The pot is full.\nThe pot is full.\nThe pot is full.\nThe pot is full.", notes);
            Assert.Equal("pot of cold mix\n60 / 60", Game.Look(pot));
            Game.Take(pot);
            Game.Use(World.Stove);
            Engine.Run(30f, 0.25f);
            // 30 seconds on the stove turn the cold mix warm without changing its amount.
            Assert.Equal("pot of warm mix\n60 / 60", Game.Look(pot));
            // Four bowls take it all, ten bites of 6 at three to a bowl, warm from the fire.
            List<ShipItemBottle> bowls = new List<ShipItemBottle>();
            for (int i = 0; i < 4; i++)
            {
                bowls.Add(Game.Buy<ShipItemBottle>(VittlesPlugin.MetalBowlIndex));
                Game.Hold(bowls[i]);
                Game.Use(pot);
            }
            // Served from a warm mix, the bowls read stir-fry, and the last holds the one bite
            // left over.
            Assert.Equal(new[] { "3 / 3", "3 / 3", "3 / 3", "1 / 3" }.Select(n => "bowl of stir-fry\n" + n), bowls.Select(b => Game.Look(b)));
            Assert.Equal("small pot", Game.Look(pot));
            Game.Take(pot);
            World.Player.DropItem();
            // Slices that went into the pot may compare equal to null through Unity's object
            // equality, so only the refused ones still alive are destroyed.
            foreach (ShipItemFood slice in slices.Where(s => s != null)) slice.DestroyItem();
            pot.DestroyItem();
            bowls.ForEach(b => b.DestroyItem());
        }

        [Fact]
        public void FishAndLimeInADryPotMakeCevicheThatGoesOnCuringInABowl()
        {
            ShipItemSoup pot = Game.Buy<ShipItemSoup>(Kitchen.SmallPot);
            // The tuna is cut and only its first piece goes in, followed by every lime piece.
            List<ShipItemFood> tuna = Kitchen.Cut(Game.Buy<ShipItemFood>(Tuna));
            foreach (ShipItemFood slice in tuna.Take(1).Concat(Kitchen.Cut(Game.Buy<ShipItemFood>(Lime))))
            {
                Game.Hold(slice);
                Game.Use(pot);
            }
            ShipItemBottle bowl = Game.Buy<ShipItemBottle>(VittlesPlugin.MetalBowlIndex);
            Game.Hold(bowl);
            Game.Use(pot);
            World.Player.DropItem();
            // The lime cures the raw fish in an hour, in the bowl as in the pot.
            Assert.Equal("bowl of ceviche (curing 67%)\n3 / 3", Game.Look(bowl));
            Game.PassHours(0.15f);
            Assert.Equal("bowl of ceviche (curing 82%)\n3 / 3", Game.Look(bowl));
            Game.PassHours(1f);
            Assert.Equal("bowl of ceviche\n3 / 3", Game.Look(bowl));
            // The unused tuna pieces are cleaned up with the pot and the bowl.
            Game.Gone(tuna.Concat(new ShipItem[] { pot, bowl }).ToArray());
        }

        [Fact]
        public void APansLookTextCarriesTheCookReadoutItsSettingsAsk()
        {
            ShipItemSoup pan = Game.Buy<ShipItemSoup>(VittlesPlugin.SkilletIndex);
            foreach (ShipItemFood slice in Kitchen.Cut(Game.Buy<ShipItemFood>(Kitchen.Potato)))
            {
                Game.Hold(slice);
                Game.Use(pan);
            }
            // Off the fire only the freshness bar shows.
            string cold = Game.Look(pan);
            Assert.StartsWith("skillet of cold mix\n12 / 50<color=#2861FC>\n<size=3%>█", cold);
            Assert.DoesNotContain("%</b>", cold);
            Game.Take(pan);
            Game.Use(World.Stove);
            Engine.Run(20f, 0.25f);
            // On the fire, a bold whole-number percentage and a progress bar in their own colour
            // tag come before the freshness bar.
            Assert.Matches(@"^skillet of cold mix\n12 / 50<color=#CC7F00>\n<b>\d+%</b>\n<size=3%>█+░+</size></color><color=#2861FC>\n<size=3%>█+░*</size></color>$", Game.Look(pan));
            ConfigFile config = VittlesPlugin.Instance.Config;
            // Both readout settings are looked up in the plugin's config by section and key and
            // switched off.
            ConfigEntryBase percent = config[new ConfigDefinition("Cooking readout", "Show the cooking percentage")];
            ConfigEntryBase colour = config[new ConfigDefinition("Cooking readout", "Colour the readout")];
            percent.BoxedValue = false;
            colour.BoxedValue = false;
            // One second lets the look text be built again under the new settings.
            Engine.Run(1f);
            string plain = Game.Look(pan);
            Assert.DoesNotContain("%</b>", plain);
            Assert.DoesNotContain("<color", plain);
            // Without the percentage or the colour, the size-tagged bars remain.
            Assert.Contains("<size=3%>", plain);
            // Both settings are switched back on before the pan is dropped and destroyed.
            percent.BoxedValue = true;
            colour.BoxedValue = true;
            Game.Take(pan);
            World.Player.DropItem();
            pan.DestroyItem();
        }
    }

    // What the jobs of pots and pans share: cutting on the deck with one knife kept for it.
    internal static class Kitchen
    {
        // The game's items by their save numbers, and the liquids by theirs.
        internal const int LambChop = 40, Pork = 41, Bread = 43, Potato = 49, Carrot = 50, MugWood = 100, Wine = 110, SmallPot = 156,
            BigPot = 157, Knife = 170, LampHook = 173, SaltBarrel = 174;
        /// <summary>
        /// The liquid numbers as Liquids takes them for hydration and alcohol.
        /// </summary>
        internal const float LiquidWater = 1f, LiquidWine = 4f;

        /// <summary>
        /// One knife serves all cuts; it is bought on the first cut and kept in this static field
        /// across tests.
        /// </summary>
        static ShipItemKnife _knife;

        // The knife cuts the food where it lies; the pieces it makes.
        internal static List<ShipItemFood> Cut(ShipItemFood whole)
        {
            if (_knife == null) _knife = Game.Buy<ShipItemKnife>(Kitchen.Knife);
            // Every food in the scene is recorded before the cut, so the result is only the pieces
            // that appear after it.
            HashSet<ShipItemFood> before = new HashSet<ShipItemFood>(Object.FindObjectsOfType<ShipItemFood>());
            Game.Hold(_knife);
            Game.Use(whole);
            // The knife is dropped, leaving the hand empty for the caller's next Hold.
            World.Player.DropItem();
            // Pieces are found by comparing against the earlier set, so a whole that still exists
            // after cutting was already in that set and is not returned.
            return Object.FindObjectsOfType<ShipItemFood>().Where(f => !before.Contains(f)).ToList();
        }
    }
}
