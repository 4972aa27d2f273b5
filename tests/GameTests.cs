/*
 * Drives the real game through TextHost: a test may write a JSON save file, starts the app on it,
 * taps buttons by ClassId with Type, moves the host clock with Advance, and reads back labels,
 * button images and Application.Properties. Most coin sums below start from a new game's 4 coins
 * and its default costs of 25, 70 and 13. The tests run one after another because they share
 * Xamarin.Forms static state, and each test instance has its own temporary save file, which
 * Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CarrotHost;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;

// Xamarin.Forms keeps its platform, its services and the current app in static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CarrotGame.Tests
{
    public class GameTests : IDisposable
    {
        /// <summary>
        /// xUnit makes one instance per test, so a new Guid keeps each test's save apart.
        /// </summary>
        private readonly string saveFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        private TextHost host;

        public void Dispose()
        {
            // File.Delete does nothing when the file is missing, as it is when no save was
            // written.
            File.Delete(saveFile);
        }

        //Start the app on the stand-in host, from a saved game when one is given
        private void Start(params (string Key, object Value)[] saved)
        {
            // With no pairs nothing is written, so a fresh file starts a new game, while a file
            // left by an earlier Sleep is loaded again.
            if (saved.Length > 0)
            {
                // Strings become JSON strings and ints JSON numbers, which TextHost reads back as
                // string and int, so each value reaches Properties with the C# type given here.
                File.WriteAllText(saveFile, JsonSerializer.Serialize(saved.ToDictionary(property => property.Key, property => property.Value)));
            }
            // TextWriter.Null discards the drawn screens; tests inspect the page objects instead.
            host = new TextHost(saveFile, TextWriter.Null);
            host.Start();
        }

        private void Type(params string[] lines)
        {
            foreach (string line in lines)
            {
                host.Type(line);
            }
        }

        private string Label(string name)
        {
            return host.App.MainPage.FindByName<Label>(name).Text;
        }

        //Carrots, coins and the three upgrades' costs
        private string[] Labels()
        {
            return new[] { "labelCarrots", "labelMoney", "labelUpgrade1", "labelUpgrade2", "labelUpgrade3" }.Select(Label).ToArray();
        }

        /// <summary>
        /// Returns the stored objects themselves, so an assertion tells the string "5" from the int
        /// 5.
        /// </summary>
        private object[] Saved(params string[] keys)
        {
            return keys.Select(key => host.App.Properties[key]).ToArray();
        }

        private string Image(string classId)
        {
            return (host.Button(classId).Source as FileImageSource).File;
        }

        [Fact]
        public void NewGameShowsTheDefaults()
        {
            Start();

            Assert.Equal(new[] { "0", "4", "25", "70", "13" }, Labels());
            Assert.Equal("watering_can.png", Image("upgrade3"));
            Assert.All(Enumerable.Range(1, 9), n => Assert.Equal("carrot0.png", Image("field" + n)));
            // On a new game UpgradeState is the string "0", but after a special upgrade the int 1.
            Assert.Equal(new object[] { "5", "1", "1", "30", "0" }, Saved("Price", "RewardMulti", "Amount", "RewardCooldown", "UpgradeState"));
        }

        [Fact]
        public void BuyingAPlotCostsTenToThePowerOfItsNumberLessOne()
        {
            // 100000011 = 10^0 + 10^1 + 10^8, the prices of plots 1, 2 and 9, so the three
            // purchases leave exactly 0.
            Start(("Money", "100000011"));

            Type("field1", "field2", "field9");

            Assert.Equal("0", Label("labelMoney"));
            Assert.Equal(new[] { "carrot1.png", "carrot1.png", "carrot1.png" }, new[] { "field1", "field2", "field9" }.Select(Image));
        }

        [Fact]
        public void WateringABoughtPlotCostsThreeCoins()
        {
            Start();

            // The first tap buys the plot for 1 of the 4 coins, the second waters it for the other
            // 3.
            Type("field1", "field1");

            Assert.Equal("0", Label("labelMoney"));
            Assert.Equal("carrot2.png", Image("field1"));
        }

        [Fact]
        public void WateredPlotsGrowEveryThreeSecondsUpToStageFiveAndAreSaved()
        {
            Start(("field1", "carrot2.png"));

            // Stage 2 becomes 3 at exactly 3 seconds; nine more pass 6 and 9 seconds (stages 4 and
            // 5) and stage 5 stays at 12.
            host.Advance(TimeSpan.FromSeconds(2.9));
            Assert.Equal("carrot2.png", Image("field1"));
            host.Advance(TimeSpan.FromSeconds(0.1));
            Assert.Equal("carrot3.png", Image("field1"));
            host.Advance(TimeSpan.FromSeconds(9));
            Assert.Equal("carrot5.png", Image("field1"));
            // No Sleep ran, so growth itself is expected to write the save.
            Assert.Contains("\"field1\":\"carrot5.png\"", File.ReadAllText(saveFile));
        }

        [Fact]
        public void HarvestingAddsTheYieldAndLeavesThePlotToBeWatered()
        {
            Start(("field1", "carrot5.png"), ("Amount", "3"));

            // Harvest adds Amount 3 to 0 carrots and drops the plot to carrot1, bought but
            // unwatered.
            Type("field1");

            Assert.Equal("3", Label("labelCarrots"));
            Assert.Equal("carrot1.png", Image("field1"));
        }

        [Fact]
        public void TappingAGrowingPlotSpeedsItUpOnlyAfterTheFirstSpecialUpgrade()
        {
            Start(("Money", "13"), ("field1", "carrot2.png"));

            // Without the upgrade the tap changes nothing; upgrade3 then spends all 13 coins and
            // the same tap moves carrot2 to carrot3.
            Type("field1");
            Assert.Equal("carrot2.png", Image("field1"));
            Type("upgrade3", "field1");
            Assert.Equal("carrot3.png", Image("field1"));
        }

        [Fact]
        public void SellingPaysTheSellPriceForEachCarrot()
        {
            Start(("Carrots", "3"), ("Price", "6"));

            // 3 carrots at 6 give 18, plus the 4 starting coins: 22.
            Type("sell");

            Assert.Equal("0", Label("labelCarrots"));
            Assert.Equal("22", Label("labelMoney"));
        }

        [Fact]
        public void TheChestGivesCoinsOrCarrotsAndRestsForTheCooldown()
        {
            Start(("RewardMulti", "3"), ("RewardCooldown", 15));
            // Held so the later checks read this same button.
            ImageButton chest = host.Button("chest");

            Type("chest");
            // Coins earned are the money above the 4 starting coins.
            int coins = int.Parse(Label("labelMoney")) - 4, carrots = int.Parse(Label("labelCarrots"));
            // An immediate second tap must give nothing: the asserts expect the first tap's
            // totals.
            Type("chest");

            Assert.True(coins == 0 || carrots == 0);
            // Only one kind of reward, a multiple of RewardMulti 3 from 0 to 27.
            Assert.Contains(coins + carrots, Enumerable.Range(0, 10).Select(n => n * 3));
            Assert.Equal((coins + 4).ToString(), Label("labelMoney"));
            Assert.Equal(carrots.ToString(), Label("labelCarrots"));
            Assert.False(chest.IsEnabled);
            Assert.Equal(0.5, chest.Opacity);
            // Cooldown 15: still resting at 14.9 seconds, enabled and fully opaque at exactly 15.
            host.Advance(TimeSpan.FromSeconds(14.9));
            Assert.False(chest.IsEnabled);
            host.Advance(TimeSpan.FromSeconds(0.1));
            Assert.True(chest.IsEnabled);
            Assert.Equal(1, chest.Opacity);
        }

        [Fact]
        public void ThePriceUpgradeRaisesTheSellPriceAndItsCost()
        {
            Start(("Money", "55"));

            // 55 pays 25 and then 30, leaving 0; the next cost shows 36 and the price goes from 5
            // to 8.
            Type("upgrade1", "upgrade1");

            Assert.Equal("0", Label("labelMoney"));
            Assert.Equal("36", Label("labelUpgrade1"));
            Assert.Equal("8", host.App.Properties["Price"]);
        }

        [Fact]
        public void TheRewardUpgradeRaisesTheMultiplierAndItsCost()
        {
            Start(("Money", "70"));

            // The 70 cost takes all coins; the multiplier goes from 1 to 2, the next cost to 303.
            Type("upgrade2");

            Assert.Equal("0", Label("labelMoney"));
            Assert.Equal("303", Label("labelUpgrade2"));
            Assert.Equal("2", host.App.Properties["RewardMulti"]);
        }

        [Fact]
        public void TheFirstSpecialUpgradeMovesToTheRewardTimeUpgrade()
        {
            Start(("Money", "13"));

            // The 13 coins buy it; the next costs 118 and UpgradeState is stored as the int 1.
            Type("upgrade3");

            Assert.Equal("0", Label("labelMoney"));
            Assert.Equal("118", Label("labelUpgrade3"));
            Assert.Equal("reward_time.png", Image("upgrade3"));
            Assert.Equal(1, host.App.Properties["UpgradeState"]);
        }

        [Fact]
        public void WinningAndChoosingNeustartStartsANewGame()
        {
            // UpgradeState 6 is the state the cycling test reaches at win.png; the win costs
            // SpecialUp 1000000000 of the 1000000005 coins, and Price 8 and field1 at carrot3 show
            // whether the reset clears them.
            Start(("Money", "1000000005"), ("SpecialUp", "1000000000"), ("UpgradeState", 6), ("Price", "8"), ("field1", "carrot3.png"));

            Type("upgrade3", "Neustart");

            Assert.Equal(new[] { "0", "4", "25", "70", "13" }, Labels());
            Assert.Equal("watering_can.png", Image("upgrade3"));
            Assert.Equal("carrot0.png", Image("field1"));
            Assert.Equal("5", host.App.Properties["Price"]);
        }

        [Fact]
        public void NeustartResetsTheGameBeforeItsSaveIsWritten()
        {
            Start(("Money", "1000000005"), ("SpecialUp", "1000000000"), ("UpgradeState", 6), ("field1", "carrot3.png"));
            // Registered after Start, which has already loaded the save, since PendingSave cannot
            // load; later saves wait on Written.
            var save = new PendingSave();
            DependencyService.RegisterSingleton<IDeserializer>(save);

            try
            {
                Type("upgrade3", "Neustart");
                // Three seconds would grow an unreset field1 from carrot3 to carrot4, and the sell
                // tap runs another round of queued actions, so the asserts catch a reset held back
                // by the pending save.
                host.Advance(TimeSpan.FromSeconds(3));
                Type("sell");
            }
            finally
            {
                // Completes the pending saves even when a step throws.
                save.Written.SetResult(true);
            }

            Assert.Equal(new[] { "0", "4", "25", "70", "13" }, Labels());
            Assert.Equal("carrot0.png", Image("field1"));
        }

        [Fact]
        public void WinningAndChoosingWeiterMakesTheWinFree()
        {
            Start(("Money", "1000000005"), ("SpecialUp", "1000000000"), ("UpgradeState", 6));

            Type("upgrade3", "Weiter");

            // 1000000005 - 1000000000 leaves 5, and the win's cost then shows 0.
            Assert.Equal("5", Label("labelMoney"));
            Assert.Equal("0", Label("labelUpgrade3"));
        }

        [Fact]
        public void TheGameIsRestoredAfterTheAppSlept()
        {
            Start(("Money", "14"));
            Type("upgrade3", "field1");
            // Sleep writes the save file, which the second Start loads in a new host.
            host.Sleep();

            Start();

            // 14 coins pay 13 for the special upgrade and 1 for field1, leaving 0.
            Assert.Equal(new[] { "0", "0", "25", "70", "118" }, Labels());
            Assert.Equal("reward_time.png", Image("upgrade3"));
            Assert.Equal("carrot1.png", Image("field1"));
            Assert.Equal(1, host.App.Properties["UpgradeState"]);
        }

        [Fact]
        public void TooFewCoinsBuyNothing()
        {
            Start(("Money", "2"), ("field1", "carrot1.png"));

            // With 2 coins: field2 costs 10, watering field1 3, the upgrades 25, 70 and 13, so
            // every tap fails.
            Type("field2", "field1", "upgrade1", "upgrade2", "upgrade3");

            Assert.Equal(new[] { "0", "2", "25", "70", "13" }, Labels());
            Assert.Equal(new[] { "carrot1.png", "carrot0.png", "watering_can.png" }, new[] { "field1", "field2", "upgrade3" }.Select(Image));
            Assert.Equal(new object[] { "5", "1", "0" }, Saved("Price", "RewardMulti", "UpgradeState"));
        }

        [Fact]
        public void GrowthLeavesUnwateredAndRipePlotsAlone()
        {
            Start(("field1", "carrot0.png"), ("field2", "carrot1.png"), ("field3", "carrot5.png"));

            // Two growth periods: carrot0 is unbought, carrot1 unwatered and carrot5 ripe, so none
            // changes.
            host.Advance(TimeSpan.FromSeconds(6));

            Assert.Equal(new[] { "carrot0.png", "carrot1.png", "carrot5.png" }, new[] { "field1", "field2", "field3" }.Select(Image));
        }

        [Fact]
        public void TheSpecialUpgradeCyclesThroughItsStatesToTheWin()
        {
            Start(("Money", "100000000000"));
            var images = Enumerable.Range(0, 6).Select(_ => { Type("upgrade3"); return Image("upgrade3"); }).ToList();

            Assert.Equal(new[] { "reward_time.png", "carrot_up.png", "reward_time.png", "carrot_up.png", "reward_time.png", "win.png" }, images);
            Assert.Equal("1000000000", Label("labelUpgrade3"));
            // After the win UpgradeState is the int 6, RewardCooldown the int 15 and Amount the
            // string "5".
            Assert.Equal(new object[] { 6, 15, "5" }, Saved("UpgradeState", "RewardCooldown", "Amount"));
        }

        //A save that is still being written until the test finishes it, as a phone's storage can be
        private class PendingSave : IDeserializer
        {
            /// <summary>
            /// Every save returns this task, so saves stay incomplete until a test sets its result.
            /// </summary>
            public readonly TaskCompletionSource<bool> Written = new TaskCompletionSource<bool>();

            /// <summary>
            /// Loading throws, so this may only be registered after the app has loaded its
            /// properties.
            /// </summary>
            public Task<IDictionary<string, object>> DeserializePropertiesAsync() => throw new NotSupportedException();

            public Task SerializePropertiesAsync(IDictionary<string, object> properties) => Written.Task;
        }
    }
}
