using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Vittles.Tests
{
    // Job I4 and the records Mind Vittles keeps: what went into each vessel, through a save and a load.
    public class SaveTests
    {
        const int SmallPot = 156, BigPot = 157, Potato = 49, Carrot = 50, CheeseSlice = 63, PotatoSlice = 64;
        const int MugWood = 100, Skillet = 32707, Bowl = 32708, Jar = 32719, Sack = 32713, SaltPork = 32720, Hammer = 171, Coop = 32725, Dough = 32730;

        [Fact]
        public void ASaveAndALoadKeepWhatIsInEachVesselTheBakeTheFlourTheHensAndTheRecipes()
        {
            // Shares off a half percent: a page's whole percents do not hang on the float dust of a
            // share that the save writes to four places.
            var pot = Game.PotOf(BigPot, Potato, Carrot, Carrot);
            var bowl = Game.Buy<ShipItemBottle>(Bowl);
            var mug = Game.Buy<ShipItemBottle>(MugWood);
            var jar = Game.Buy<ShipItemBottle>(Jar);
            foreach (var v in new[] { bowl, mug, jar })
            {
                Game.Hold(v);
                Game.Use(pot);
            }
            var pan = PanOf(PotatoSlice, CheeseSlice);
            var bake = PanOf(Dough);
            Game.Hold(bake);
            Game.Use(World.Stove);
            World.Player.PointAt(bake);
            VittlesPlugin.CookNow.Value = true;
            Game.Hold(bake);
            World.Player.DropItem();
            var flour = Game.Buy<ShipItemSoup>(SmallPot);
            // A sack filled with flour as the mill fills it.
            var sack = Game.Buy<ShipItemBottle>(Sack);
            sack.amount = 20f;
            sack.health = 50f;
            Game.Hold(sack);
            Game.Use(flour);
            World.Player.DropItem();
            Object.Destroy(sack.gameObject);
            // The coop's flock is counted from today on the plug-in's three-second round; a day
            // later its three fed hens have laid.
            var coop = Game.Buy<ShipItem>(Coop);
            Engine.Run(3.5f);
            GameState.day++;
            Engine.Run(3.5f);
            // A cask of salt pork opened (the seal's own window breaks it) and nailed shut again.
            var cask = Game.Buy<ShipItemCrate>(SaltPork);
            Engine.Step();
            cask.UnsealCrate();
            Engine.Run(3.5f);
            Game.Hold(Game.Buy<ShipItem>(Hammer));
            Game.Use(cask);
            Object.Destroy(World.Player.GetHeldItem().gameObject);
            Assert.True(MindVittles.KeepFrom(pot, "Saved stew"));
            // A pot no longer in the world leaves its record out of the save.
            var gone = Game.PotOf(SmallPot, Potato);
            int goneId = gone.GetComponent<SaveablePrefab>().instanceId;
            Object.Destroy(gone.gameObject);
            Engine.Step();

            var all = new ShipItem[] { pot, bowl, mug, jar, pan, bake, flour, coop, cask };
            var ids = all.Select(i => i.GetComponent<SaveablePrefab>().instanceId).ToArray();
            var before = all.Select(State).ToArray();
            Assert.Equal("carrot 0.545, potato 0.455", Shares(pot));
            Assert.Equal(Shares(pot), Shares(bowl));
            Assert.Equal(Shares(pot), Shares(mug));
            Assert.Equal(Shares(pot), Shares(jar));
            Assert.Equal("cheese 0.667, potato 0.333", Shares(pan));
            Assert.Equal(1f, Bake.LoadOf(bake).progress);
            Assert.True(Dry.FlourIn(flour) > 0f);
            Assert.Equal(3f, Hens.Of(coop).eggs);

            SaveLoadManager.instance.SaveGame();
            // The records as the save holds them; the jars' clocks run on, so they are left out.
            string[] keys = { "Vittles.vessels", "Vittles.bake", "Vittles.flour", "Vittles.hens", "Vittles.meat", "Vittles.casks" };
            var saved = keys.Select(k => GameState.modData[k]).ToArray();
            Assert.Equal(24, saved[4].Split(';').Length);
            var vessels = saved[0].Split(';').Select(e => int.Parse(e.Split('|')[0])).ToArray();
            Assert.Contains(ids[0], vessels);
            Assert.DoesNotContain(goneId, vessels);
            // What is done after the save is undone by the load.
            Game.Hold(Game.Buy<ShipItemFood>(Carrot));
            Game.Use(pot);
            Assert.NotEqual(before[0], State(pot));
            Assert.True(MindVittles.KeepFrom(pot, "Kept after the save"));
            SaveLoadManager.instance.LoadGame();
            // The coop's words are written on the plug-in's three-second round.
            Engine.Run(3.5f);

            var loaded = ids.Select(id => SaveLoadManager.instance.GetCurrentPrefabs().Single(p => p.instanceId == id).GetComponent<ShipItem>()).ToArray();
            for (int i = 0; i < all.Length; i++)
            {
                Assert.True(all[i] == null);
                Assert.Equal(before[i], State(loaded[i]));
            }
            // Saved again, the records read back are written as they were.
            SaveLoadManager.instance.SaveGame();
            Assert.Equal(saved, keys.Select(k => GameState.modData[k]).ToArray());
            Assert.Equal(1f, Bake.LoadOf(loaded[5]).progress);
            Assert.Equal(3f, Hens.Of(loaded[7]).eggs);
            Assert.Contains(Recipes.All, r => r.name == "Saved stew");
            Assert.DoesNotContain(Recipes.All, r => r.name == "Kept after the save");
            Assert.False(MindVittles.LegacyLoad);
            foreach (var item in loaded.Concat(loaded[8].GetComponent<CrateInventory>().containedItems)) Object.Destroy(item.gameObject);
            GameState.day--;
            Engine.Step();
        }

        [Fact]
        public void ADishsRecordFollowsItsFoodFromAPotAndAPanIntoBowls()
        {
            var pot = Game.PotOf(BigPot, Potato, Carrot);
            Assert.Equal("potato 0.625, carrot 0.375", Shares(pot));
            Assert.Equal(16f, MindVittles.EnergyOf(pot), 3);
            var soup = Game.Buy<ShipItemBottle>(Bowl);
            Game.Hold(soup);
            Game.Use(pot);
            // Three of the pot's thirty units went into the bowl, and a tenth of what went in with them.
            Assert.Equal(Shares(pot), Shares(soup));
            Assert.Equal(1.6f, MindVittles.EnergyOf(soup), 3);
            Assert.Equal(14.4f, MindVittles.EnergyOf(pot), 3);

            var pan = PanOf(PotatoSlice, CheeseSlice);
            Assert.Equal("cheese 0.667, potato 0.333", Shares(pan));
            var mix = Game.Buy<ShipItemBottle>(Bowl);
            Game.Hold(mix);
            Game.Use(pan);
            Assert.Equal("cheese 0.667, potato 0.333", Shares(mix));
            Assert.Equal(0f, MindVittles.EnergyOf(pan));
            // A new mix in the emptied pan starts its own record, and the bowl blends it with what it holds.
            Game.Hold(Game.Buy<ShipItemFood>(PotatoSlice));
            Game.Use(pan);
            Assert.Equal("potato 1", Shares(pan));
            Game.Hold(mix);
            Game.Use(pan);
            Assert.Equal("cheese 0.5, potato 0.5", Shares(mix));
            Assert.Equal(12f, MindVittles.EnergyOf(mix), 3);
            World.Player.DropItem();
            foreach (var v in new ShipItem[] { pot, soup, pan, mix }) Object.Destroy(v.gameObject);
            Engine.Step();
        }

        // What the player reads of a vessel: its look text and its Mind Vittles page.
        static string State(ShipItem item)
        {
            MindVittles.PageFor(item, out string title, out List<string> lines, out bool canKeep);
            // The freshness bar and the hours left move on with the clock.
            string look = item.lookText + "\n" + item.description + "\n" + title + "\n" + string.Join("\n", lines) + "\n" + Shares(item);
            look = System.Text.RegularExpressions.Regex.Replace(look, "<color.*?</color>", "", System.Text.RegularExpressions.RegexOptions.Singleline);
            return System.Text.RegularExpressions.Regex.Replace(look, "rotten in about .*", "");
        }

        static string Shares(Component v)
        {
            return string.Join(", ", MindVittles.SharesOf(v).Select(kv => kv.Key + " " + kv.Value.ToString("0.###")));
        }

        // A skillet with the foods put into it, cold.
        static ShipItemSoup PanOf(params int[] foods)
        {
            var pan = Game.Buy<ShipItemSoup>(Skillet);
            foreach (int f in foods)
            {
                Game.Hold(Game.Buy<ShipItemFood>(f));
                Game.Use(pan);
            }
            World.Player.DropItem();
            return pan;
        }
    }
}
