/*
 * Drives the Victualling Book, the Mind Vittles press and the CookNow option through simulated key
 * presses, clicks and uses, then reads the book's TextMesh texts by the names of its parts. Text
 * and Click search the "Victualling Book" object including inactive parts, and ListButtons gathers
 * its list buttons named "good n". Each test changes shared state, such as the configured keys and
 * switches, the recipe list or the boat's single boiler, and puts it back in finally; there it
 * also closes the book and steps the engine so destroyed objects are gone before the next test.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Vittles.Tests
{
    // Jobs I1-I3 and J1: Mind Vittles, the Victualling Book, the food scroll and "Cook what I look at now".
    public class BookTests
    {
        const int SmallPot = 156, WaterBottle = 111, Potato = 49, Carrot = 50;

        [Fact]
        public void TheVittlesKeyOnACookedSoupOpensItsPageAndANameKeepsIt()
        {
            ShipItemSoup pot = SoupOnTheStove(Potato, Carrot);
            // Turning CookNow on cooks the pot being looked at, so the page below reads Cooked
            // 100%; the option then turns itself off again, as the CookNow test checks.
            VittlesPlugin.CookNow.Value = true;
            // The count is taken before naming, so writing the dish must add exactly one recipe.
            int recipes = Recipes.All.Count;
            try
            {
                AltUse(pot);
                Assert.True(VictuallingBook.Open);
                Assert.Null(World.Player.GetHeldItem());
                string page = Text("island names");
                // The mix is given as shares of what went in, here 62% potato and 38% carrot.
                Assert.Contains("What went in: potato 62%, carrot 38%.", page);
                Assert.Contains("Cooked 100%.", page);
                Assert.Contains("Fresh, and still hot", page);
                Assert.Contains("Each sip: hunger +", page);
                // A dish not yet in the book offers to write it in; a recipe's page offers to
                // delete instead.
                Assert.Equal("Write it into the book", Text("buy", "text"));

                // The name starts as the page's title, "Soup"; rubbed out, Enter asks for one.
                Click("buy");
                Input.Type("\b\b\b\b\n");
                // The empty name is refused with a note and nothing is written; the next typed
                // name is then taken.
                Assert.Equal("Give it a name first.", Game.NotesOf(() => Engine.Step()));
                Input.Type("Sailor's broth\n");
                Assert.Equal("Written into your Victualling Book: Sailor's broth", Game.Said(() => Engine.Step()));
                // After writing, the page shows the saved name and still the same mix.
                Assert.Equal(recipes + 1, Recipes.All.Count);
                Assert.Equal("Sailor's broth", Text("good name"));
                Assert.Contains("What went in:", Text("island names"));
            }
            finally
            {
                VictuallingBook.Close();
                // A step after Close lets the closing take effect before the next part runs.
                Engine.Step();
            }
            // With something in hand the press only says to put it down.
            Game.Hold(Game.Buy<ShipItemFood>(Potato));
            // With a potato in hand the press gives only the note: the book stays shut and the
            // potato stays held.
            string notes = Game.NotesOf(() => AltUse(pot));
            Assert.StartsWith("Put down what you are holding first", notes);
            Assert.False(VictuallingBook.Open);
            Assert.NotNull(World.Player.GetHeldItem());
            // Object.Destroy is deferred to the end of the frame, so an engine step follows it.
            Object.Destroy(World.Player.GetHeldItem().gameObject);
            Engine.Step();

            // With "Mind Vittles" off the press is the game's own: the pot is picked up.
            VittlesPlugin.CheckVittles.Value = false;
            try
            {
                AltUse(pot);
                Assert.False(VictuallingBook.Open);
                // The press is then an ordinary pick-up, so the pot itself ends up in hand.
                Assert.Same(pot, World.Player.GetHeldItem());
            }
            finally
            {
                // Mind Vittles is switched back on and the pot removed even when a check fails.
                VittlesPlugin.CheckVittles.Value = true;
                Object.Destroy(pot.gameObject);
                Engine.Step();
            }
        }

        [Fact]
        public void TheBookOpensByItsKeyAndItsTabAndClosesByTheKeyEscAndTab()
        {
            string unused = Game.Log;
            KeyCode was = VittlesPlugin.BookKey.Value;
            // The book key is set to B for this test and put back in finally.
            VittlesPlugin.BookKey.Value = KeyCode.B;
            try
            {
                Press(KeyCode.B);
                Assert.True(VictuallingBook.Open);
                Press(KeyCode.B);
                Assert.False(VictuallingBook.Open);

                // Tab opens the needs screen; using the book's tab on it swaps that screen for the
                // book.
                Press(KeyCode.Tab);
                Assert.True(PlayerNeedsUI.instance.uiOpen);
                Game.Use(GameObject.Find("Victualling Book tab").GetComponent<VittlesButton>());
                Assert.True(VictuallingBook.Open);
                Assert.False(PlayerNeedsUI.instance.uiOpen);
                // Esc closes the book without also opening the start menu.
                Press(KeyCode.Escape);
                Assert.False(VictuallingBook.Open);
                Assert.False(Object.FindObjectOfType<StartMenu>().menuOpen);

                // Tab closes a book that B opened.
                Press(KeyCode.B);
                Press(KeyCode.Tab);
                Assert.False(VictuallingBook.Open);
            }
            finally
            {
                // Restores the key and closes both the book and the needs screen whatever state a
                // failed check left.
                VittlesPlugin.BookKey.Value = was;
                VictuallingBook.Close();
                PlayerNeedsUI.instance.CloseNeedsUI();
                Engine.Step();
            }
        }

        [Fact]
        public void TheBooksPagesCountWhatIsAboardReadTheSettingsAndDeleteARecipeOnTheSecondClick()
        {
            string unused = Game.Log;
            KeyCode was = VittlesPlugin.VittlesKey.Value;
            ShipItemBottle water = null;
            try
            {
                Assert.True(VictuallingBook.OpenFromCard());
                // Ten clicks left reach the first list page from wherever the book was left, where
                // entry 0 is the provisions page.
                for (int i = 0; i < 10; i++) Click("page left");
                Click("good 0");
                Assert.Equal("Provisions aboard", Text("good name"));
                float before = Water(Text("island names"));
                VictuallingBook.Close();
                // The book is closed and reopened around the purchase, and the page then counts
                // the new bottle's 30 units.
                water = Game.Buy<ShipItemBottle>(WaterBottle);
                Assert.True(VictuallingBook.OpenFromCard());
                Assert.Equal(before + 30f, Water(Text("island names")));

                // The guide's page on Mind Vittles is the fifth entry of the second list page.
                Click("page right");
                // The page text follows the configured key: the same page clicked again after the
                // key changes reads RightAlt.
                Click("good 4");
                Assert.Equal("Mind Vittles", Text("good name"));
                Assert.Contains("Hold LeftAlt and press use", Text("island names"));
                VittlesPlugin.VittlesKey.Value = KeyCode.RightAlt;
                Click("good 4");
                Assert.Contains("Hold RightAlt and press use", Text("island names"));

                // The last recipe, on the last page.
                for (int i = 0; i < 10; i++) Click("page right");
                // Ten clicks right reach the last list page, whose last shown button is the newest
                // recipe; its last page may not fill every slot, so only active buttons count.
                int count = Recipes.All.Count;
                string name = Recipes.All[count - 1].name;
                Click(ListButtons().Last(b => b.gameObject.activeSelf).name);
                Assert.Equal(name, Text("good name"));
                Assert.Equal("Delete this recipe", Text("buy", "text"));
                // The first click says nothing and only relabels the button, and the count is
                // unchanged; the second deletes and reports the name.
                Assert.Equal("", Game.NotesOf(() => Click("buy")));
                Assert.Equal("Click again to delete", Text("buy", "text"));
                Assert.Equal(count, Recipes.All.Count);
                Assert.Equal("Deleted from your Victualling Book: " + name, Game.Said(() => Click("buy")));
                Assert.Equal(count - 1, Recipes.All.Count);
                Assert.DoesNotContain(Recipes.All, r => r.name == name);
            }
            finally
            {
                // Restores the key, closes the book and removes the bought bottle, if it was
                // bought, before stepping.
                VittlesPlugin.VittlesKey.Value = was;
                VictuallingBook.Close();
                if (water != null) Object.Destroy(water.gameObject);
                Engine.Step();
            }
        }

        [Fact]
        public void TheFoodScrollCarriesThePluginsPages()
        {
            var scroll = Game.Buy<ShipItemScroll>(176);
            Game.Hold(scroll);
            Assert.Equal(9, scroll.pageCount);
            Game.Use(null);
            // After a use aimed at nothing the scroll is on page 1, whose texture is the plug-in's
            // spoilage page.
            Assert.Equal(1, scroll.currentPage);
            Assert.Equal("scroll_spoilage (Vittles)", scroll.page.material.mainTexture.name);
            World.Player.DropItem();
            Object.Destroy(scroll.gameObject);
            Engine.Step();
        }

        [Fact]
        public void CookWhatILookAtNowCooksThePotInViewAndSaysSoElseAsksForOne()
        {
            ShipItemSoup pot = SoupOnTheStove(Potato);
            try
            {
                // The pot starts well under half cooked, so the full cook below is the option's
                // doing.
                Assert.True(pot.GetCurrentCookedPercentage() < 0.5f);
                // Setting the option is what triggers the cook; line breaks in the note are
                // replaced with spaces before comparing.
                string notes = Game.NotesOf(() => VittlesPlugin.CookNow.Value = true);
                Assert.Equal("The pot is boiling, and what is in it is cooked through.", notes.Replace("\n", " "));
                Assert.Equal(1f, pot.GetCurrentCookedPercentage());
                // The option turns itself off after acting.
                Assert.False(VittlesPlugin.CookNow.Value);

                World.Player.PointAt(null);
                notes = Game.NotesOf(() => VittlesPlugin.CookNow.Value = true);
                // Looking at nothing brings a request for a target, and only its opening and
                // ending are checked.
                Assert.StartsWith("Look at a pot, ", notes.Replace("\n", " "));
                Assert.EndsWith(" first.", notes);
            }
            finally
            {
                Object.Destroy(pot.gameObject);
                Engine.Step();
            }

            // A pot off the fire is left as it is.
            pot = SoupOnTheStove(Potato);
            // The pot is lifted off the stove and set down, then looked at, so the option finds it
            // but off the fire.
            Game.Hold(pot);
            World.Player.DropItem();
            World.Player.PointAt(pot);
            float cooked = pot.GetCurrentCookedPercentage();
            Assert.StartsWith("Set the pot on a stove", Game.NotesOf(() => VittlesPlugin.CookNow.Value = true));
            // The cooked share must be unchanged: a pot off the fire is not cooked by the option.
            Assert.Equal(cooked, pot.GetCurrentCookedPercentage());
            Object.Destroy(pot.gameObject);
            Engine.Step();
        }

        [Fact]
        public void WhileANameIsTypedTheBooksKeysTypeAndEscGoesBackToTheDishsPage()
        {
            string unused = Game.Log;
            KeyCode was = VittlesPlugin.BookKey.Value;
            VittlesPlugin.BookKey.Value = KeyCode.B;
            ShipItemSoup pot = SoupOnTheStove(Carrot);
            try
            {
                AltUse(pot);
                Click("buy");
                // Naming is on after the button is clicked, and the book's key and Tab are typed
                // into the name rather than closing the book.
                Assert.True(VictuallingBook.Naming);
                Press(KeyCode.B);
                Press(KeyCode.Tab);
                Assert.True(VictuallingBook.Naming);
                // The first Esc leaves naming and returns to the dish's page with its write
                // button; the second closes the book without the start menu.
                Press(KeyCode.Escape);
                Assert.True(VictuallingBook.Open);
                Assert.False(VictuallingBook.Naming);
                Assert.Equal("Write it into the book", Text("buy", "text"));
                Press(KeyCode.Escape);
                Assert.False(VictuallingBook.Open);
                Assert.False(Object.FindObjectOfType<StartMenu>().menuOpen);
            }
            finally
            {
                // Restores the key, closes the book and needs screen and removes the pot even when
                // a check fails.
                VittlesPlugin.BookKey.Value = was;
                VictuallingBook.Close();
                PlayerNeedsUI.instance.CloseNeedsUI();
                Object.Destroy(pot.gameObject);
                Engine.Step();
            }
        }

        [Fact]
        public void ALadleFromTheBoilerCarriesWhatWentIntoTheSoupOnIntoABowl()
        {
            // The boat carries exactly one boiler, found by its BetterStoves component; it stays
            // in the world between tests, so the cleanup below empties it.
            ShipItemSoup boiler = Object.FindObjectsOfType<BetterStoves.GRBoiler>().Single().GetComponent<ShipItemSoup>();
            ShipItemSoup pot = Game.Buy<ShipItemSoup>(SmallPot);
            ShipItemBottle bowl = Game.Buy<ShipItemBottle>(VittlesPlugin.MetalBowlIndex);
            ShipItemBottle water = Game.Filled(WaterBottle, 1, 30f);
            try
            {
                Game.Hold(water);
                Game.Use(boiler);
                foreach (int food in new[] { Potato, Carrot })
                {
                    Game.Hold(Game.Buy<ShipItemFood>(food));
                    Game.Use(boiler);
                }
                // A pot held to the boiler takes a ladleful, a tenth of the soup.
                Game.Take(pot);
                Game.Use(boiler);
                // A tenth of the boiler's 30 water units is 3, so the pot holds 3 of its 10 and
                // the boiler keeps 27 of 30.
                Assert.StartsWith("pot of soup\n3 / 10", Game.Look(pot));
                Assert.StartsWith("copper boiler\nwater 27 / 30", Game.Look(boiler));
                World.Player.DropItem();
                Game.Hold(bowl);
                Game.Use(pot);
                World.Player.DropItem();
                // The bowl filled from the pot shows the same potato and carrot shares, so the mix
                // travels from boiler to pot to bowl.
                AltUse(bowl);
                Assert.Contains("What went in: potato 62%, carrot 38%.", Text("island names"));
            }
            finally
            {
                VictuallingBook.Close();
                // The boiler's contents are zeroed and its Mind Vittles record cleared, so later
                // tests start with an empty boiler.
                boiler.currentWater = boiler.currentEnergy = boiler.currentUncookedEnergy = boiler.currentProtein = boiler.currentVitamins = boiler.currentSpoiled = 0f;
                MindVittles.Clear(boiler);
                Game.Gone(pot, bowl, water);
            }
        }

        // The player presses use on the target with the alt key held.
        static void AltUse(GoPointerButton target)
        {
            // LeftAlt is the Vittles key's default, which the book's guide page also names; the
            // key is released right after the use.
            Input.Hold(KeyCode.LeftAlt, true);
            Game.Use(target);
            Input.Hold(KeyCode.LeftAlt, false);
        }

        static void Press(KeyCode key)
        {
            // One engine step follows the press so its effect is seen before the next check.
            Input.Press(key);
            Engine.Step();
        }

        // The units of water the provisions page counts.
        static float Water(string page)
        {
            // Parsing uses the invariant culture so the decimal point reads the same whatever the
            // machine's locale is; a page without the line fails with the page text as the
            // message.
            var m = System.Text.RegularExpressions.Regex.Match(page, @"Water: ([0-9.]+) units");
            Assert.True(m.Success, page);
            return float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        static VittlesButton[] ListButtons()
        {
            // Inactive buttons are included, since page slots not in use are hidden.
            return GameObject.Find("Victualling Book").GetComponentsInChildren<VittlesButton>(true).Where(b => b.name.StartsWith("good ")).ToArray();
        }

        // A small pot with ten units of water and the foods in it, on the boat's stove, looked at.
        static ShipItemSoup SoupOnTheStove(params int[] foods)
        {
            ShipItemSoup pot = Game.PotOf(SmallPot, foods);
            Game.Hold(pot);
            Game.Use(World.Stove);
            // The player looks at the pot so CookNow and the alt press act on it.
            World.Player.PointAt(pot);
            return pot;
        }

        // What a text of the open book reads (under a part of that name, when one is given).
        static string Text(string name, string under = null)
        {
            // Inactive parts are included; for example, Text("buy", "text") reads the mesh named
            // "text" whose parent is "buy", and the first match wins.
            Transform book = GameObject.Find("Victualling Book").transform;
            return book.GetComponentsInChildren<TextMesh>(true)
                .First(m => under == null ? m.name == name : m.name == under && m.transform.parent.name == name).text;
        }

        // The player presses use on a button of the open book.
        static void Click(string name)
        {
            // The first button of that name is used, inactive ones included.
            Transform book = GameObject.Find("Victualling Book").transform;
            Game.Use(book.GetComponentsInChildren<VittlesButton>(true).First(b => b.name == name));
        }
    }
}
