/*
 * Tests for the mill and the plug-in's dry goods, run through the Game helpers. Each test places
 * the player, puts an item in hand, presses use on a target and runs engine frames, then checks
 * the notes shown, item descriptions and which items exist. The world and the fort's mill outlast
 * each test, because the Game class starts the game once and tests run one at a time. Each test
 * therefore ends with the player back aboard and deletes the items it made. After every grind the
 * test runs 4.1 seconds, because a use while the stone still turns gets only "The mill is
 * turning."
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Vittles.Tests
{
    // Jobs E1-E4: the mills at their spots, grinding, sacks and spice bags, pouring and scooping dry goods.
    public class DryGoodsTests
    {
        // The game's items by save number.
        const int Bread = 43, CrateGrain = 25, CrateSaffron = 234, CrateRice = 235, CrateCoconuts = 238, WaterBottle = 111, SmallPot = 156;
        /// <summary>
        /// Save numbers of more items that the tests spawn with Game.Buy and Game.Filled.
        /// </summary>
        const int Sack = 32713, SpiceBag = 32716, WoodBowl = 32708, Skillet = 32707;

        /// <summary>
        /// Returns the fort mill's use button, or null when the "Vittles mill" child is absent, as
        /// it is after a removal.
        /// </summary>
        static MillButton FortMill()
        {
            // Reading Game.Log starts the game on first touch, so the fort exists before it is
            // searched.
            string started = Game.Log;
            Transform mill = World.Fort.Find("Vittles mill");
            return mill != null ? mill.GetComponentInChildren<MillButton>() : null;
        }

        // The player stands 2 m from the mill, looking at it.
        static MillButton GoToMill()
        {
            // Needs the fort mill to be standing; on a removed mill the next line throws.
            MillButton mill = FortMill();
            Vector3 at = mill.transform.position;
            // For a mill at (x, y, z), the player stands at (x, 3, z - 2), 2 m toward negative z,
            // and faces the mill.
            World.PlacePlayer(new Vector3(at.x, 3.0f, at.z - 2f), at);
            World.Player.PointAt(mill);
            return mill;
        }

        /// <summary>
        /// Drops what is held, stops pointing, then puts the player back at the deck start. Tests
        /// call it in finally so the next test starts aboard with an empty hand.
        /// </summary>
        static void BackAboard()
        {
            World.Player.DropItem();
            World.Player.PointAt(null);
            Game.Aboard();
        }

        // The sacks and bags that the action brings into the world.
        static List<SackItem> NewSacks(System.Action action)
        {
            // Snapshot taken before the action; the result is every SackItem found afterward that
            // was not in it. Crates are not SackItems, so the coconut crate is found through its
            // own snapshot.
            var before = new HashSet<SackItem>(Object.FindObjectsOfType<SackItem>());
            action();
            return Object.FindObjectsOfType<SackItem>().Where(s => !before.Contains(s)).ToList();
        }

        [Fact]
        public void AMillStandsAtABuiltInSpotOnceUpdateHasRun()
        {
            string log = Game.Log;
            // The mill goes up from the first Update's pass, after Awake has armed the plug-in.
            Assert.True(log.IndexOf("the mill stands at island 15 M (Fort) scenery") > log.IndexOf("Vittles 1.0.64: armed"));
            // localPosition is relative to the fort; precision 2 compares to two decimal places.
            Transform mill = World.Fort.Find("Vittles mill");
            Assert.Equal(6.02f, mill.localPosition.x, 2);
            Assert.Equal(68.34f, mill.localPosition.z, 2);
            Assert.NotNull(mill.GetComponentInChildren<MillButton>());

            // The player being near, its keeper sets three sacks beside it, and its tent keeps the rain out.
            Assert.Equal(3, mill.Cast<Transform>().Count(t => t.name.StartsWith("vittles mill sack")));
            Transform rainStop = mill.Find("tent/rain stop");
            ParticleSystem rain = Object.FindObjectOfType<Rain>().rains[0];
            // The tent's box must be collider 0 of the first rain system's trigger, with particles
            // inside killed, for the rain to stop there.
            Assert.Same(rainStop.GetComponent<BoxCollider>(), rain.trigger.GetCollider(0));
            Assert.Equal(ParticleSystemOverlapAction.Kill, rain.trigger.inside);
        }

        [Fact]
        public void E1_MillsStandAtTheirSpotsAndAreMarkedAndRemoved()
        {
            MillButton mill = FortMill();
            Assert.NotNull(mill);
            Assert.Equal("mill - hold a crate of grain and press use", mill.description);
            try
            {
                // Marked where the player stands: the fort's mill moves 2.5 m ahead of her.
                World.PlacePlayer(new Vector3(9f, 3.0f, 64f), new Vector3(9f, 4.6f, 70f));
                // Running 3.5 seconds spans one pass of the plug-in's three-second clock, which
                // reads the flag, moves the mill and clears the flag.
                string notes = Game.Said(() => { Mill.MarkNow.Value = true; Engine.Run(3.5f); });
                Assert.Contains("Mill marked here.", notes);
                Assert.False(Mill.MarkNow.Value);
                // Spots holds the spot name, a bar, then what is kept for it.
                Assert.StartsWith("island 15 M (Fort) scenery|", Mill.Spots.Value);
                MillButton moved = FortMill();
                Assert.NotNull(moved);
                Assert.InRange(Vector3.Distance(World.Fort.Find("Vittles mill").position, new Vector3(9f, 3.0f, 66.5f)), 0f, 0.1f);
                // A single button under the fort shows the mark moved the mill instead of adding a
                // second one.
                Assert.Single(World.Fort.GetComponentsInChildren<MillButton>());

                // Removed beside it: gone, and kept gone as a removed built-in spot.
                notes = Game.Said(() => { Mill.RemoveNow.Value = true; Engine.Run(7f); });
                Assert.Contains("Mill removed.", notes);
                // The built-in spot is now saved as removed, so it is not rebuilt.
                Assert.Equal("island 15 M (Fort) scenery|removed", Mill.Spots.Value);
                Assert.Null(FortMill());

                // With no mill near, it says so and keeps the spots.
                BackAboard();
                // From the deck no mill is within 6 m, so the request only gives a note and Spots
                // keeps its value.
                notes = Game.Said(() => { Mill.RemoveNow.Value = true; Engine.Step(); });
                Assert.Contains("No mill within 6 m.", notes);
                Assert.Equal("island 15 M (Fort) scenery|removed", Mill.Spots.Value);
            }
            finally
            {
                // Clearing Spots and running past two clock passes rebuilds the built-in mill,
                // checked after finally, so later tests can still find it.
                Mill.Spots.Value = "";
                BackAboard();
                Engine.Run(7f);
            }
            Assert.NotNull(FortMill());
        }

        [Fact]
        public void E2_GrainGoesToOatmealAndOatmealToFlour()
        {
            MillButton mill = GoToMill();
            try
            {
                ShipItemCrate grain = Game.Buy<ShipItemCrate>(CrateGrain);
                Game.Hold(grain);
                string notes = null;
                // Wrapping Said inside NewSacks captures both the notes and the sacks created by
                // one use.
                List<SackItem> made = NewSacks(() => notes = Game.Said(() => Game.Use(mill)));
                Assert.Contains("A sack of oatmeal.", notes);
                // Unity's == reports a destroyed object as null, so this shows the crate was used
                // up.
                Assert.True(grain == null);
                SackItem sack = Assert.Single(made);
                ShipItemBottle bottle = sack.GetComponent<ShipItemBottle>();
                // The description is refreshed before it is read. "50 / 50" shows the units held
                // out of the sack's capacity.
                bottle.UpdateLookText();
                Assert.Equal("sack of oatmeal\n50 / 50", bottle.description);

                // The same sack ground again, once the stone has stopped turning, is flour.
                Game.Hold(bottle);
                // A second use right after grinding is refused while the stone turns; the 4.1
                // second run lets it stop.
                Assert.Contains("The mill is turning.", Game.Said(() => Game.Use(mill)));
                Engine.Run(4.1f);
                Assert.Contains("The oatmeal is ground into flour.", Game.Said(() => Game.Use(mill)));
                Assert.Equal("sack of flour\n50 / 50", bottle.description);
                Engine.Run(4.1f);

                // Flour grinds no finer.
                Assert.Contains("That is flour already.", Game.Said(() => Game.Use(mill)));
                // The test item is deleted so later tests start without it.
                bottle.DestroyItem();
            }
            finally
            {
                BackAboard();
            }
        }

        [Fact]
        public void E2_RiceSpicesAndCoconutsGiveTheirOwnAndAnUnboughtCrateIsRefused()
        {
            MillButton mill = GoToMill();
            try
            {
                // An empty hand is told what the mill does.
                Assert.Contains("Hold a crate of grain and press use on the mill", Game.Said(() => Game.Use(mill)));

                // An unbought crate stays whole.
                ShipItemCrate rice = Game.Buy<ShipItemCrate>(CrateRice);
                // Clearing sold makes the crate count as unbought. It must survive the refusal,
                // and sold is set again so the grind that follows works.
                rice.sold = false;
                Game.Hold(rice);
                Assert.Contains("Buy it first.", Game.Said(() => Game.Use(mill)));
                Assert.False(rice == null);
                rice.sold = true;

                List<SackItem> made = NewSacks(() => Game.Use(mill));
                ShipItemBottle sack = Assert.Single(made).GetComponent<ShipItemBottle>();
                Assert.Equal("sack of rice\n50 / 50", sack.description);
                Engine.Run(4.1f);

                Game.Hold(Game.Buy<ShipItemCrate>(CrateSaffron));
                made = NewSacks(() => Game.Use(mill));
                // One saffron crate gives two spice bags, each with the bag flag set and holding
                // 10 of 10.
                Assert.Equal(2, made.Count);
                Assert.All(made, b => Assert.True(b.bag));
                Assert.All(made, b => Assert.Equal("bag of spices\n10 / 10", b.GetComponent<ShipItemBottle>().description));
                Engine.Run(4.1f);

                Game.Hold(Game.Buy<ShipItemCrate>(CrateCoconuts));
                var before = new HashSet<ShipItemCrate>(Object.FindObjectsOfType<ShipItemCrate>());
                Assert.Contains("A crate of coconuts to eat.", Game.Said(() => Game.Use(mill)));
                // Single throws unless exactly one new crate exists, so the coconuts come back as
                // one crate of 12, not as sacks.
                ShipItemCrate coconuts = Object.FindObjectsOfType<ShipItemCrate>().Single(c => !before.Contains(c));
                Assert.Equal("crate of coconuts", coconuts.name);
                Assert.Equal(12f, coconuts.amount);
                Engine.Run(4.1f);

                foreach (SackItem s in made) s.GetComponent<ShipItem>().DestroyItem();
                sack.DestroyItem();
                coconuts.DestroyItem();
            }
            finally
            {
                BackAboard();
            }
        }

        [Fact]
        public void E2_AnEmptySackByTheMillIsFilledAndWhatTheMillRefuses()
        {
            MillButton mill = GoToMill();
            try
            {
                // An empty sack held up is told to be set down by the mill; set down there, it is the one filled.
                ShipItemBottle empty = Game.Buy<ShipItemBottle>(Sack);
                Game.Hold(empty);
                Assert.Contains("Set the empty sack down by the mill", Game.Said(() => Game.Use(mill)));
                // The sack is moved 1.1 m along the mill's right side and dropped there. The next
                // grind then fills it and makes no new sack.
                empty.transform.position = mill.transform.position + mill.transform.right * 1.1f;
                World.Player.DropItem();
                Game.Hold(Game.Buy<ShipItemCrate>(CrateGrain));
                Assert.Empty(NewSacks(() => Game.Use(mill)));
                Assert.Equal("sack of oatmeal\n50 / 50", empty.description);
                Engine.Run(4.1f);

                // A crate opened, a crate of the mill's coconuts, cargo, a loaf and spices are refused.
                ShipItemCrate opened = Game.Buy<ShipItemCrate>(CrateGrain);
                ShipItem loaf = Game.Buy<ShipItem>(Bread);
                // A CrateInventory holding an item marks the crate as opened.
                opened.gameObject.AddComponent<CrateInventory>().containedItems.Add(loaf);
                Game.Hold(opened);
                Assert.Contains("That crate has been opened - the mill takes a whole crate.", Game.Said(() => Game.Use(mill)));
                ShipItemCrate coconuts = Game.Buy<ShipItemCrate>(CrateCoconuts);
                Game.Hold(coconuts);
                Game.Use(mill);
                // This works only if no other crate is named "crate of coconuts"; the earlier test
                // deletes its own.
                ShipItemCrate toEat = Object.FindObjectsOfType<ShipItemCrate>().Single(c => c.name == "crate of coconuts");
                Engine.Run(4.1f);
                Game.Hold(toEat);
                Assert.Contains("Those are ready to eat.", Game.Said(() => Game.Use(mill)));
                ShipItemCrate cargo = Game.Buy<ShipItemCrate>(CrateRice);
                // A nonzero missionIndex on Good marks the crate as delivery cargo.
                cargo.GetComponent<Good>().missionIndex = 3;
                Game.Hold(cargo);
                Assert.Contains("That is cargo for a delivery.", Game.Said(() => Game.Use(mill)));
                Game.Hold(loaf);
                Assert.Contains("by the crate", Game.Said(() => Game.Use(mill)));
                // Filled stores the content kind in amount and the units in health. The check
                // below shows the refused bag keeps its contents.
                ShipItemBottle spices = Game.Filled(SpiceBag, 22, 10f);
                Game.Hold(spices);
                Assert.Contains("That does not grind finer.", Game.Said(() => Game.Use(mill)));
                Assert.Equal(22f, spices.amount);
                World.Player.DropItem();
                // empty now holds oatmeal; every item made here is deleted, the oatmeal sack among
                // them.
                foreach (ShipItem it in new ShipItem[] { empty, opened, toEat, cargo, loaf, spices }) it.DestroyItem();
            }
            finally
            {
                BackAboard();
            }
        }

        [Fact]
        public void E3_ASacksLookAndShapeFollowWhatItHolds()
        {
            ShipItemBottle empty = Game.Buy<ShipItemBottle>(Sack);
            Assert.Equal("empty sack", empty.description);
            ShipItemBottle full = Game.Filled(Sack, 20, 50f);
            ShipItemBottle low = Game.Filled(Sack, 20, 22f);
            ShipItemSoup pot = Game.Buy<ShipItemSoup>(SmallPot);
            // Half a second lets the sacks take the shape that matches their level: 50 of 50 gets
            // Shapes[0] and 22 of 50 gets Shapes[1].
            Engine.Run(0.5f);
            Assert.Same(SackItem.Shapes[0], full.GetComponent<MeshFilter>().sharedMesh);
            Assert.Same(SackItem.Shapes[1], low.GetComponent<MeshFilter>().sharedMesh);

            // A pour of flour out of it leaves it low: the low shape, its heap of flour showing.
            Game.Hold(low);
            // One pour of five into the pot: 22 becomes 17, which gets Shapes[2] and shows the
            // heap.
            Game.Use(pot);
            World.Player.DropItem();
            Engine.Run(0.5f);
            low.UpdateLookText();
            Assert.Equal("sack of flour\n17 / 50", low.description);
            Assert.Same(SackItem.Shapes[2], low.GetComponent<MeshFilter>().sharedMesh);
            Assert.True(low.transform.Find("contents").gameObject.activeSelf);
            Assert.Same(SackItem.Shapes[0], full.GetComponent<MeshFilter>().sharedMesh);
            foreach (ShipItem it in new ShipItem[] { empty, full, low, pot }) it.DestroyItem();
        }

        [Fact]
        public void E3_ASackTakesDryGoodsOnlyABagSpicesOnlyAndNeitherIsDrunk()
        {
            ShipItemBottle sack = Game.Buy<ShipItemBottle>(Sack);
            ShipItemBottle bag = Game.Buy<ShipItemBottle>(SpiceBag);
            ShipItemBottle water = Game.Filled(WaterBottle, 1, 30f);
            // A mug, spawned by its save number.
            ShipItemBottle mug = Game.Buy<ShipItemBottle>(100);
            ShipItemBottle flour = Game.Filled(Sack, 20, 50f);
            ShipItemBottle spices = Game.Filled(SpiceBag, 22, 10f);

            Game.Hold(water);
            Game.Use(sack);
            Game.Hold(flour);
            Game.Use(bag);
            Game.Use(mug);
            Game.Hold(spices);
            Game.Use(sack);
            // Each pour above is a wrong pairing: water into a sack, flour into a bag or a mug,
            // spices into a sack. All three stay empty.
            Assert.Equal(0f, sack.health);
            Assert.Equal(0f, bag.health);
            Assert.Equal(0f, mug.health);

            // Flour into the empty sack, spices into the empty bag.
            Game.Hold(flour);
            Game.Use(sack);
            Assert.Equal("sack of flour\n50 / 50", sack.description);
            Game.Hold(spices);
            Game.Use(bag);
            Assert.Equal("bag of spices\n10 / 10", bag.description);

            // Held up to drink, a sack says what it is for and keeps what it holds.
            PlayerNeeds.instance.eatCooldown = 0f;
            Game.Hold(sack);
            float thirst = PlayerNeeds.water;
            // Use with nothing pointed at tries to drink the held item. Thirst and the sack's 50
            // units must stay as they were.
            Assert.Contains("Cook it first: pour it into a pot of water.", Game.Said(() => Game.Use(null)));
            Assert.Equal(50f, sack.health);
            Assert.Equal(thirst, PlayerNeeds.water);
            Engine.Run(1.1f);
            Game.Hold(bag);
            Assert.Contains("Spices go into a dish.", Game.Said(() => Game.Use(null)));
            World.Player.DropItem();
            // A destroyed item compares equal to null, so only items still present are deleted.
            foreach (ShipItem it in new ShipItem[] { sack, bag, water, mug, flour, spices }) if (it != null) it.DestroyItem();
        }

        [Fact]
        public void E4_FlourAndOatmealPourIntoPotsAndPansAndAreScoopedIntoBowls()
        {
            ShipItemBottle flour = Game.Filled(Sack, 20, 50f);
            ShipItemBottle oatmeal = Game.Filled(Sack, 19, 50f);
            ShipItemBottle water = Game.Filled(WaterBottle, 1, 30f);
            ShipItemSoup clean = Game.Buy<ShipItemSoup>(SmallPot);
            ShipItemSoup porridge = Game.Buy<ShipItemSoup>(SmallPot);
            ShipItemSoup skillet = Game.Buy<ShipItemSoup>(Skillet);
            ShipItemBottle bowl = Game.Buy<ShipItemBottle>(WoodBowl);

            // Flour into a clean pot: a pour of five.
            Game.Hold(flour);
            Game.Use(clean);
            // A pour into a pot takes five: 50 becomes 45.
            Assert.Equal(45f, flour.health);
            Assert.StartsWith("pot of flour\n5 - add water", clean.description);

            // Oatmeal needs water first; poured into water it cooks on the stove into porridge.
            Game.Hold(oatmeal);
            // Oatmeal poured into a dry pot is refused with a note.
            Assert.Contains("Water first, then the oatmeal.", Game.Said(() => Game.Use(porridge)));
            Game.Hold(water);
            Game.Use(porridge);
            Game.Hold(oatmeal);
            Game.Use(porridge);
            // Into water the oatmeal pour takes two, 50 down to 48, and makes a 10 of 10 pot at
            // 25% cooked.
            Assert.Equal(48f, oatmeal.health);
            Assert.Equal("pot of skillygalee\n10 / 10, 25% cooked", porridge.description);
            Game.Hold(porridge);
            Game.Use(World.Stove);
            // 200 seconds on the stove fully cook it, so the refreshed text loses its cooked
            // share.
            Engine.Run(200f);
            porridge.UpdateLookText();
            Assert.Equal("pot of skillygalee\n10 / 10", porridge.description);

            // A pour into the skillet goes into its mix.
            Game.Hold(flour);
            Game.Use(skillet);
            // The skillet takes three: 45 becomes 42, and its mix's Energy lands near 5.4.
            Assert.Equal(42f, flour.health);
            Assert.InRange(skillet.GetComponent<SkilletItem>().Energy, 5.39f, 5.41f);

            // A bowl scoops from the sack as much as it holds.
            Game.Hold(bowl);
            Game.Use(flour);
            // The bowl takes its full 3, so the sack drops from 42 to 39.
            Assert.Equal("bowl of flour\n3 / 3", bowl.description);
            Assert.Equal(39f, flour.health);
            World.Player.DropItem();
            foreach (ShipItem it in new ShipItem[] { flour, oatmeal, water, clean, porridge, skillet, bowl }) if (it != null) it.DestroyItem();
        }
    }
}
