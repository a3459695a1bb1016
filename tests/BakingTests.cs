/*
 * Drives the plug-in's dough, rice and oven baking through the test game's player and engine:
 * items are bought, held and used on each other, engine time is run, and look texts or said notes
 * are checked at each stage. DoughPot builds the common starting point, a small pot of dough, and
 * TakeOut and Foods read back what a use produced. The rice and baking tests set the configured
 * cook or bake minutes to one and restore the old value in finally, where they also destroy every
 * item they made, so later tests find the settings and world as before.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Vittles.Tests
{
    // Jobs E5-E7: dough, rice, and baking in the stove mod's oven.
    public class BakingTests
    {
        // The game's items and the plug-in's, by save number.
        const int Bread = 43, WaterBottle = 111, SmallPot = 156, Knife = 170;
        const int Skillet = 32707, BakingSheet = 32712, Sack = 32713;

        // An empty hand on the item: what the hand holds afterwards.
        static ShipItemFood TakeOut(ShipItem from)
        {
            // Whatever is held is dropped first, so the use is made with an empty hand; one engine
            // step runs before the hand is read, and the as cast gives null when the hand is empty
            // or holds something other than food.
            World.Player.DropItem();
            Game.Use(from);
            Engine.Step();
            return World.Player.GetHeldItem() as ShipItemFood;
        }

        /// <summary>
        /// Only foods with sold set and exactly this item name are counted, so after one knife cut
        /// E5 finds two "dough half" items.
        /// </summary>
        static ShipItemFood[] Foods(string name)
        {
            return Object.FindObjectsOfType<ShipItemFood>().Where(f => f.sold && f.ItemName() == name).ToArray();
        }

        // A pot of dough: three pours of flour and a bottle of water.
        static ShipItemSoup DoughPot()
        {
            // The sack and bottle are destroyed once poured, so only the pot comes back and
            // callers clean up just that; these pours give the 3 balls of 15 flour and 10 water
            // that E5 checks.
            ShipItemSoup pot = Game.Buy<ShipItemSoup>(SmallPot);
            ShipItemBottle flour = Game.Filled(Sack, 20, 50f);
            ShipItemBottle water = Game.Filled(WaterBottle, 1, 30f);
            Game.Hold(flour);
            for (int i = 0; i < 3; i++) Game.Use(pot);
            Game.Hold(water);
            Game.Use(pot);
            flour.DestroyItem();
            water.DestroyItem();
            return pot;
        }

        [Fact]
        public void E5_FlourAndWaterMakeDoughThatIsTakenOutAndCut()
        {
            ShipItemSoup pot = DoughPot();
            Assert.Equal("pot of dough\n3 balls (15 flour, 10 water)", pot.description);

            ShipItemFood ball = TakeOut(pot);
            Assert.NotNull(ball);
            Assert.Equal("raw dough ball", ball.description);
            // The look text is rebuilt by hand before it is read, so the check sees the pot as it
            // is after the ball was taken.
            pot.UpdateLookText();
            // Taking one of three balls leaves two thirds: 15 flour becomes 10, and 10 water
            // becomes 6.67, shown rounded as 7.
            Assert.Equal("pot of dough\n2 balls (10 flour, 7 water)", pot.description);

            // The knife cuts a ball into two halves, and a half into two pieces.
            World.Player.DropItem();
            ShipItem knife = Game.Buy<ShipItem>(Knife);
            Game.Hold(knife);
            Game.Use(ball);
            ShipItemFood[] halves = Foods("dough half");
            Assert.Equal(2, halves.Length);
            Game.Use(halves[0]);
            Assert.Equal(2, Foods("dough piece").Length);
            // A piece is the smallest cut, so using the knife on one gives only this note, caught
            // through Game.Said.
            Assert.Contains("That is as small as dough is cut.", Game.Said(() => Game.Use(Foods("dough piece")[0])));

            // Held with the alt key down, the pot tips its dough out.
            Game.Hold(pot);
            // Alt is held for one and a half seconds of engine time and released straight after,
            // so it does not stay down for the rest of the test.
            World.Player.HoldAlt(true);
            string notes = Game.Said(() => Engine.Run(1.5f));
            World.Player.HoldAlt(false);
            Assert.Contains("You tip the dough out of the pot.", notes);
            pot.UpdateLookText();
            Assert.Equal("small pot", pot.description);

            World.Player.DropItem();
            // Cleanup covers every half and piece still lying about as well as the knife and pot.
            foreach (ShipItem it in Foods("dough half").Concat(Foods("dough piece")).Concat(new ShipItem[] { knife, pot })) it.DestroyItem();
        }

        [Fact]
        public void E6_RiceCooksInItsTimeAndABallIsTakenOut()
        {
            string started = Game.Log;
            float was = VittlesPlugin.RiceMinutes.Value;
            // With one cook minute the pot is still rice and water after 40 s on the stove and
            // cooked by 80 s, as the checks below expect.
            VittlesPlugin.RiceMinutes.Value = 1f;
            ShipItemSoup pot = Game.Buy<ShipItemSoup>(SmallPot);
            ShipItemBottle rice = Game.Filled(Sack, 21, 50f);
            ShipItemBottle water = Game.Filled(WaterBottle, 1, 30f);
            try
            {
                Game.Hold(water);
                Game.Use(pot);
                Game.Hold(rice);
                Game.Use(pot);
                // Off the stove the pot reads 25% cooked, and taking from it then gives only the
                // not-cooked note.
                Assert.StartsWith("pot of rice and water\n25% cooked", pot.description);
                Assert.Contains("The rice is not cooked yet", Game.Said(() => TakeOut(pot)));

                Game.Hold(pot);
                Game.Use(World.Stove);
                Engine.Run(40f);
                pot.UpdateLookText();
                Assert.StartsWith("pot of rice and water", pot.description);
                Engine.Run(40f);
                pot.UpdateLookText();
                // Cooked rice makes five balls, and the text says they are taken off the fire,
                // which is why the pot is lifted and set down before TakeOut.
                Assert.Equal("pot of cooked rice\n5 balls - off the fire, an empty hand takes one", pot.description);

                // Taken off the fire, an empty hand takes a ball of rice.
                Game.Hold(pot);
                World.Player.DropItem();
                ShipItemFood ball = TakeOut(pot);
                Assert.Equal("cooked rice ball", ball.description);
                pot.UpdateLookText();
                // One ball taken leaves four.
                Assert.Equal("pot of cooked rice\n4 balls - off the fire, an empty hand takes one", pot.description);
                World.Player.DropItem();
                ball.DestroyItem();
            }
            finally
            {
                // Runs even when an assertion fails, restoring the setting and destroying the
                // three items; the null check skips any entry that was never made.
                VittlesPlugin.RiceMinutes.Value = was;
                foreach (ShipItem it in new ShipItem[] { pot, rice, water }) if (it != null) it.DestroyItem();
            }
        }

        [Fact]
        public void E7_DoughOnTheBakingSheetBakesInTheOvenIntoBread()
        {
            string started = Game.Log;
            float was = VittlesPlugin.BakeMinutes.Value;
            VittlesPlugin.BakeMinutes.Value = 1f;
            // PanTests.Range gives the range with an oven, which these tests bake in; World.Stove
            // has none and refuses the baking sheet, as the skillet test shows.
            ShipItemStove range = PanTests.Range();
            ShipItemSoup pot = DoughPot();
            ShipItemSoup sheet = Game.Buy<ShipItemSoup>(BakingSheet);
            try
            {
                // A ball of dough on the sheet, the sheet into the oven.
                ShipItemFood ball = TakeOut(pot);
                Game.Use(sheet);
                // The ball is expected to be used up on the sheet; comparing with == lets Unity's
                // Object equality count a destroyed ball as null, which Assert.Null would not.
                Assert.True(ball == null);
                // A short run before the sheet's text is rebuilt and read.
                Engine.Run(0.6f);
                sheet.UpdateLookText();
                Assert.StartsWith("baking sheet of dough\n1 ball - raw dough", sheet.description);
                Game.Hold(sheet);
                Game.Use(range);
                // The sheet's cook trigger is named for the oven place, showing the use put it in
                // the oven and not on an eye.
                Assert.Equal("cook place oven", sheet.GetComponent<CookableFood>().GetCurrentCookTrigger().name);

                // A minute's bake once the oven is hot: part way at 40 s, baked by 75 s.
                World.Player.PointAt(null);
                Engine.Run(40f);
                // With one bake minute, 40 s in gives between 40% and 55%; the range leaves room
                // for the oven heating up first, and 35 s more reach baked.
                Assert.Matches("baking sheet: baking (4[0-9]|5[0-5])%", range.description);
                string notes = Game.Said(() => Engine.Run(35f));
                Assert.Contains("The bread is baked. Take it out before it burns.", notes);
                Assert.EndsWith("baking sheet: baked", range.description);

                // Taken out of the oven and set down, an empty hand takes the game's own loaf.
                Game.Hold(sheet);
                World.Player.DropItem();
                ShipItemFood bread = TakeOut(sheet);
                // The loaf is checked by its save number, so it must be the game's Bread (43) and
                // not a plug-in item.
                Assert.Equal(Bread, bread.GetComponent<SaveablePrefab>().prefabIndex);
                World.Player.DropItem();
                bread.DestroyItem();
                // Once the loaf is taken and destroyed, a short run and a rebuilt text show the
                // sheet empty again.
                Engine.Run(0.6f);
                sheet.UpdateLookText();
                Assert.Equal("baking sheet", sheet.description);
            }
            finally
            {
                // Restores the bake minutes, empties the hand and destroys the pot and sheet even
                // when a check fails.
                VittlesPlugin.BakeMinutes.Value = was;
                World.Player.DropItem();
                foreach (ShipItem it in new ShipItem[] { pot, sheet }) if (it != null) it.DestroyItem();
            }
        }

        [Fact]
        public void E7_ASkilletBakesInTheOvenAimedAtAndBurnsIfLeft()
        {
            string started = Game.Log;
            float was = VittlesPlugin.BakeMinutes.Value;
            VittlesPlugin.BakeMinutes.Value = 1f;
            ShipItemStove range = PanTests.Range();
            ShipItemSoup pot = DoughPot();
            ShipItemSoup skillet = Game.Buy<ShipItemSoup>(Skillet);
            ShipItemSoup sheet = Game.Buy<ShipItemSoup>(BakingSheet);
            ShipItem knife = Game.Buy<ShipItem>(Knife);
            try
            {
                // A ball cut in halves, both in the skillet; a ball on the sheet.
                ShipItemFood ball = TakeOut(pot);
                World.Player.DropItem();
                Game.Hold(knife);
                Game.Use(ball);
                // Each half is held and used on the skillet, so none remain loose, as Assert.Empty
                // then confirms.
                foreach (ShipItemFood half in Foods("dough half"))
                {
                    Game.Hold(half);
                    Game.Use(skillet);
                }
                Assert.Empty(Foods("dough half"));
                // The second ball goes straight from the pot into the hand and onto the sheet.
                Game.Hold(TakeOut(pot));
                Game.Use(sheet);

                // The baking sheet is refused on a stove without an oven.
                Game.Hold(sheet);
                // The refused use leaves the sheet with no cook trigger, so it was not set on the
                // stove.
                Assert.Contains("The baking sheet goes in an oven", Game.Said(() => Game.Use(World.Stove)));
                Assert.Null(sheet.GetComponent<CookableFood>().GetCurrentCookTrigger());

                // On a stove's eye the dough does not bake, and the player is told.
                Game.Hold(skillet);
                Game.Use(World.Stove);
                World.Player.PointAt(null);
                // 30 s on the eye bring the oven note, and the halves stay raw, as the text read
                // after a short run shows.
                string notes = Game.Said(() => Engine.Run(30f));
                Assert.Contains("Dough bakes in an oven", notes);
                Engine.Run(0.6f);
                skillet.UpdateLookText();
                Assert.StartsWith("skillet of dough\n2 halves - raw dough", skillet.description);

                // Held low before the range, the skillet goes into its oven.
                Game.Hold(skillet);
                Vector3 oven = range.transform.Find("cook place oven").position;
                // The player stands 1.4 below and 0.9 along z from the oven's cook place, looking
                // at it, so using the range with the skillet picks the oven.
                World.PlacePlayer(oven + new Vector3(0f, -1.4f, 0.9f), oven);
                Game.Use(range);
                Assert.Equal("cook place oven", skillet.GetComponent<CookableFood>().GetCurrentCookTrigger().name);

                // Hot from the eye, it bakes in a minute and, left in, burns half a minute later.
                World.Player.PointAt(null);
                // The skillet comes in already hot from its 30 s on the eye; with one bake minute,
                // 85 s bake it with no burning yet, and 10 s more make it burn.
                notes = Game.Said(() => Engine.Run(85f));
                Assert.Contains("The bread is baked.", notes);
                Assert.DoesNotContain("burning", notes);
                notes = Game.Said(() => Engine.Run(10f));
                Assert.Contains("The bread is burning!", notes);
                Assert.EndsWith("skillet: burning", range.description);
            }
            finally
            {
                VittlesPlugin.BakeMinutes.Value = was;
                World.Player.DropItem();
                // Cleanup also calls Game.Aboard, since this test moved the player with
                // PlacePlayer.
                Game.Aboard();
                foreach (ShipItem it in new ShipItem[] { pot, skillet, sheet, knife }) if (it != null) it.DestroyItem();
            }
        }

        [Fact]
        public void E7_TheGamesBreadIsMadeSmaller()
        {
            // The log and the checks agree on one factor: 0.2 × 0.39 = 0.078 for the box width,
            // allowed ±0.001, and the inventory scale must lie between 2.5 and 2.6.
            Assert.Contains("the game's bread made 39%", Game.Log);
            GameObject bread = PrefabsDirectory.instance.directory[Bread];
            // The bread prefab in the game's directory is checked directly, so the change must
            // already be made to the prefab itself.
            Assert.Equal("vb_bread", bread.GetComponent<MeshFilter>().sharedMesh.name);
            Vector3 box = bread.GetComponent<BoxCollider>().size;
            Assert.InRange(box.x, 0.2f * 0.39f - 0.001f, 0.2f * 0.39f + 0.001f);
            Assert.InRange(bread.GetComponent<ShipItem>().inventoryScale, 2.5f, 2.6f);
        }
    }
}
