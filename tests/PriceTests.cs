/*
 * Checks that setting the skillet price option immediately changes the value on the prefab
 * directory's template at 32707, then restores the setting.
 */
using Xunit;

namespace Vittles.Tests
{
    public class PriceTests
    {
        [Fact]
        public void APriceSettingChangesTheTemplatesValue()
        {
            string unused = Game.Log;
            int was = VittlesPlugin.SkilletPrice.Value;
            VittlesPlugin.SkilletPrice.Value = 321;
            Assert.Equal(321, PrefabsDirectory.instance.directory[32707].GetComponent<ShipItem>().value);
            VittlesPlugin.SkilletPrice.Value = was;
        }
    }
}
