// Jobs F1-F4: salt meat casks, a crate of one food nailed shut, soaking salt meat, preserving jars and
// crates that keep their food.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Vittles.Tests
{
    /// <summary>
    /// Each test buys what it uses, drives the player with Hold, Use and Alt, moves time on by
    /// frames or by game hours, checks what is said or shown, and hands what it made to Game.Gone.
    /// </summary>
    public class PreservingTests
    {
        /// <summary>
        /// Prefab indices passed to Game.Buy, Game.PotOf and Game.Owned; items that only one test
        /// uses are written inline there instead.
        /// </summary>
        const int Hammer = 171, Knife = 170, SaltBarrel = 174, SmallPot = 156, MugWood = 100,
            Bread = 43, Apple = 53, Carrot = 50, Orange = 147, CrateOranges = 236, EmptyCrate = 800,
            Skillet = 32707, Bowl = 32708, Jar = 32719, PorkCask = 32720, BeefCask = 32721, Cabbage = 32744,
            CabbageWedge = 32748;

        // R pressed while looking at the target; the hammer, if held, drives its nail on the next frame.
        static void Alt(GoPointerButton target)
        {
            World.Player.PointAt(target);
            World.Player.PressAlt();
            Engine.Step();
            Engine.Step();
        }

        // The food cut with the knife; the pieces it gives.
        static List<ShipItemFood> Cut(ShipItemKnife knife, int food, int piece)
        {
            // The pieces owned before the cut are recorded so RemoveAll can drop any left over
            // from earlier; if two wedges already lie about and the cut makes four, six are found
            // and only the new four come back.
            List<ShipItemFood> before = Game.Owned(piece);
            Game.Hold(knife);
            Game.Use(Game.Buy<ShipItemFood>(food));
            Engine.Step();
            List<ShipItemFood> made = Game.Owned(piece);
            made.RemoveAll(before.Contains);
            return made;
        }

        // A cask bought and its head pried off with the hammer's R.
        static ShipItemCrate OpenedCask(int index, ShipItemHammer hammer)
        {
            var cask = Game.Buy<ShipItemCrate>(index);
            Game.Hold(hammer);
            Alt(cask);
            // One more frame after the Alt press, as in the first test, where the cask's pieces
            // are only read after an extra Engine.Step.
            Engine.Step();
            return cask;
        }

        // A piece taken out of an opened cask with an empty hand.
        static ShipItemFood TakeOut(ShipItemCrate crate)
        {
            // The hand is emptied first because with the hammer still held, Alt on the cask nails
            // its head back on instead of handing out a piece; the as cast gives null if the hand
            // ends up holding no food.
            World.Player.DropItem();
            Alt(crate);
            return World.Player.GetHeldItem() as ShipItemFood;
        }

        // A small pot of water set on the boat's lit stove.
        static ShipItemSoup PotOnTheStove()
        {
            ShipItemSoup pot = Game.PotOf(SmallPot);
            Game.Hold(pot);
            Game.Use(World.Stove);
            Assert.Null(World.Player.GetHeldItem());
            return pot;
        }

        [Fact]
        public void ACaskIsPriedOpenPackedSaltedAndNailedShutAgain()
        {
            var cask = Game.Buy<ShipItemCrate>(PorkCask);
            var hammer = Game.Buy<ShipItemHammer>(Hammer);
            Game.Hold(hammer);
            Assert.Equal("\n\n\n\nhold R: pry the head off", Game.Look(cask));
            Assert.Equal("You pry the head off the cask.", Game.Said(() => Alt(cask)));
            Engine.Step();
            Assert.Equal("cask of salt pork\n(24, open)", cask.lookText);
            List<ShipItem> pieces = cask.GetComponent<CrateInventory>().containedItems;
            Assert.Equal(24, pieces.Count);
            Assert.All(pieces, p => Assert.Equal((1f, 1f), (p.GetComponent<FoodState>().salted, p.GetComponent<FoodState>().dried)));

            Assert.Equal("\n\n\n\nhold R: nail the head back on", Game.Look(cask));
            Assert.Equal("You nail the head back on. Sealed, its meat keeps eighteen months.", Game.Said(() => Alt(cask)));
            Assert.Equal("cask of salt pork\n(24, sealed)", cask.lookText);

            // Eighteen months and more on, the packing clock has run out: a piece taken out has gone off.
            GameState.day += 541;
            // The day jump is undone in finally so a failing assertion does not leave the game
            // clock 541 days ahead for the tests that run after this one.
            try
            {
                Assert.Equal("You pry the head off the cask.", Game.Said(() => Alt(cask)));
                ShipItemFood piece = null;
                // The piece is captured inside the lambda, since Game.Said hands back only the
                // words said.
                Assert.Equal("That cask has gone off - it was packed over eighteen months ago.", Game.Said(() => piece = TakeOut(cask)));
                Assert.Equal(1f, piece.GetComponent<FoodState>().spoiled);
                Game.Gone(piece);
            }
            finally
            {
                GameState.day -= 541;
            }
            Game.Gone(cask, hammer);
        }

        [Fact]
        public void APieceTakenFromACaskOpenOverAMonthHasGoneOff()
        {
            var hammer = Game.Buy<ShipItemHammer>(Hammer);
            var cask = OpenedCask(BeefCask, hammer);
            ShipItemFood fresh = TakeOut(cask);
            Assert.Equal(0f, fresh.GetComponent<FoodState>().spoiled, 2);
            // Out of its cask a piece keeps ten days: good on the ninth, rotten after the tenth.
            World.Player.DropItem();
            // 9 × 24 = 216 hours is nine days out of the cask, still good; the 30 hours after
            // bring it to 246 hours, ten and a quarter days, past its ten days.
            Game.PassHours(9 * 24f);
            Assert.Equal("salted raw beef", Game.Look(fresh));
            Game.PassHours(30f);
            Assert.Equal("rotten raw beef", Game.Look(fresh));
            Game.Gone(fresh);

            // Another 31 × 24 = 744 hours makes about 41 days since the cask was opened, well over
            // the month it may stand open.
            Game.PassHours(31 * 24f);
            Game.Look(cask);
            // The count no longer includes the fresh piece, which was taken out and disposed of
            // above.
            Assert.Equal("cask of salt beef\n(23, open - gone off)", cask.lookText);
            ShipItemFood piece = null;
            Assert.Equal("That cask stood open over a month - its meat has gone off.", Game.Said(() => piece = TakeOut(cask)));
            Assert.Equal(1f, piece.GetComponent<FoodState>().spoiled);
            Game.Hold(hammer);
            // The hammer still nails a spoiled cask shut; only the words change to say its meat
            // has gone off.
            Assert.Equal("You nail the head back on - but it stood open too long: its meat has gone off.", Game.Said(() => Alt(cask)));
            Game.Gone(piece, cask, hammer);
        }

        [Fact]
        public void AnEmptyCaskIsSealedOnlyWithMeatInIt()
        {
            var hammer = Game.Buy<ShipItemHammer>(Hammer);
            var cask = Game.Buy<ShipItemCrate>(32722);
            Game.Hold(hammer);
            Assert.Equal("pack meat in it first", Game.Look(cask));
            // Here a plain Use with the hammer held, not Alt, tries to seal, and an empty cask is
            // refused.
            Assert.Equal("Pack meat into the cask first, then nail its head back on.", Game.Said(() => Game.Use(cask)));

            // A single piece held and used on the cask packs it, which is already enough for the
            // hammer to seal it, giving the count of 1 below.
            Game.Hold(Game.Buy<ShipItemFood>(41));
            Game.Use(cask);
            Game.Hold(hammer);
            Assert.Equal("You nail the head back on. Sealed, its meat keeps eighteen months.", Game.Said(() => Game.Use(cask)));
            Assert.Equal("cask of salt pork\n(1, sealed)", cask.lookText);
            Assert.Equal("That cask is sealed. Open it as before to take its pieces out.", Game.Said(() => Game.Use(cask)));
            Game.Gone(cask, hammer);
        }

        [Fact]
        public void AnOpenedCrateOfOneRawFoodIsNailedShutAndSellsAtEightyPercent()
        {
            var hammer = Game.Buy<ShipItemHammer>(Hammer);
            var crate = Game.Buy<ShipItemCrate>(CrateOranges);
            Game.Hold(hammer);
            // With the hammer held, Use opens this crate; after one frame the hint offers to nail
            // it shut.
            Game.Use(crate);
            Engine.Step();
            Assert.Equal("R: nail the crate shut", Game.Look(crate));
            Assert.Equal("You nail the crate shut: 12 oranges. Sealed, they keep twenty times as long.", Game.Said(() => Alt(crate)));
            crate.UpdateLookText();
            Assert.Equal("crate of oranges\n12 inside, sealed", crate.description);
            // Once sealed, the oranges are kept as a count (12 inside), so the CrateInventory
            // holds no items.
            Assert.Empty(crate.GetComponent<CrateInventory>().containedItems);
            // A value of 24 against a shop price of 19: 24 × 0.8 = 19.2, which comes to 19, the
            // eighty percent in the test's name.
            Assert.Equal(24, crate.value);
            Assert.Equal(19, UnityEngine.Object.FindObjectOfType<Shopkeeper>().GetPrice(crate));

            // Opened again, the oranges come back as they went in, spoiled a twentieth as fast.
            Game.PassHours(60f);
            Game.Use(crate);
            Engine.Step();
            Engine.Step();
            List<ShipItem> back = crate.GetComponent<CrateInventory>().containedItems;
            Assert.Equal(12, back.Count);
            // Sixty hours outside a crate spoil an orange by 0.15 to 0.25 (see the plain-crate
            // test below); a twentieth of that, about 0.0075 to 0.0125, lies inside the 0.005 to
            // 0.02 allowed here.
            Assert.All(back, o => Assert.InRange(o.GetComponent<FoodState>().spoiled, 0.005f, 0.02f));
            Game.Gone(crate, hammer);
        }

        [Fact]
        public void OnlyOneRawFoodIsNailedUpInACrate()
        {
            var hammer = Game.Buy<ShipItemHammer>(Hammer);
            var crate = Game.Buy<ShipItemCrate>(EmptyCrate);
            var orange = Game.Buy<ShipItemFood>(Orange);
            Game.Hold(Game.Buy<ShipItemFood>(Apple));
            Game.Use(crate);
            // A cooked orange, off the stove.
            Game.Hold(orange);
            // The orange spends 80 seconds of frames on the stove and is then picked back up, so
            // it goes into the crate cooked.
            Game.Use(World.Stove);
            Engine.Run(80f);
            Game.Hold(orange);
            Game.Use(crate);
            Game.Hold(hammer);
            Assert.Equal("A crate is nailed shut with one food in it, not a mix.", Game.Said(() => Alt(crate)));
            Assert.Equal("A crate is nailed shut with one food in it, not a mix.", Game.Look(crate));

            // After one piece is taken out and disposed of, the crate still holds cooked food, so
            // the hammer now meets that refusal instead of the mix refusal.
            Game.Gone(TakeOut(crate));
            Game.Hold(hammer);
            Assert.Equal("Cooked food is for eating, not nailing up.", Game.Said(() => Game.Use(crate)));
            Assert.Equal(0f, crate.amount);
            Game.Gone(crate, hammer);
        }

        [Fact]
        public void SaltPorkSoaksFreshInADayAndLeavesBrineNotFitToDrink()
        {
            var hammer = Game.Buy<ShipItemHammer>(Hammer);
            var cask = OpenedCask(PorkCask, hammer);
            ShipItemFood pork = TakeOut(cask);
            ShipItemSoup pot = Game.PotOf(SmallPot);
            Game.Hold(pork);
            Assert.EndsWith("is soaking. A day off the fire and it is fresh again.", Game.Said(() => Game.Use(pot)));
            Assert.Equal("pot of salt meat soaking\n1 piece", pot.description);

            // Twenty-five hours is just past the one day the soaking message names; both salted
            // and dried then read 0, so the pork counts as fresh.
            Assert.EndsWith("has soaked: it is fresh again. The water is brine.", Game.Said(() => Game.PassHours(25f)));
            FoodState state = pork.GetComponent<FoodState>();
            Assert.Equal((0f, 0f), (state.salted, state.dried));

            // An empty hand on the pot takes the piece out; the brine stays and is not drunk.
            World.Player.DropItem();
            Game.Use(pot);
            Engine.Step();
            Assert.Same(pork, World.Player.GetHeldItem());
            // The pot stays full at 10 / 10, now brine instead of water.
            Assert.Equal("pot of brine\n10 / 10", Game.Look(pot));
            Game.Hold(pot);
            // Use with no target while holding the pot is a drink; it is refused, and currentWater
            // staying at 10 shows none was taken.
            Assert.Equal("That is brine from soaking salt meat. Tip it out.", Game.Said(() => Game.Use(null)));
            Assert.Equal(10f, pot.currentWater);
            Game.Gone(pork, pot, cask, hammer);
        }

        [Fact]
        public void SaltBeefIsNotEatenRawAndSoaksTwoDays()
        {
            var hammer = Game.Buy<ShipItemHammer>(Hammer);
            var cask = OpenedCask(BeefCask, hammer);
            ShipItemFood beef = TakeOut(cask);
            float food = PlayerNeeds.food;
            Engine.Run(1.1f);
            Assert.Equal("Salt beef is hard as wood. Soak it first, or cook it.", Game.Said(() => Game.Use(null)));
            Assert.Same(beef, World.Player.GetHeldItem());
            Assert.Equal(food, PlayerNeeds.food);

            ShipItemSoup pot = Game.PotOf(SmallPot);
            Game.Hold(beef);
            Assert.EndsWith("is soaking. Two days off the fire and it is fresh again.", Game.Said(() => Game.Use(pot)));
            // At 30 hours, past one day but short of two, nothing is said and the beef is still
            // fully salted; 20 more make 50, past the 48 of two days.
            Assert.Equal("", Game.Said(() => Game.PassHours(30f)));
            Assert.Equal(1f, beef.GetComponent<FoodState>().salted);
            Assert.EndsWith("has soaked: it is fresh again. The water is brine.", Game.Said(() => Game.PassHours(20f)));
            Assert.Equal(0f, beef.GetComponent<FoodState>().salted);
            Game.Gone(beef, pot, cask, hammer);
        }

        [Fact]
        public void ASoakingPieceInAPotOnALitStoveBoilsIntoTheSoup()
        {
            var hammer = Game.Buy<ShipItemHammer>(Hammer);
            var cask = OpenedCask(PorkCask, hammer);
            ShipItemFood pork = TakeOut(cask);
            ShipItemSoup pot = PotOnTheStove();
            Game.Hold(pork);
            Assert.EndsWith("is soaking. A day off the fire and it is fresh again.", Game.Said(() => Game.Use(pot)));

            // The pot comes to the heat within half a minute; the next pass puts the piece in as food.
            Engine.Run(30f);
            // Unity's overloaded == makes a destroyed object compare equal to null, so this checks
            // the piece is gone; energy above 5 in the pot shows it went in as food.
            Assert.True(pork == null);
            Assert.True(pot.currentUncookedEnergy + pot.currentEnergy > 5f);
            Game.Gone(pot, cask, hammer);
        }

        [Fact]
        public void AJarIsFilledFromAPotSealedInBoilingWaterOpenedAndServed()
        {
            // The jar takes 3 units from this pot, and 7 are left, so the pot held 10.
            ShipItemSoup soup = Game.PotOf(SmallPot, Carrot, Apple);
            var jar = Game.Buy<ShipItemBottle>(Jar);
            Game.Hold(jar);
            Game.Use(soup);
            Assert.StartsWith("jar of soup\n3 / 3", Game.Look(jar));
            Assert.Equal(7f, soup.currentWater);

            ShipItemSoup bath = PotOnTheStove();
            Game.Hold(jar);
            // The bath has only just been set on the stove; after 50 seconds of frames it boils,
            // and the same Use then seals the jar.
            Assert.Equal("The water must be boiling to seal the jar - set the pot on a lit stove and let it boil.", Game.Said(() => Game.Use(bath)));
            Engine.Run(50f);
            Assert.Equal("The jar is sealed. It keeps twenty times as long.", Game.Said(() => Game.Use(bath)));
            Assert.StartsWith("jar of soup (sealed)\n3 / 3", Game.Look(jar));

            // The first sip only breaks the seal; the next is drunk.
            Assert.Equal("You break the seal.", Game.Said(() => Game.Use(null)));
            Assert.Equal(3f, jar.health);
            Engine.Run(1.5f);
            float food0 = PlayerNeeds.food;
            Game.Use(null);
            Assert.Equal(2f, jar.health);
            Assert.True(PlayerNeeds.food > food0);

            var bowl = Game.Buy<ShipItemBottle>(Bowl);
            Game.Hold(bowl);
            Game.Use(jar);
            // The bowl takes the jar's 2 remaining units, leaving an empty preserving jar.
            Assert.Equal((18f, 2f), (bowl.amount, bowl.health));
            Assert.Equal("preserving jar", Game.Look(jar));

            Game.Hold(jar);
            Game.Use(soup);
            var mug = Game.Buy<ShipItemBottle>(MugWood);
            Game.Hold(mug);
            Game.Use(jar);
            Assert.Equal(3f, mug.health);
            Assert.Equal(0f, jar.health);
            Game.Gone(soup, bath, jar, bowl, mug);
        }

        [Fact]
        public void AJarTakesOneDishFromAPanOrABowlAndIsEatenABiteAtATime()
        {
            var knife = Game.Buy<ShipItemKnife>(Knife);
            var pan = Game.Buy<ShipItemSoup>(Skillet);
            foreach (ShipItemFood slice in Cut(knife, Bread, 60))
            {
                Game.Hold(slice);
                Game.Use(pan);
            }
            var jar = Game.Buy<ShipItemBottle>(Jar);
            Game.Hold(jar);
            Game.Use(pan);
            Assert.StartsWith("jar of cold mix\n3 / 3", Game.Look(jar));

            // Use with no target eats one bite, taking the jar from 3 to 2.
            Game.Use(null);
            Assert.Equal(2f, jar.health);

            // A bowl of soup does not go into a jar holding another dish, but fills a jar of its own.
            ShipItemSoup soup = Game.PotOf(SmallPot, Carrot);
            var bowl = Game.Buy<ShipItemBottle>(Bowl);
            Game.Hold(bowl);
            Game.Use(soup);
            Game.Hold(jar);
            Assert.Equal("That jar holds another dish - one dish to a jar. To seal it, hold it and click a pot of plain boiling water.",
                Game.Said(() => Game.Use(bowl)));
            // A fresh, empty jar takes the same bowl, so the refusal above came from the first
            // jar's other dish.
            var second = Game.Buy<ShipItemBottle>(Jar);
            Game.Hold(second);
            Game.Use(bowl);
            Assert.StartsWith("jar of soup\n3 / 3", Game.Look(second));
            Game.Gone(knife, pan, jar, soup, bowl, second);
        }

        [Fact]
        public void SaltedCabbageSealedInAJarTurnsToSauerkrautAfterThreeDays()
        {
            var knife = Game.Buy<ShipItemKnife>(Knife);
            var salt = Game.Buy<ShipItemSalt>(SaltBarrel);
            var pot = Game.Buy<ShipItemSoup>(SmallPot);
            foreach (ShipItemFood wedge in Cut(knife, Cabbage, CabbageWedge))
            {
                Game.Hold(wedge);
                Game.Use(salt);
                Game.Use(pot);
            }
            var jar = Game.Buy<ShipItemBottle>(Jar);
            Game.Hold(jar);
            Game.Use(pot);
            ShipItemSoup bath = PotOnTheStove();
            // As in the jar test above, 50 seconds of frames bring the bath to the boil before the
            // jar is sealed in it; the jar is then dropped to wait.
            Engine.Run(50f);
            Game.Hold(jar);
            Game.Use(bath);
            World.Player.DropItem();
            // At 60 hours, short of three days, it is still cold mix; 14 more make 74, past 72,
            // and it reads as sauerkraut.
            Game.PassHours(60f);
            Assert.StartsWith("jar of cold mix (sealed)\n2 / 3", Game.Look(jar));
            Game.PassHours(14f);
            Assert.StartsWith("jar of sauerkraut (sealed)\n2 / 3", Game.Look(jar));
            // Its brine is drawn as a surface across the jar, over the cabbage.
            Vector3[] bits = jar.transform.Find("jar bits").GetComponent<MeshFilter>().sharedMesh.vertices;
            Assert.Contains(bits, v => v.x == 0f && v.z == 0f && v.y == bits.Max(u => u.y));
            Game.Gone(knife, salt, pot, jar, bath);
        }

        [Fact]
        public void APlainCratesFoodKeepsFiveTimesAsLongInIt()
        {
            var hammer = Game.Buy<ShipItemHammer>(Hammer);
            var crate = Game.Buy<ShipItemCrate>(CrateOranges);
            Game.Hold(hammer);
            Game.Use(crate);
            // The orange is taken by reference before TakeOut removes a piece, so the test follows
            // one orange the crate is meant to keep.
            ShipItem inCrate = crate.GetComponent<CrateInventory>().containedItems[1];
            ShipItemFood outside = TakeOut(crate);
            World.Player.DropItem();
            Engine.Run(2.5f);

            Game.PassHours(60f);
            float spoiledOut = outside.GetComponent<FoodState>().spoiled;
            Assert.InRange(spoiledOut, 0.15f, 0.25f);
            // Five times as long means a fifth of the spoiling, bounded by dividing by 5.5 and
            // 4.5; with 0.2 outside, the orange inside must lie between about 0.036 and 0.044.
            Assert.InRange(inCrate.GetComponent<FoodState>().spoiled, spoiledOut / 5.5f, spoiledOut / 4.5f);
            Game.Gone(outside, crate, hammer);
        }

        [Fact]
        public void AnOrangeIsBackInItsCrateWhenTheBoatsThingsLoadAgain()
        {
            var crate = Game.Buy<ShipItemCrate>(EmptyCrate);
            // The instance id is kept so the crate can be found again after the boat's items are
            // spawned anew below.
            int id = crate.GetComponent<SaveablePrefab>().instanceId;
            // Bought ashore, the orange is the world's; put in the crate on the boat, it goes where the crate goes.
            var orange = (ShipItemFood)World.Spawn(Orange, World.Fort.TransformPoint(new Vector3(-20f, 3f, 60f)));
            Game.Hold(orange);
            Game.Use(crate);

            BoatLocalItems boat = World.Boat.GetComponent<BoatLocalItems>();
            // Caching the boat's items and spawning them again is the reload the test's name
            // speaks of; 3.5 seconds of frames then pass.
            boat.CacheCurrentItems();
            boat.SpawnCachedItems();
            Engine.Run(3.5f);
            ShipItemCrate again = null;
            foreach (ShipItemCrate c in UnityEngine.Object.FindObjectsOfType<ShipItemCrate>())
            {
                if (c.GetComponent<SaveablePrefab>().instanceId == id)
                {
                    again = c;
                }
            }
            List<ShipItem> inside = again.GetComponent<CrateInventory>().containedItems;
            // A single item comes back, carrying the orange's prefab index, while the first orange
            // object is destroyed, which Unity's == reports as null.
            Assert.Single(inside);
            Assert.Equal(Orange, inside[0].GetComponent<SaveablePrefab>().prefabIndex);
            Assert.True(orange == null);
            Game.Gone(again);
        }
    }
}
