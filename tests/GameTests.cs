using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using CarrotHost;
using Xamarin.Forms;
using Xunit;

// Xamarin.Forms keeps its platform, its services and the current app in static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CarrotGame.Tests
{
    public class GameTests : IDisposable
    {
        private readonly string saveFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        private TextHost host;

        public void Dispose()
        {
            File.Delete(saveFile);
        }

        //Start the app on the stand-in host, from a saved game when one is given
        private void Start(params (string Key, object Value)[] saved)
        {
            if (saved.Length > 0)
            {
                File.WriteAllText(saveFile, JsonSerializer.Serialize(saved.ToDictionary(property => property.Key, property => property.Value)));
            }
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

        private string Image(string classId)
        {
            return (host.Button(classId).Source as FileImageSource).File;
        }

        [Fact]
        public void NewGameShowsTheDefaults()
        {
            Start();

            Assert.Equal(new[] { "0", "4", "25", "70", "13" }, new[] { "labelCarrots", "labelMoney", "labelUpgrade1", "labelUpgrade2", "labelUpgrade3" }.Select(Label));
            Assert.Equal("watering_can.png", Image("upgrade3"));
            Assert.All(Enumerable.Range(1, 9), n => Assert.Equal("carrot0.png", Image("field" + n)));
            Assert.Equal(new object[] { "5", "1", "1", "30", "0" }, new[] { "Price", "RewardMulti", "Amount", "RewardCooldown", "UpgradeState" }.Select(key => host.App.Properties[key]));
        }
    }
}
