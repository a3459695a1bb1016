/*
 * Checks the game as it stands right after start: the log lines written as the plug-in arms, the
 * plug-in's prefabs sitting at their own indexes in the game's prefab directory, and the meshes
 * drawn for food cooked in a skillet.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Vittles.Tests
{
    public class StartTests
    {
        [Fact]
        public void AwakeArmsThePatchesAndTheFirstUpdateTheLateOnes()
        {
            string log = Game.Log;
            Assert.Contains("Vittles 1.0.64: armed (save numbers 32707 skillet, 32708-32710 bowls, 32711 wok).", log);
            Assert.Contains("bundle opened", log);
            Assert.Contains("soup in a mug is on", log);
            Assert.DoesNotContain("could not start", log);
        }

        [Fact]
        public void PopulateShipItemsPutsTheItemsAtTheirSaveNumbers()
        {
            string unused = Game.Log;
            GameObject[] dir = PrefabsDirectory.instance.directory;
            // With this length, every index in the table below is inside the array.
            Assert.True(dir.Length >= 32752);
            var expected = new (int, string)[]
            {
                (32707, "skillet"), (32708, "wooden bowl"), (32709, "metal bowl"), (32710, "porcelain bowl"), (32711, "wok"),
                (32712, "baking sheet"), (32713, "sack"), (32716, "spice"), (32719, "jar"), (32720, "pork"),
                (32721, "beef"), (32722, "cask"), (32725, "coop"), (32730, "dough")
            };
            foreach (var (index, name) in expected)
            {
                Assert.NotNull(dir[index]);
                // Contains matches part of the name, so "wooden bowl" passes for any prefab name
                // that includes it.
                Assert.Contains(name, dir[index].name);
                // The prefab's own save number must equal its slot, so a saved item loads back as
                // the same prefab.
                Assert.Equal(index, dir[index].GetComponent<SaveablePrefab>().prefabIndex);
            }
        }

        [Fact]
        public void DatesInAPanAreDrawnAsTheEmbeddedSingleDates()
        {
            var pan = Game.Buy<ShipItemSoup>(32707);
            Game.Hold(Game.Buy<ShipItemFood>(52));
            Game.Use(pan);
            // One second of running lets the cooked food's heap be built under the pan.
            Engine.Run(1f);
            Transform heap = pan.transform.Find("stir-fry");
            Assert.True(heap.childCount > 0);
            // Each piece in the "stir-fry" heap must use this mesh.
            Assert.All(heap.Cast<Transform>(), p => Assert.Equal("Vittles single date 0", p.GetComponent<MeshFilter>().sharedMesh.name));
            Game.Gone(pan);
        }
    }
}
