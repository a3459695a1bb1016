// The shared foods and grog (Provisions), driven through the game: the item list, the knife, the pot.
using System.Collections.Generic;
using System.Linq;
using SailwindProvisions;
using UnityEngine;
using Xunit;

namespace Vittles.Tests
{
    /// <summary>
    /// Each test reads Game.Log first; the item tests destroy what they made and then step one
    /// frame, since Unity removes destroyed objects at the end of a frame.
    /// </summary>
    public class ProvisionsTests
    {
        /// <summary>
        /// Prefab indices for Game.Buy, except Rum, which Bottle writes into a bottle's amount as
        /// the liquid it holds.
        /// </summary>
        const int SmallPot = 156, Wine = 110, WaterBottle = 111, Knife = 170, Rum = 2;
        // The kind a cabbage is cut into.
        const int Wedge = 4;

        [Fact]
        public void ASaveNumberHeldByAnotherModIsLeftToIt()
        {
            string unused = Game.Log;
            PrefabsDirectory items = PrefabsDirectory.instance;
            // The peas template at 32745 is set aside and the apple template put in its slot, so
            // the game finds that save number already held.
            GameObject peas = items.directory[32745], apple = items.directory[53];
            items.directory[32745] = apple;
            try
            {
                // The game fills its item list again, and the plug-in's three-second keep pass runs.
                string log = Game.LogOf(() => { items.PopulateShipItems(); Engine.Run(3.5f); });
                Assert.Contains("save number 32745 is held by 'apple' - the sack of dried peas is not put there.", log);
                Assert.Same(apple, items.directory[32745]);
            }
            finally
            {
                // Restored in finally and the list filled again, so a failure leaves no apple at
                // 32745 for the other tests.
                items.directory[32745] = peas;
                items.PopulateShipItems();
            }
        }

        [Fact]
        public void ACabbageCutWithTheKnifeGivesWedgesThatFoodKindOfKnows()
        {
            string unused = Game.Log;
            ShipItem cabbage = Game.Buy<ShipItem>(32744);
            ShipItem knife = Game.Buy<ShipItem>(Knife);
            Game.Hold(knife);
            Game.Use(cabbage);
            Engine.Step();
            // Wedges are found by FoodKindOf, which is how the test shows the food kind knows
            // them; one cabbage gives four.
            List<ShipItemFood> wedges = Owned(Wedge);
            Assert.True(cabbage == null);
            Assert.Equal(4, wedges.Count);
            Assert.All(wedges, w => Assert.Equal("raw cabbage wedge", w.description));
            foreach (ShipItemFood w in wedges) w.DestroyItem();
            knife.DestroyItem();
            Engine.Step();
        }

        [Fact]
        public void RumThenLimeIntoAPotOfWaterMakeGrogThatTakesNoOtherDrink()
        {
            string unused = Game.Log;
            ShipItemSoup pot = Game.Buy<ShipItemSoup>(SmallPot);
            // 8 units of water with the rum read 10 below, so the rum adds 2.
            Pour(pot, 8f);
            ShipItemBottle rum = Bottle(Rum);
            Game.Hold(rum);
            Assert.Contains("Watered rum. Now 1 slice of lime makes it grog.", Game.NotesOf(() => Game.Use(pot)));
            Assert.Equal(10f, pot.currentWater, 3);

            ShipItem lime = Game.Buy<ShipItem>(32746);
            ShipItem knife = Game.Buy<ShipItem>(Knife);
            Game.Hold(knife);
            Game.Use(lime);
            Engine.Step();
            List<ShipItemFood> slices = Owned(Provisions.LimeSlice);
            Game.Hold(slices[0]);
            Assert.Contains("The pot is grog.", Game.NotesOf(() => Game.Use(pot)));

            // After the refusal, both the pot's 10 units and this bottle's 12 are unchanged, so
            // nothing was poured.
            ShipItemBottle wine = Bottle(4);
            Game.Hold(wine);
            string notes = Game.Said(() => Game.Use(pot));
            Assert.Contains("That pot holds grog: nothing else goes in.", notes);
            Assert.Equal(10f, pot.currentWater, 3);
            Assert.Equal(12f, wine.health, 3);

            // A sip: a vitamin and some of the rum's drink.
            float vitamins = PlayerNeeds.vitamins, alcohol = PlayerNeeds.alcohol;
            Game.Hold(pot);
            Game.Use(null);
            Assert.True(PlayerNeeds.vitamins >= vitamins + 1f);
            Assert.True(PlayerNeeds.alcohol > alcohol);
            // The needs are put back so this sip does not carry over into later tests.
            PlayerNeeds.vitamins = vitamins;
            PlayerNeeds.alcohol = alcohol;
            World.Player.DropItem();
            foreach (ShipItem it in new ShipItem[] { pot, rum, wine, knife }.Concat(Owned(Provisions.LimeSlice))) it.DestroyItem();
            Engine.Step();
        }

        [Fact]
        public void GrogWantsThePotThreeQuartersFullAndTheLimeCut()
        {
            string unused = Game.Log;
            ShipItemSoup pot = Game.Buy<ShipItemSoup>(SmallPot);
            // 5 units fall short of three-quarters of the small pot, which shows 10 / 10 when full
            // elsewhere; after 3 more, the 8 units pass and the rum goes in.
            Pour(pot, 5f);
            ShipItemBottle rum = Bottle(Rum);
            Game.Hold(rum);
            Assert.Contains("Fill the pot three-quarters with water first, then the rum.", Game.Said(() => Game.Use(pot)));
            Assert.Equal(5f, pot.currentWater, 3);
            Assert.Equal(12f, rum.health, 3);

            Pour(pot, 3f);
            Game.Hold(rum);
            Game.Use(pot);
            ShipItem lime = Game.Buy<ShipItem>(32746);
            Game.Hold(lime);
            Assert.Contains("Cut the lime first: a pot takes it by the slice.", Game.NotesOf(() => Game.Use(pot)));
            // The lime still exists: a whole one is refused, not used up.
            Assert.True(lime != null);
            World.Player.DropItem();
            foreach (ShipItem it in new ShipItem[] { pot, rum, lime }) it.DestroyItem();
            Engine.Step();
        }

        // The player's own pieces of a kind lying about.
        static List<ShipItemFood> Owned(int kind)
        {
            // Each food's kind comes from Provisions.FoodKindOf on its object, and the sold flag
            // narrows the list to the player's.
            return Object.FindObjectsOfType<ShipItemFood>().Where(f => f.sold && Provisions.FoodKindOf(f.gameObject) == kind).ToList();
        }

        // A bought bottle of a liquid (the game's rum comes in the same bottle as its wine).
        static ShipItemBottle Bottle(int liquid)
        {
            ShipItemBottle b = Game.Buy<ShipItemBottle>(Wine);
            // The wine bottle's amount is set to the liquid code and its look text rebuilt, so its
            // label matches what it now holds.
            b.amount = liquid;
            b.UpdateLookText();
            return b;
        }

        // Water poured into the pot from a bottle holding just that much.
        static void Pour(ShipItemSoup pot, float units)
        {
            ShipItemBottle water = Game.Buy<ShipItemBottle>(WaterBottle);
            // The bottle's health is its fill, so setting it to units makes exactly that much go
            // in; the bottle is then dropped and destroyed.
            water.health = units;
            Game.Hold(water);
            Game.Use(pot);
            World.Player.DropItem();
            water.DestroyItem();
        }
    }
}
