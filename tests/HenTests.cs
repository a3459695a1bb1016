// Job G1, the hens and their coop, and job H1, cutting the plug-in's own foods and drinking from a coconut.
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Vittles.Tests
{
    public class HenTests
    {
        const int Knife = 170, Carrot = 50, CrateGrain = 25, Bowl = 32708, Coop = 32725, DoughBall = 32730,
            DoughHalf = 32731, DoughPiece = 32732, Coconut = 32734, CoconutFlesh = 32735, Beef = 32736, BeefSlice = 32737,
            Egg = 32738, PileOfPeas = 32749, BiscuitCrumbles = 32751;

        // The coop's look text, once the plug-in's passes have written it: a pass within a second
        // of the last writing (a feeding just before) skips it, so the wait reaches a second pass.
        static string LookAt(ShipItem coop)
        {
            Engine.Run(4.1f);
            World.Player.PointAt(coop);
            Engine.Step();
            return coop.description;
        }

        // A bowl filled from a sack of oatmeal fresh from the mill.
        static ShipItemBottle BowlOfOatmeal()
        {
            ShipItem sack = SackOfOatmeal();
            var bowl = Game.Buy<ShipItemBottle>(Bowl);
            Game.Hold(bowl);
            Game.Use(sack);
            sack.DestroyItem();
            return bowl;
        }

        // A crate of grain ground at the mill gives a sack of oatmeal.
        static ShipItem SackOfOatmeal()
        {
            var mill = UnityEngine.Object.FindObjectsOfType<MillButton>()[0];
            var before = new List<SackItem>(UnityEngine.Object.FindObjectsOfType<SackItem>());
            Game.Hold(Game.Buy<ShipItemCrate>(CrateGrain));
            Game.Use(mill);
            ShipItem sack = null;
            foreach (SackItem s in UnityEngine.Object.FindObjectsOfType<SackItem>())
            {
                if (!before.Contains(s))
                {
                    sack = s.GetComponent<ShipItem>();
                }
            }
            return sack;
        }

        [Fact]
        public void FedHensLayAnEggADayAndAnEmptyHandTakesIt()
        {
            var coop = Game.Buy<ShipItem>(Coop);
            CoopHatch hatch = coop.GetComponentInChildren<CoopHatch>();
            World.Player.DropItem();
            Assert.Equal("No eggs yet.", Game.Said(() => Game.Use(hatch)));

            // The hens come fed for a day: they lay, and then they are hungry.
            Game.PassHours(24f);
            Assert.Equal("chicken coop\nhens hungry\n3 eggs, 0 feed put by", LookAt(coop));

            Game.Hold(Game.Buy<ShipItemFood>(PileOfPeas));
            Assert.Equal("The hens are fed (0 portions put by).", Game.Said(() => Game.Use(coop)));
            Assert.Equal("chicken coop\n1 of 3 hens fed for 3 days\n3 eggs, 0 feed put by", LookAt(coop));
            Game.Hold(Game.Buy<ShipItemFood>(BiscuitCrumbles));
            Assert.Equal("The hens are fed (0 portions put by).", Game.Said(() => Game.Use(coop)));
            ShipItemBottle bowl = BowlOfOatmeal();
            Assert.Equal("The hens are fed (2 portions put by).", Game.Said(() => Game.Use(coop)));
            Assert.Equal(0f, bowl.health);
            Assert.Equal("chicken coop\n3 of 3 hens fed for 3 days\n3 eggs, 2 feed put by", LookAt(coop));

            World.Player.DropItem();
            Game.Use(hatch);
            Engine.Step();
            Assert.Equal(Egg, World.Player.GetHeldItem().GetComponent<SaveablePrefab>().prefabIndex);
            World.Player.DropItem();
            Game.Use(coop);
            Engine.Step();
            Assert.Equal(Egg, World.Player.GetHeldItem().GetComponent<SaveablePrefab>().prefabIndex);

            // A day and a half on, each fed hen has laid again, and a part day left reads as a whole one.
            Game.PassHours(36f);
            Assert.Equal("chicken coop\n3 of 3 hens fed for 2 days\n4 eggs, 2 feed put by", LookAt(coop));
            Game.Gone(coop, bowl);
            foreach (ShipItemFood egg in Game.Owned(Egg))
            {
                egg.DestroyItem();
            }
        }

        [Fact]
        public void HensTakeOnlyTheirFeedAndNoMoreThanNinePortions()
        {
            var coop = Game.Buy<ShipItem>(Coop);
            var carrot = Game.Buy<ShipItemFood>(Carrot);
            Game.Hold(carrot);
            Assert.Equal("Hens eat oatmeal (a bowl of it), a pile of peas or sea biscuit crumbles.", Game.Said(() => Game.Use(coop)));
            Assert.Same(carrot, World.Player.GetHeldItem());

            // A pile of peas, then bowls of three from one sack: the third bowl gives only the two
            // there is room for, and keeps the last.
            Game.Hold(Game.Buy<ShipItemFood>(PileOfPeas));
            Game.Use(coop);
            ShipItem sack = SackOfOatmeal();
            var bowl = Game.Buy<ShipItemBottle>(Bowl);
            foreach (int fed in new[] { 4, 7, 9 })
            {
                Game.Hold(bowl);
                Game.Use(sack);
                Assert.Equal("The hens are fed (" + fed + " portions put by).", Game.Said(() => Game.Use(coop)));
            }
            Assert.Equal(1f, bowl.health);
            var peas = Game.Buy<ShipItemFood>(PileOfPeas);
            Game.Hold(peas);
            Assert.Equal("The hens have food enough for now.", Game.Said(() => Game.Use(coop)));
            Assert.Same(peas, World.Player.GetHeldItem());
            Game.Gone(coop, carrot, bowl, peas, sack);
        }

        [Fact]
        public void HensRoostAtNightAndComeDownByDay()
        {
            var coop = Game.Buy<ShipItem>(Coop);
            float was = Sun.sun.globalTime;
            try
            {
                // At night the hens go up to their perch and stay there.
                Sun.sun.globalTime = 22f;
                Engine.Run(60f, 0.1f);
                Assert.True(Watch(coop, 60f).TrueForAll(y => y > 0.25f));
                // By day they come down to scratch about the floor, and go up again now and then.
                Sun.sun.globalTime = 10f;
                Assert.Contains(Watch(coop, 320f), y => y < 0f);
            }
            finally
            {
                Sun.sun.globalTime = was;
            }
            Game.Gone(coop);
        }

        // How high each hen stands in the coop, once a second while so many seconds run.
        static List<float> Watch(ShipItem coop, float seconds)
        {
            var hens = new List<Transform>();
            foreach (Transform t in coop.GetComponentsInChildren<Transform>(true))
            {
                if (t.name.StartsWith("hen "))
                {
                    hens.Add(t);
                }
            }
            Assert.Equal(3, hens.Count);
            var heights = new List<float>();
            for (int s = 0; s < seconds; s++)
            {
                Engine.Run(1f, 0.2f);
                hens.ForEach(h => heights.Add(h.localPosition.y));
            }
            return heights;
        }

        [Fact]
        public void TheKnifeCutsDoughCoconutAndBeefIntoTheirOwnPieces()
        {
            var knife = Game.Buy<ShipItemKnife>(Knife);
            var made = new List<ShipItemFood>();
            foreach (var (whole, piece, count) in new[] { (DoughBall, DoughHalf, 2), (Coconut, CoconutFlesh, 4), (Beef, BeefSlice, 4) })
            {
                List<ShipItemFood> before = Game.Owned(piece);
                var food = Game.Buy<ShipItemFood>(whole);
                Game.Hold(knife);
                Game.Use(food);
                Engine.Step();
                Assert.True(food == null);
                List<ShipItemFood> pieces = Game.Owned(piece);
                pieces.RemoveAll(before.Contains);
                Assert.Equal(count, pieces.Count);
                // Each piece is the player's, saved with the game.
                Assert.All(pieces, p => Assert.NotEqual(0, p.GetComponent<SaveablePrefab>().instanceId));
                made.AddRange(pieces);
            }

            // A dough half cuts into two pieces, and a piece is as small as dough is cut.
            var halves = made.FindAll(p => p.GetComponent<SaveablePrefab>().prefabIndex == DoughHalf);
            List<ShipItemFood> smallBefore = Game.Owned(DoughPiece);
            Game.Hold(knife);
            Game.Use(halves[0]);
            List<ShipItemFood> small = Game.Owned(DoughPiece);
            small.RemoveAll(smallBefore.Contains);
            Assert.Equal(2, small.Count);
            Assert.Equal("That is as small as dough is cut.", Game.Said(() => Game.Use(small[0])));
            Assert.True(small[0] != null);
            made.AddRange(small);
            Game.Gone(made.ToArray());
            Game.Gone(knife);
        }

        [Fact]
        public void ACoconutIsDrunkFourTimesAndThenSaysSo()
        {
            var coconut = Game.Buy<ShipItemFood>(Coconut);
            Game.Hold(coconut);
            Engine.Run(1f);
            for (int sip = 1; sip <= 4; sip++)
            {
                float water = PlayerNeeds.water;
                string said = Game.Said(() => Game.Use(null));
                Assert.Equal(water + 10f, PlayerNeeds.water);
                Assert.Equal(sip == 4 ? "The coconut's water is drunk. Cut it with a knife for its flesh." : "", said);
                Engine.Run(0.6f);
            }
            float last = PlayerNeeds.water;
            Assert.Equal("Its water is drunk. Cut the coconut with a knife for its flesh.", Game.Said(() => Game.Use(null)));
            Assert.Equal(last, PlayerNeeds.water);
            Assert.Same(coconut, World.Player.GetHeldItem());
            Game.Gone(coconut);
        }
    }
}
