// Jobs D1-D7 and the pies: the skillet's stir-fry, grilling, serving into bowls and eating from
// them, tipping out, a splash of drink, the click guard, stove seats, the handle and the hooks,
// named dishes and the food drawn in pans and bowls.
using System;
using System.Collections.Generic;
using System.Linq;
using BetterStoves;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Vittles.Tests
{
    /// <summary>
    /// Each test runs against the live game through the Game, World and Engine helpers and ends by
    /// passing what it made to Game.Gone. xUnit builds a new PanTests for every test, so the
    /// constructor runs before each one.
    /// </summary>
    public class PanTests
    {
        // The game is started, and the boat's stove is free for the test.
        public PanTests()
        {
            // The stove is cleared before each test, so a pan that an earlier failed test left on
            // a place cannot take the place this test needs.
            PotTests.FreeTheStove();
        }

        // The first line of the look text and its second up to the readout.
        static string Words(ShipItem item)
        {
            string look = Game.Look(item);
            // The readout starts at the first '<', its first markup tag. "skillet of cold mix\n12
            // / 50<color=..." becomes "skillet of cold mix\n12 / 50". A look text with no tag is
            // returned whole.
            int readout = look.IndexOf('<');
            return readout >= 0 ? look.Substring(0, readout) : look;
        }

        /// <summary>
        /// Every call buys another skillet by the plugin's item index. The cabbage test buys two
        /// this way and checks them as two separate pans.
        /// </summary>
        static ShipItemSoup Skillet() => Game.Buy<ShipItemSoup>(VittlesPlugin.SkilletIndex);

        // The shared foods' cabbage, by its save number.
        const int Cabbage = 32744;

        /// <summary>
        /// Each food is held and then used on the pan in turn, as a player would. A food the pan
        /// refuses stays out, and tests see the refusal only through Game.NotesOf or the look text.
        /// </summary>
        static void Put(ShipItemSoup pan, IEnumerable<ShipItemFood> foods)
        {
            // The sequence is enumerated lazily, so a Take(3) over Slices puts exactly three
            // pieces and leaves the rest untouched.
            foreach (ShipItemFood food in foods)
            {
                Game.Hold(food);
                Game.Use(pan);
            }
        }

        /// <summary>
        /// Buys the given number of wholes of one item and cuts each one with Kitchen.Cut. Every
        /// piece goes into one list. A potato gives four slices of 3 (12 in all) and a loaf four
        /// slices of 5 (20), which is what the look texts below read.
        /// </summary>
        static List<ShipItemFood> Slices(int whole, int wholes = 1)
        {
            List<ShipItemFood> all = new List<ShipItemFood>();
            // The wholes are cut one after another, so all the pieces of the first whole come
            // before those of the second.
            for (int i = 0; i < wholes; i++) all.AddRange(Kitchen.Cut(Game.Buy<ShipItemFood>(whole)));
            return all;
        }

        static void OnTheStove(ShipItemSoup pan)
        {
            // The pan is taken into hand, and using the boat's stove with it then seats it on one
            // of the stove's cook places.
            Game.Take(pan);
            Game.Use(World.Stove);
        }

        // Settings changed for one test and put back after it.
        static void With(Action test, params (BepInEx.Configuration.ConfigEntryBase entry, object value)[] settings)
        {
            // Every old value is read before any value changes, so the finally block can restore
            // all of them even if the test throws partway through.
            object[] was = settings.Select(s => s.entry.BoxedValue).ToArray();
            try
            {
                // The settings are applied in the order given. Because the old values were all
                // read first, a setting listed twice still gets its first saved value back.
                foreach (var s in settings) s.entry.BoxedValue = s.value;
                test();
            }
            finally
            {
                // Runs whether the test passed or threw, putting each entry back to the value it
                // had before With was called.
                for (int i = 0; i < settings.Length; i++) settings[i].entry.BoxedValue = was[i];
            }
        }

        // The player stands so that what she holds is at this point, looking along the boat.
        static void Reach(Vector3 point)
        {
            Vector3 ahead = World.Boat.forward;
            // The feet go 1.4 below the point and 0.7 behind it, and the camera looks from 1.6
            // above the feet toward 5 ahead. For a stove eye, the look target is then 0.2 above
            // the eye and 4.3 along the boat.
            Vector3 feet = point - Vector3.up * 1.4f - ahead * 0.7f;
            World.PlacePlayer(feet, feet + Vector3.up * 1.6f + ahead * 5f);
            // One engine step runs before the caller drops or uses anything, so the new stance
            // takes effect first.
            Engine.Step();
        }

        // Potato slices, three to a pan of 9, cooked through on the boat's stove and taken off it.
        static ShipItemSoup CookedStirFry(int potatoes = 1)
        {
            ShipItemSoup pan = Skillet();
            // Three slices are taken from each potato: one potato gives 9 of food, two give 18,
            // the amounts the bowl tests read.
            Put(pan, Slices(Kitchen.Potato, potatoes).Take(3 * potatoes));
            OnTheStove(pan);
            // 120 seconds in quarter-second steps. Every caller sets CookSpeed to 10 and turns
            // burning off, so the stir-fry comes out cooked and not burnt.
            Engine.Run(120f, 0.25f);
            Game.Take(pan);
            // The pan is taken off the fire and dropped, so it is returned neither cooking nor in
            // hand.
            World.Player.DropItem();
            return pan;
        }

        // The stove mod's range aboard, lit beside the boat's stove: two eyes, an oven and a gridiron.
        internal static ShipItemStove Range() => UnityEngine.Object.FindObjectsOfType<GRRange>().Single().GetComponent<ShipItemStove>();

        [Fact]
        public void SlicesFillASkilletUpToItsHoldsAndCookOnTheStoveUntilTheyBurn()
        {
            // Holds is 10 here, so three potato slices of 3 make 9. A fourth slice would make 12,
            // so it is refused with the full note and stays out; that is why slices[3] is cleaned
            // up on its own.
            With(() =>
            {
                ShipItemSoup pan = Skillet();
                List<ShipItemFood> slices = Slices(Kitchen.Potato);
                Assert.Equal("The skillet is full.", Game.NotesOf(() => Put(pan, slices)));
                Assert.Equal("skillet of cold mix\n9 / 10", Words(pan));
                OnTheStove(pan);
                // At CookSpeed 10 the mix reads raw stir-fry after 30 seconds on the stove, cooked
                // after 80, and burnt within the next 60, with a note when it turns.
                Engine.Run(30f, 0.25f);
                Assert.Equal("skillet of raw stir-fry\n9 / 10", Words(pan));
                Engine.Run(50f, 0.25f);
                Assert.Equal("skillet of stir-fry\n9 / 10", Words(pan));
                Assert.Equal("The stir-fry has burnt.", Game.NotesOf(() => Engine.Run(60f, 0.25f)));
                Assert.Equal("skillet of burnt stir-fry\n9 / 10", Words(pan));
                // Charring: dark smoke, thickest once burnt through.
                ParticleSystem.MainModule smoke = pan.GetComponent<ParticleSystem>().main;
                // The burnt pan's own ParticleSystem is read: its emission rate and start colour
                // are the charring smoke.
                Assert.Equal(24f, pan.GetComponent<ParticleSystem>().emission.rateOverTime.constant);
                Assert.Equal(new Color(0.22f, 0.21f, 0.2f, 0.75f), smoke.startColor.color);
                Game.Gone(pan, slices[3]);
            }, (VittlesPlugin.Holds, 10f), (VittlesPlugin.CookSpeed, 10f));
        }

        [Fact]
        public void WithBurnsOffAStirFryLeftOnTheFireStaysGood()
        {
            // Burning is off, so 600 seconds on the fire raise no note and the stir-fry still
            // reads cooked. Holds is left alone here, and all four potato slices fit: 12 of 50.
            With(() =>
            {
                ShipItemSoup pan = Skillet();
                Put(pan, Slices(Kitchen.Potato));
                OnTheStove(pan);
                Assert.Equal("", Game.NotesOf(() => Engine.Run(600f, 0.5f)));
                Assert.Equal("skillet of stir-fry\n12 / 50", Words(pan));
                Game.Gone(pan);
            }, (VittlesPlugin.Burns, false), (VittlesPlugin.CookSpeed, 10f));
        }

        [Fact]
        public void AWholePieceGrillsInAnEmptyPanAndAnEmptyHandTakesItOut()
        {
            With(() =>
            {
                ShipItemSoup pan = Skillet();
                // The empty pan goes on the stove first. A whole pork used on it is then grilled
                // whole instead of starting a mix.
                OnTheStove(pan);
                ShipItemFood pork = Game.Buy<ShipItemFood>(Kitchen.Pork);
                Game.Hold(pork);
                Game.Use(pan);
                Engine.Run(1f);
                Assert.Equal("skillet, grilling", Words(pan));
                ShipItemFood slice = Slices(Kitchen.Bread)[0];
                Game.Hold(slice);
                // While a whole piece is grilling, a held slice is refused with a note and the
                // pan's contents stay as they were.
                Assert.Equal("The skillet is grilling a whole piece. Take it out\nfirst.", Game.NotesOf(() => Game.Use(pan)));
                // The slice is dropped so the hand is empty, which is what taking the grilled
                // piece out needs.
                World.Player.DropItem();
                Engine.Run(20f, 0.25f);
                // Pointing at the pan and holding with an empty hand lifts out the pork itself. It
                // is the same object, now labelled cooked after 20 seconds at GrillSpeed 4.
                World.Player.PointAt(pan);
                Game.Hold(pan);
                Assert.Same(pork, World.Player.GetHeldItem());
                Assert.Equal("cooked pork", Game.Look(pork));
                // After a further second with the pork gone, the label falls back to the bare item
                // name.
                Engine.Run(1f);
                Assert.Equal("skillet", Words(pan));
                Game.Gone(pan, pork, slice);
            }, (VittlesPlugin.GrillSpeed, 4f));
        }

        [Fact]
        public void ABowlTakesWholeBitesOfAStirFryWithItsCookingBonus()
        {
            With(() =>
            {
                // Two potatoes give six slices of 3, 18 of food.
                ShipItemSoup pan = CookedStirFry(2);
                Assert.Equal("skillet of stir-fry\n18 / 50", Words(pan));
                ShipItemBottle bowl = Game.Buy<ShipItemBottle>(VittlesPlugin.MetalBowlIndex);
                Game.Hold(bowl);
                Game.Use(pan);
                // 18 of food is three bites of 6, each fed at the full bonus of 1.3.
                Assert.Equal("bowl of stir-fry\n3 / 3", Game.Look(bowl));
                // The bowl took all 18, so the skillet is left empty and reads only its name.
                Assert.Equal("skillet", Words(pan));
                Game.Take(bowl);
                float food = PlayerNeeds.food;
                // Using the held bowl on nothing eats one bite, which adds 6 × 1.5 × 1.3 = 11.7 to
                // food.
                Game.Use(null);
                Assert.Equal(6f * 1.5f * 1.3f, PlayerNeeds.food - food, 3);
                Game.Gone(pan, bowl);
            }, (VittlesPlugin.Burns, false), (VittlesPlugin.CookSpeed, 10f));
        }

        [Fact]
        public void ABowlOfStirFryIsEatenABiteAtATimeAndItsSaltMakesThirsty()
        {
            With(() =>
            {
                ShipItemSoup pan = Skillet();
                ShipItem salt = Game.Buy<ShipItem>(Kitchen.SaltBarrel);
                foreach (ShipItemFood slice in Slices(Kitchen.Potato).Take(2))
                {
                    // Each slice is salted by using it on the salt barrel, then put in the pan.
                    // Only two of the four slices are used, 6 of food in all.
                    Game.Hold(slice);
                    Game.Use(salt);
                    Game.Use(pan);
                }
                OnTheStove(pan);
                Engine.Run(120f, 0.25f);
                Game.Take(pan);
                World.Player.DropItem();
                ShipItemBottle bowl = Game.Buy<ShipItemBottle>(VittlesPlugin.WoodBowlIndex);
                Game.Hold(bowl);
                Game.Use(pan);
                // 6 of food is a single bite of the bowl's three.
                Assert.Equal("bowl of stir-fry\n1 / 3", Game.Look(bowl));
                // With nothing pointed at and the bowl held, the look UI's control hint reads
                // "eat".
                World.Player.PointAt(null);
                Engine.Step();
                Assert.Equal("eat", UnityEngine.Object.FindObjectOfType<LookUI>().controlsText.text);
                float food = PlayerNeeds.food, water = PlayerNeeds.water, protein = PlayerNeeds.protein, vitamins = PlayerNeeds.vitamins;
                Game.Use(null);
                // Two salted slices of 3: food 6 at 1.5 and the bonus, the slices' protein and
                // vitamins at the bonus, and their salt (3 each) in thirst.
                Assert.Equal(6f * 1.5f * 1.3f, PlayerNeeds.food - food, 3);
                Assert.Equal(2f * 0.2f * 1.3f, PlayerNeeds.protein - protein, 3);
                Assert.Equal(2f * 1f * 1.3f, PlayerNeeds.vitamins - vitamins, 3);
                Assert.Equal(-6f, PlayerNeeds.water - water, 3);
                // After its one bite the bowl is empty and reads only its name.
                Assert.Equal("bowl", Game.Look(bowl));
                Game.Gone(pan, bowl, salt);
            }, (VittlesPlugin.Burns, false), (VittlesPlugin.CookSpeed, 10f));
        }

        [Fact]
        public void TheNextBiteWaitsAndABowlLeftOutGoesRottenAndHarms()
        {
            With(() =>
            {
                ShipItemSoup pan = CookedStirFry();
                ShipItemBottle bowl = Game.Buy<ShipItemBottle>(VittlesPlugin.PorcelainBowlIndex);
                Game.Hold(bowl);
                Game.Use(pan);
                Game.Take(bowl);
                // The first bite is eaten. A second use straight after leaves food unchanged and
                // the bowl still at 1 of 3, so the next bite must wait.
                Game.Use(null);
                float food = PlayerNeeds.food;
                Game.Use(null);
                Assert.Equal(food, PlayerNeeds.food);
                Assert.Equal("bowl of stir-fry\n1 / 3", Game.Look(bowl));
                // Asleep the clock runs an hour a second: the bowl goes cold, then off within a day.
                World.Player.DropItem();
                // The sun's timescale is set to 1 only for this run and put back to its initial
                // value in finally, so even a failure does not carry the changed clock into later
                // tests.
                Sun.sun.timescale = 1f;
                try
                {
                    Engine.Run(30f, 0.25f);
                }
                finally
                {
                    Sun.sun.timescale = Sun.sun.initialTimescale;
                }
                // The bowl's one remaining bite is now rotten.
                Assert.Equal("bowl of rotten stir-fry\n1 / 3", Game.Look(bowl));
                Game.Take(bowl);
                Game.Use(null);
                // Eating the rotten bite leaves food below the level read before the wait instead
                // of raising it.
                Assert.True(PlayerNeeds.food < food);
                Assert.Equal("bowl", Game.Look(bowl));
                Game.Gone(pan, bowl);
            }, (VittlesPlugin.Burns, false), (VittlesPlugin.CookSpeed, 10f));
        }

        [Fact]
        public void RainFillsAMugButLeavesABowlBesideItDry()
        {
            ShipItemBottle bowl = Game.Buy<ShipItemBottle>(VittlesPlugin.WoodBowlIndex);
            ShipItemBottle mug = Game.Buy<ShipItemBottle>(Kitchen.MugWood);
            // Only the first of the Rain component's rain systems is switched on, and the finally
            // block switches it off whatever the run does.
            ParticleSystem.EmissionModule rain = UnityEngine.Object.FindObjectOfType<Rain>().rains[0].emission;
            rain.enabled = true;
            string log;
            try
            {
                // 20 seconds of rain, with everything logged meanwhile captured as one string.
                log = Game.LogOf(() => Engine.Run(20f));
            }
            finally
            {
                rain.enabled = false;
            }
            // The rain collector does not take the bowl up at all, so its log never names it.
            Assert.Contains("Collecting rain in wooden mug.", log);
            Assert.DoesNotContain("Collecting rain in bowl.", log);
            Assert.Equal("bowl", Game.Look(bowl));
            // The mug beside the bowl gathers 1 of its 3 while the bowl stays empty.
            Assert.Equal("wooden mug of water\n1 / 3", Game.Look(mug));
            Game.Gone(bowl, mug);
        }

        [Fact]
        public void APanIsTippedOutByHoldingUseTwice()
        {
            ShipItemSoup pan = Skillet();
            Put(pan, Slices(Kitchen.Bread));
            Game.Take(pan);
            // Holding the alt use key for 2 seconds only shows the warning. Letting go then leaves
            // the mix in the pan, as the next reading shows.
            World.Player.HoldAlt(true);
            Assert.Equal("Tip out the cold mix and start over? It is lost for good\n- hold the use key again to tip it out.",
                Game.NotesOf(() => Engine.Run(2f)));
            World.Player.HoldAlt(false);
            Engine.Run(0.5f);
            Assert.Equal("skillet of cold mix\n20 / 50", Words(pan));
            // With nothing pointed at, a second hold tips the mix out. The label returns to the
            // bare name, and the drawn heap under "stir-fry" loses every piece.
            World.Player.PointAt(null);
            World.Player.HoldAlt(true);
            Assert.Equal("You tip the cold mix out of the skillet.", Game.NotesOf(() => Engine.Run(2f)));
            World.Player.HoldAlt(false);
            Assert.Equal("skillet", Words(pan));
            Assert.Equal(0, pan.transform.Find("stir-fry").childCount);
            Game.Gone(pan);
        }

        [Fact]
        public void ASplashOfWineGoesIntoAStirFryAndNoMore()
        {
            ShipItemSoup pan = Skillet();
            ShipItemBottle wine = Game.Buy<ShipItemBottle>(Kitchen.Wine);
            Game.Hold(wine);
            // Wine is refused by an empty skillet, with a note to put cut food in first.
            Assert.Equal("A splash goes into a stir-fry - put the cut food in the\nskillet first.", Game.NotesOf(() => Game.Use(pan)));
            Put(pan, Slices(Kitchen.Bread));
            Game.Hold(wine);
            Assert.Equal("A splash of wine sizzles into the stir-fry.", Game.NotesOf(() => Game.Use(pan)));
            // One splash takes 3 of the bottle's 12, leaving 9.
            Assert.StartsWith("wine of wine\n9 / 12", Game.Look(wine));
            Game.Hold(wine);
            // A second splash is refused and the bottle stays at 9. The pan still reads the loaf's
            // 20, so the splash does not count toward its amount.
            Assert.Equal("The stir-fry has had its splash - any more and it would\nbe soup.", Game.NotesOf(() => Game.Use(pan)));
            Assert.StartsWith("wine of wine\n9 / 12", Game.Look(wine));
            Assert.Equal("skillet of cold mix\n20 / 50", Words(pan));
            Game.Gone(pan, wine);
        }

        // Another mod's handling of the click that leaves water in a pan.
        public static void PourIntoPan(ShipItemSoup __instance)
        {
            // __instance is the clicked ShipItemSoup, as Harmony passes it. Only skillets are
            // given water, 2, so any other pot's click is left as it was.
            if (__instance.GetComponent<SkilletItem>() != null) __instance.currentWater = 2f;
        }

        [Fact]
        public void AClickThatLeavesAPanHoldingWaterIsPutBack()
        {
            ShipItemSoup pan = Skillet();
            List<ShipItemFood> slices = Slices(Kitchen.Bread);
            // Two bread slices of 5 go in first: 10 of food.
            Put(pan, slices.Take(2));
            Harmony other = new Harmony("tests.another.mod");
            // PourIntoPan is added as a postfix to ShipItemSoup.OnItemClick under its own Harmony
            // id, so the third slice's click ends with water in the skillet.
            other.Patch(AccessTools.Method(typeof(ShipItemSoup), "OnItemClick"), postfix: new HarmonyMethod(typeof(PanTests), nameof(PourIntoPan)));
            try
            {
                Game.Hold(slices[2]);
                // That click is refused with a note instead of being kept with water in the pan.
                Assert.Equal("That does not go in there.", Game.NotesOf(() => Game.Use(pan)));
            }
            finally
            {
                // UnpatchAll with this id removes only the patches made under it, and it sits in
                // finally so the patch never outlives the test.
                other.UnpatchAll("tests.another.mod");
            }
            // The water has been taken back out. A second later the pan still holds only the first
            // two slices, 10 of 50, so slices[2] stayed out along with slices[3].
            Assert.Equal(0f, pan.currentWater);
            Engine.Run(1f);
            Assert.Equal("skillet of cold mix\n10 / 50", Words(pan));
            Game.Gone(pan, slices[3]);
        }

        [Fact]
        public void APanSetDownByAStoveEyeTakesThatPlaceWithItsHandleToThePlayer()
        {
            ShipItemSoup pan = Skillet();
            Game.Take(pan);
            // The second place of the boat's stove.
            StoveCookTrigger eye = World.Stove.slots[1];
            // The held pan is aimed 6 cm across and 3 cm up from that eye. When dropped it lands
            // exactly on the eye's position and takes the eye as its cook trigger.
            Reach(eye.transform.position + new Vector3(0.06f, 0.03f, 0f));
            World.Player.DropItem();
            Engine.Run(1f);
            Assert.Same(eye, pan.GetComponent<CookableFood>().GetCurrentCookTrigger());
            Assert.Equal(eye.transform.position, pan.transform.position);
            // The handle lies along the pan's -x, level, toward where the player stood.
            Vector3 toPlayer = World.Camera.transform.position - eye.transform.position;
            toPlayer.y = 0f;
            Assert.True(Vector3.Angle(-pan.transform.right, toPlayer) < 1f);
            // After Game.Aboard and one more second, the handle still points toward where the
            // player stood.
            Game.Aboard();
            Engine.Run(1f);
            Assert.True(Vector3.Angle(-pan.transform.right, toPlayer) < 1f);
            Game.Gone(pan);
        }

        [Fact]
        public void OnARangesEyeAPanSitsBackWithItsHandleOutwardAndOnAHearthItsHandleKeepsToTheFront()
        {
            ShipItemStove range = Range();
            ShipItemSoup pan = Skillet();
            Game.Take(pan);
            // Using the range with the pan in hand seats it on the range's first place, and the
            // seating is written to the log that is captured here.
            string log = Game.LogOf(() => Game.Use(range));
            StoveCookTrigger eye = range.slots[0];
            Assert.Same(eye, pan.GetComponent<CookableFood>().GetCurrentCookTrigger());
            // The log line names the item, the stove and its number, the place, the seat kind and
            // the offset: 3 cm back and nothing up or across.
            Assert.Contains("a skillet on 'range' (no. 300), place 'cook place eye 1', seated as BrodieEye: moved 0.0 cm up, 0.0 cm across, 3.0 cm back.", log);
            // The pan sits 0.03 along the range's forward from the eye, within a millimetre, which
            // matches the logged 3 cm.
            Assert.True((pan.transform.position - (eye.transform.position + range.transform.forward * 0.03f)).magnitude < 0.001f);
            // The handle, the pan's -x, lies along the range's own -x within 1 degree, whatever
            // way the player faces.
            Assert.True(Vector3.Angle(-pan.transform.right, -range.transform.right) < 1f);

            // On the open hearth, beside the boiler, the handle turns to a player at its side only so far.
            ShipItemStove hearth = UnityEngine.Object.FindObjectsOfType<HearthItem>().Single().GetComponent<ShipItemStove>();
            Game.Take(pan);
            // The player stands 1 to the hearth's local -x and 0.25 below its origin, looking at
            // the hearth.
            World.PlacePlayer(hearth.transform.TransformPoint(new Vector3(-1f, -0.25f, 0f)), hearth.transform.position);
            log = Game.LogOf(() => Game.Use(hearth));
            Engine.Run(1f);
            Assert.Contains("a skillet on 'open hearth' (no. 300), place 'cook place", log);
            Assert.Contains("seated as Hearth", log);
            // The handle ends 45 degrees from the hearth's forward (within 1): turned toward the
            // player at the side, but only that far.
            Assert.Equal(45f, Vector3.Angle(-pan.transform.right, hearth.transform.forward), 1);
            Game.Aboard();
            Game.Gone(pan);
        }

        [Fact]
        public void ASkilletHangsOnALampHookButNotWithFoodInIt()
        {
            ShipItemSoup pan = Skillet();
            ShipItem hook = Game.Buy<ShipItem>(Kitchen.LampHook);
            ShipItemFood slice = Slices(Kitchen.Bread)[0];
            Put(pan, new[] { slice });
            Game.Take(pan);
            // With a slice inside, using the hook is refused with a note and the pan stays in
            // hand.
            Assert.Equal("Empty the skillet before you hang it up.", Game.NotesOf(() => Game.Use(hook)));
            Assert.Same(pan, World.Player.GetHeldItem());
            // Once SkilletItem.Clear has run, the same use hangs the pan and leaves the hand
            // empty.
            pan.GetComponent<SkilletItem>().Clear();
            Game.Use(hook);
            Engine.Step();
            Assert.Null(World.Player.GetHeldItem());
            Assert.True(pan.GetComponent<HangableItem>().IsHanging());
            // Hung by the hole in its handle, flat against the wall the hook is on.
            Assert.True(Mathf.Abs(pan.transform.up.y) < 0.01f);
            // A new loaf held to the hung pan is refused with a note to take it down first.
            Game.Hold(Game.Buy<ShipItemFood>(Kitchen.Bread));
            Assert.Equal("Take the skillet down first.", Game.NotesOf(() => Game.Use(pan)));
            // The refused loaf is still in hand and is cleaned up with the pan and the hook.
            Game.Gone(pan, hook, (ShipItem)World.Player.GetHeldItem());
        }

        [Fact]
        public void TwoEggsMakeScrambledEggsThatFeedWithTheNamedBonus()
        {
            With(() =>
            {
                ShipItemSoup pan = Skillet();
                Put(pan, new[] { Game.Buy<ShipItemFood>(VFoods.Number(8)) });
                // One egg alone is only a cold mix of 24.
                Assert.Equal("skillet of cold mix\n24 / 50", Words(pan));
                Put(pan, new[] { Game.Buy<ShipItemFood>(VFoods.Number(8)) });
                // The second egg brings 48, and the label names the dish even before it is cooked.
                Assert.Equal("skillet of uncooked scrambled eggs\n48 / 50", Words(pan));
                OnTheStove(pan);
                Engine.Run(200f, 0.25f);
                Assert.Equal("skillet of scrambled eggs\n48 / 50", Words(pan));
                ShipItemBottle bowl = Game.Buy<ShipItemBottle>(VittlesPlugin.MetalBowlIndex);
                Game.Hold(bowl);
                Game.Use(pan);
                Assert.Equal("bowl of scrambled eggs\n3 / 3", Game.Look(bowl));
                // A jar also takes three bites from the same pan after the bowl has had its three.
                ShipItemBottle jar = Game.Buy<ShipItemBottle>(VittlesPlugin.ID.Jar);
                Game.Hold(jar);
                Game.Use(pan);
                Assert.StartsWith("jar of scrambled eggs\n3 / 3", Game.Look(jar));
                Game.Take(bowl);
                float food = PlayerNeeds.food;
                Game.Use(null);
                // The named dish adds Dishes.NamedBonus to the 1.3 cooking bonus, so a bite of 6
                // gives 6 × 1.5 × (1.3 + NamedBonus).
                Assert.Equal(6f * 1.5f * (1.3f + Dishes.NamedBonus), PlayerNeeds.food - food, 3);
                Game.Gone(pan, bowl, jar);
            }, (VittlesPlugin.Burns, false), (VittlesPlugin.CookSpeed, 10f));
        }

        [Fact]
        public void TheFoodIsDrawnAsAHeapInThePanAndInTheBowl()
        {
            ShipItemSoup pan = Skillet();
            // Three slices of 5, so that a bowl of three bites takes them all.
            List<ShipItemFood> slices = Slices(Kitchen.Bread);
            Put(pan, slices.Take(3));
            Engine.Run(1f);
            Transform heap = pan.transform.Find("stir-fry");
            Assert.True(heap.childCount > 0);
            // Every drawn piece in the pan's "stir-fry" heap uses the bread slice's material,
            // checked by its name.
            Assert.All(heap.Cast<Transform>(), p => Assert.Equal("60 bread slice", p.GetComponent<MeshRenderer>().sharedMaterial.name));
            ShipItemBottle bowl = Game.Buy<ShipItemBottle>(VittlesPlugin.WoodBowlIndex);
            Game.Hold(bowl);
            Game.Use(pan);
            Engine.Run(1f);
            Assert.Equal("bowl of cold mix\n3 / 3", Game.Look(bowl));
            // Serving moves the drawing: the pan's heap is emptied, and the bowl's "bowl food"
            // child gains pieces of the same material.
            Assert.Equal(0, heap.childCount);
            Transform food = bowl.transform.Find("bowl food");
            Assert.True(food.childCount > 0);
            Assert.All(food.Cast<Transform>(), p => Assert.Equal("60 bread slice", p.GetComponent<MeshRenderer>().sharedMaterial.name));
            // slices[3], the one slice not put in, is cleaned up by itself.
            Game.Gone(pan, bowl, slices[3]);
        }

        [Fact]
        public void DoughAndAFillingBakedInAnOvenAreAPieServedAsOne()
        {
            With(() =>
            {
                ShipItemStove range = Range();
                ShipItemSoup pan = Skillet();
                Put(pan, new[] { Game.Buy<ShipItemFood>(VFoods.Number(0)) });
                // Adding cabbage after the first food is taken in, with a note that the skillet
                // now holds a mix to bake.
                Assert.Equal("The dough is the base now: the skillet holds a mix to\nbake - a pie.", Game.NotesOf(() => Put(pan, Slices(Cabbage))));
                Game.Take(pan);
                // Aimed low, at the oven and not the eyes.
                Reach(range.slots[2].transform.position);
                Game.Use(range);
                Engine.Run(1f);
                // In the oven the mix is drawn as a single "pie" child, and the loose-food heap
                // under "stir-fry" stays empty.
                Transform pie = pan.transform.Find("pie");
                Assert.NotNull(pie);
                Assert.Equal(0, pan.transform.Find("stir-fry").childCount);
                Material[] paints = pie.GetComponent<MeshRenderer>().sharedMaterials;
                // Not baked yet: a dough crust over a filling of cabbage.
                Assert.Equal(new Color(0.93f, 0.87f, 0.72f), paints[0].color);
                Assert.Equal(new Color(0.78f, 0.86f, 0.62f), paints[1].color);
                // After 200 seconds the pan reads pie, 44 of 50, and the crust material's colour
                // has changed.
                Engine.Run(200f, 0.25f);
                Assert.Equal("skillet of pie\n44 / 50", Words(pan));
                Assert.Equal(new Color(0.85f, 0.63f, 0.34f), pie.GetComponent<MeshRenderer>().sharedMaterials[0].color);
                Game.Aboard();
                ShipItemBottle bowl = Game.Buy<ShipItemBottle>(VittlesPlugin.MetalBowlIndex);
                Game.Hold(bowl);
                Game.Use(pan);
                Engine.Run(1f);
                // Served, the pie is a single serving of three bites: the bowl draws a "pie"
                // child, and none of its loose "bowl food" pieces.
                Assert.Equal("bowl of pie\n3 / 3", Game.Look(bowl));
                Assert.NotNull(bowl.transform.Find("pie"));
                Assert.Equal(0, bowl.transform.Find("bowl food").childCount);
                Game.Gone(pan, bowl);
            }, (VittlesPlugin.Burns, false), (VittlesPlugin.CookSpeed, 10f));
        }

        [Fact]
        public void OnTheGridironASkilletBakesItsPieAndAWokOnlyFries()
        {
            With(() =>
            {
                // The gridiron is the range's child named "cook place gridiron", and its
                // StoveCookTrigger is the place checked below.
                Transform gridiron = Range().transform.Find("cook place gridiron");
                // Each pass builds the same base and cabbage mix in one kind of pan. After the
                // same 200 seconds the skillet reads pie at 44, and the wok reads stir-fry at 12.
                foreach (var (kind, reads) in new[] { (VittlesPlugin.SkilletIndex, "skillet of pie\n44 / 50"), (VittlesPlugin.WokIndex, "wok of stir-fry\n12 / 50") })
                {
                    ShipItemSoup pan = Game.Buy<ShipItemSoup>(kind);
                    Put(pan, new[] { Game.Buy<ShipItemFood>(VFoods.Number(0)) });
                    Put(pan, Slices(Cabbage));
                    Game.Take(pan);
                    Reach(gridiron.position);
                    Game.Use(Range());
                    // The pan has to be seated on the gridiron's trigger, not on one of the eyes,
                    // for the readings that follow to test the gridiron.
                    Assert.Same(gridiron.GetComponent<StoveCookTrigger>(), pan.GetComponent<CookableFood>().GetCurrentCookTrigger());
                    World.Player.PointAt(null);
                    Engine.Run(200f, 0.25f);
                    Assert.Equal(reads, Words(pan));
                    Game.Aboard();
                    Game.Gone(pan);
                }
            }, (VittlesPlugin.Burns, false), (VittlesPlugin.CookSpeed, 10f));
        }

        [Fact]
        public void CabbageIsDrawnAsRibbonsInTheirOwnKeptPaint()
        {
            ShipItemSoup pan = Skillet();
            ShipItemSoup other = Skillet();
            List<ShipItemFood> wedges = Slices(Cabbage);
            // The cabbage pieces are split: the first two go into one skillet and the rest into
            // the other.
            Put(pan, wedges.Take(2));
            Put(other, wedges.Skip(2));
            Engine.Run(1f);
            // Cabbage is drawn as its own "cabbage" child under the pan's "stir-fry" heap.
            MeshRenderer ribbons = pan.transform.Find("stir-fry/cabbage").GetComponent<MeshRenderer>();
            Material raw = ribbons.sharedMaterial;
            Assert.Equal("vittles cabbage ribbons 0", raw.name);
            Assert.NotNull(raw.mainTexture);
            // Both pans' ribbons use the very same material object, not a copy per pan.
            Assert.Same(raw, other.transform.Find("stir-fry/cabbage").GetComponent<MeshRenderer>().sharedMaterial);
            Game.Gone(pan, other);
        }
    }
}
