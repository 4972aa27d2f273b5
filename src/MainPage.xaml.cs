/*
 * Runs a carrot-farming clicker page whose whole game state lives in
 * Application.Current.Properties as strings, read and written through typed properties that also
 * refresh on-screen labels. The constructor fills in missing defaults and paints the page in
 * Setup, then a repeating three-second timer advances growing plots and saves the store. One
 * shared tap handler dispatches on each button's ClassId: plots move through stages encoded as the
 * digit in "carrotN.png", and the market, chest and three upgrade buttons spend or earn Money and
 * Carrots. The third upgrade walks UpgradeState from 0 to 6, ending in Win.
 */
using System;
using Xamarin.Forms;
using System.Numerics;
using System.Threading.Tasks;

namespace CarrotGame
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Each BigInteger property parses its value from the property store on every read, so
        /// Setup must have added the key first or the read throws. Setting it writes the decimal
        /// string to the store and, through the chained assignment, the same text to labelCarrots.
        /// </summary>
        private BigInteger Carrots
        {
            get
            {
                return BigInteger.Parse(Application.Current.Properties["Carrots"].ToString());
            }
            set
            {
                Application.Current.Properties["Carrots"] = labelCarrots.Text = value.ToString();
            }
        }
        private BigInteger Money
        {
            get
            {
                return BigInteger.Parse(Application.Current.Properties["Money"].ToString());
            }
            set
            {
                Application.Current.Properties["Money"] = labelMoney.Text = value.ToString();
            }
        }
        /// <summary>
        /// Cost of the next price upgrade, mirrored on labelUpgrade1.
        /// </summary>
        private BigInteger PriceUp
        {
            get
            {
                return BigInteger.Parse(Application.Current.Properties["PriceUp"].ToString());
            }
            set
            {
                Application.Current.Properties["PriceUp"] = labelUpgrade1.Text = value.ToString();
            }
        }
        /// <summary>
        /// Sale price per carrot; it has no label, so it changes only in the store.
        /// </summary>
        private BigInteger Price
        {
            get
            {
                return BigInteger.Parse(Application.Current.Properties["Price"].ToString());
            }
            set
            {
                Application.Current.Properties["Price"] = value.ToString();
            }
        }
        /// <summary>
        /// Cost of the next reward upgrade, mirrored on labelUpgrade2.
        /// </summary>
        private BigInteger RewardUp
        {
            get
            {
                return BigInteger.Parse(Application.Current.Properties["RewardUp"].ToString());
            }
            set
            {
                Application.Current.Properties["RewardUp"] = labelUpgrade2.Text = value.ToString();
            }
        }
        /// <summary>
        /// Multiplier for chest rewards, starting at 1 and raised by one per reward upgrade.
        /// </summary>
        private BigInteger RewardMulti
        {
            get
            {
                return BigInteger.Parse(Application.Current.Properties["RewardMulti"].ToString());
            }
            set
            {
                Application.Current.Properties["RewardMulti"] = value.ToString();
            }
        }
        /// <summary>
        /// Cost of the next special upgrade, mirrored on labelUpgrade3; it is set to 1000000000
        /// before the final step and to 0 if the player keeps playing after winning.
        /// </summary>
        private BigInteger SpecialUp
        {
            get
            {
                return BigInteger.Parse(Application.Current.Properties["SpecialUp"].ToString());
            }
            set
            {
                Application.Current.Properties["SpecialUp"] = labelUpgrade3.Text = value.ToString();
            }
        }
        private int UpgradeState
        {
            get
            {
                // Setup stores the default as the string "0" while the setter stores a boxed int;
                // Convert.ToInt32 reads either form.
                return Convert.ToInt32(Application.Current.Properties["UpgradeState"]);
            }
            set
            {
                Application.Current.Properties["UpgradeState"] = value;
            }
        }
        /// <summary>
        /// Seconds the chest stays disabled after opening: 30 by default and cut by 5 in upgrade
        /// states 1, 3 and 5, so it can reach 15.
        /// </summary>
        private int RewardCooldown
        {
            get
            {
                return Convert.ToInt32(Application.Current.Properties["RewardCooldown"]);
            }
            set
            {
                Application.Current.Properties["RewardCooldown"] = value;
            }
        }
        /// <summary>
        /// Carrots gained per harvest: it starts at 1 and grows by 2 in upgrade states 2 and 4,
        /// reaching 5.
        /// </summary>
        private BigInteger Amount
        {
            get
            {
                return BigInteger.Parse(Application.Current.Properties["Amount"].ToString());
            }
            set
            {
                Application.Current.Properties["Amount"] = value.ToString();
            }
        }

        public MainPage()
        {
            InitializeComponent();
            // Setup has to run after InitializeComponent because it writes to the labels and
            // images the XAML creates, and before the timer so that GrowAndSave finds the plot
            // images already set.
            Setup();

            //grows
            Device.StartTimer(TimeSpan.FromSeconds(3), GrowAndSave);
        }
        /// <summary>
        /// Adds each missing key with its default, leaving saved values untouched, then pushes the
        /// stored state onto the page. Win calls it again after clearing the store to restart the
        /// game.
        /// </summary>
        private void Setup()
        {
            //set defaut values if not set
            //Game values
            if (!Application.Current.Properties.ContainsKey("Carrots"))
            {
                // Defaults are stored as strings so that the BigInteger getters can parse them.
                Application.Current.Properties.Add("Carrots", "0");
            }
            if (!Application.Current.Properties.ContainsKey("Money"))
            {
                Application.Current.Properties.Add("Money", "4");
            }
            if (!Application.Current.Properties.ContainsKey("PriceUp"))
            {
                Application.Current.Properties.Add("PriceUp", "25");
            }
            if (!Application.Current.Properties.ContainsKey("Price"))
            {
                Application.Current.Properties.Add("Price", "5");
            }
            if (!Application.Current.Properties.ContainsKey("RewardUp"))
            {
                Application.Current.Properties.Add("RewardUp", "70");
            }
            if (!Application.Current.Properties.ContainsKey("RewardMulti"))
            {
                Application.Current.Properties.Add("RewardMulti", "1");
            }
            if (!Application.Current.Properties.ContainsKey("SpecialUp"))
            {
                Application.Current.Properties.Add("SpecialUp", "13");
            }
            if (!Application.Current.Properties.ContainsKey("UpgradeState"))
            {
                Application.Current.Properties.Add("UpgradeState", "0");
            }
            if (!Application.Current.Properties.ContainsKey("RewardCooldown"))
            {
                Application.Current.Properties.Add("RewardCooldown", "30");
            }
            if (!Application.Current.Properties.ContainsKey("Amount"))
            {
                Application.Current.Properties.Add("Amount", "1");
            }
            //Field values
            if (!Application.Current.Properties.ContainsKey("field1"))
            {
                // Every plot starts at stage 0, an empty plot that has to be bought.
                Application.Current.Properties.Add("field1", "carrot0.png");
            }
            if (!Application.Current.Properties.ContainsKey("field2"))
            {
                Application.Current.Properties.Add("field2", "carrot0.png");
            }
            if (!Application.Current.Properties.ContainsKey("field3"))
            {
                Application.Current.Properties.Add("field3", "carrot0.png");
            }
            if (!Application.Current.Properties.ContainsKey("field4"))
            {
                Application.Current.Properties.Add("field4", "carrot0.png");
            }
            if (!Application.Current.Properties.ContainsKey("field5"))
            {
                Application.Current.Properties.Add("field5", "carrot0.png");
            }
            if (!Application.Current.Properties.ContainsKey("field6"))
            {
                Application.Current.Properties.Add("field6", "carrot0.png");
            }
            if (!Application.Current.Properties.ContainsKey("field7"))
            {
                Application.Current.Properties.Add("field7", "carrot0.png");
            }
            if (!Application.Current.Properties.ContainsKey("field8"))
            {
                Application.Current.Properties.Add("field8", "carrot0.png");
            }
            if (!Application.Current.Properties.ContainsKey("field9"))
            {
                Application.Current.Properties.Add("field9", "carrot0.png");
            }

            //Set Values
            Carrots = BigInteger.Parse(Application.Current.Properties["Carrots"].ToString());
            // These assignments round-trip each stored value through its setter only so that the
            // labels show the saved numbers; Price, RewardMulti and Amount have no label and are
            // skipped.
            Money = BigInteger.Parse(Application.Current.Properties["Money"].ToString());
            PriceUp = BigInteger.Parse(Application.Current.Properties["PriceUp"].ToString());
            RewardUp = BigInteger.Parse(Application.Current.Properties["RewardUp"].ToString());
            SpecialUp = BigInteger.Parse(Application.Current.Properties["SpecialUp"].ToString());

            //Set field content
            (field1.Source as FileImageSource).File = (string)Application.Current.Properties["field1"];
            (field2.Source as FileImageSource).File = (string)Application.Current.Properties["field2"];
            (field3.Source as FileImageSource).File = (string)Application.Current.Properties["field3"];
            (field4.Source as FileImageSource).File = (string)Application.Current.Properties["field4"];
            (field5.Source as FileImageSource).File = (string)Application.Current.Properties["field5"];
            (field6.Source as FileImageSource).File = (string)Application.Current.Properties["field6"];
            (field7.Source as FileImageSource).File = (string)Application.Current.Properties["field7"];
            (field8.Source as FileImageSource).File = (string)Application.Current.Properties["field8"];
            (field9.Source as FileImageSource).File = (string)Application.Current.Properties["field9"];

            //Set Buttons
            switch (UpgradeState)
            {
                // The upgrade3 image shows what the next purchase will give, which depends on the
                // current state; Button_Clicked keeps the same mapping when the state advances.
                case 0: //water
                    (upgrade3.Source as FileImageSource).File = "watering_can.png";
                    break;
                case 2:
                case 4: //carrot
                    (upgrade3.Source as FileImageSource).File = "carrot_up.png";
                    break;
                case 1:
                case 3:
                case 5: //reward
                    (upgrade3.Source as FileImageSource).File = "reward_time.png";
                    break;
                case 6: //win
                    (upgrade3.Source as FileImageSource).File = "win.png";
                    break;
            }
        }

        //Reactivate the Chest
        private bool ReactivateChest()
        {
            // Called by the timer started on a chest tap; returning false stops that timer, so it
            // fires once.
            imageButtonChest.Opacity = 1;
            imageButtonChest.IsEnabled = true;
            return false;
        }
        /// <summary>
        /// Runs every three seconds from the constructor's timer. For each plot it reads the stage
        /// digit from the image name, e.g. "carrot3.png" gives 3, and advances stages 2 to 4 by
        /// one, so a watered plot reaches stage 5, ready, after about nine seconds. Stages 0, 1 and
        /// 5 wait for a tap. The new name is stored under the plot's ClassId, and returning true
        /// keeps the timer repeating.
        /// </summary>
        private bool GrowAndSave()
        {
            //Grow
            int current_number = (int)char.GetNumericValue((field1.Source as FileImageSource).File.Split('.')[0][(field1.Source as FileImageSource).File.Split('.')[0].Length - 1]);
            if (current_number > 1 && current_number < 5)
            {
                Application.Current.Properties[field1.ClassId] = (field1.Source as FileImageSource).File = "carrot" + (current_number + 1) + ".png";
            }

            current_number = (int)char.GetNumericValue((field2.Source as FileImageSource).File.Split('.')[0][(field2.Source as FileImageSource).File.Split('.')[0].Length - 1]);
            if (current_number > 1 && current_number < 5)
            {
                Application.Current.Properties[field2.ClassId] = (field2.Source as FileImageSource).File = "carrot" + (current_number + 1) + ".png";
            }

            current_number = (int)char.GetNumericValue((field3.Source as FileImageSource).File.Split('.')[0][(field3.Source as FileImageSource).File.Split('.')[0].Length - 1]);
            if (current_number > 1 && current_number < 5)
            {
                Application.Current.Properties[field3.ClassId] = (field3.Source as FileImageSource).File = "carrot" + (current_number + 1) + ".png";
            }

            current_number = (int)char.GetNumericValue((field4.Source as FileImageSource).File.Split('.')[0][(field4.Source as FileImageSource).File.Split('.')[0].Length - 1]);
            if (current_number > 1 && current_number < 5)
            {
                Application.Current.Properties[field4.ClassId] = (field4.Source as FileImageSource).File = "carrot" + (current_number + 1) + ".png";
            }

            current_number = (int)char.GetNumericValue((field5.Source as FileImageSource).File.Split('.')[0][(field5.Source as FileImageSource).File.Split('.')[0].Length - 1]);
            if (current_number > 1 && current_number < 5)
            {
                Application.Current.Properties[field5.ClassId] = (field5.Source as FileImageSource).File = "carrot" + (current_number + 1) + ".png";
            }

            current_number = (int)char.GetNumericValue((field6.Source as FileImageSource).File.Split('.')[0][(field6.Source as FileImageSource).File.Split('.')[0].Length - 1]);
            if (current_number > 1 && current_number < 5)
            {
                Application.Current.Properties[field6.ClassId] = (field6.Source as FileImageSource).File = "carrot" + (current_number + 1) + ".png";
            }

            current_number = (int)char.GetNumericValue((field7.Source as FileImageSource).File.Split('.')[0][(field7.Source as FileImageSource).File.Split('.')[0].Length - 1]);
            if (current_number > 1 && current_number < 5)
            {
                Application.Current.Properties[field7.ClassId] = (field7.Source as FileImageSource).File = "carrot" + (current_number + 1) + ".png";
            }

            current_number = (int)char.GetNumericValue((field8.Source as FileImageSource).File.Split('.')[0][(field8.Source as FileImageSource).File.Split('.')[0].Length - 1]);
            if (current_number > 1 && current_number < 5)
            {
                Application.Current.Properties[field8.ClassId] = (field8.Source as FileImageSource).File = "carrot" + (current_number + 1) + ".png";
            }

            current_number = (int)char.GetNumericValue((field9.Source as FileImageSource).File.Split('.')[0][(field9.Source as FileImageSource).File.Split('.')[0].Length - 1]);
            if (current_number > 1 && current_number < 5)
            {
                Application.Current.Properties[field9.ClassId] = (field9.Source as FileImageSource).File = "carrot" + (current_number + 1) + ".png";
            }

            //Save
            Application.Current.SavePropertiesAsync();
            //return true, so the timer gets called and continues to loop
            return true;
        }

        //Win the game
        private async Task Win()
        {
            // DisplayAlert returns true for the accept button, here the restart choice, and false
            // for continuing.
            if (await DisplayAlert("Gewonnen!", "Herzlichen Glückwunsch, du hast gewonnen! Möchtest du weiterspielen oder neu starten?", "Neustart", "Weiter"))
            {
                // Clearing the saved store and then calling Setup puts every key back to its
                // default before the save, so the grow timer and taps meanwhile find them. The plot
                // images on screen are reset from those defaults too.
                Application.Current.Properties.Clear();
                Setup();
                await Application.Current.SavePropertiesAsync();
            }
            else
            {
                // Continuing makes the special upgrade free, so each later tap on upgrade3 in
                // state 6 opens this dialog again.
                SpecialUp = 0;
            }
        }

        /// <summary>
        /// Shared click handler for all buttons, told apart by the prefix of their ClassId. The
        /// stage digit is computed for every button, but only plot buttons use it; for a non-digit
        /// character char.GetNumericValue returns -1 rather than throwing.
        /// </summary>
        void Button_Clicked(object sender, EventArgs e)
        {
            ImageButton button = sender as ImageButton;

            FileImageSource source = button.Source as FileImageSource;
            int current_number = (int)char.GetNumericValue(source.File.Split('.')[0][source.File.Split('.')[0].Length - 1]);

            if (button.ClassId.StartsWith("field"))
            {
                // Stages: 0 empty, 1 planted but dry, 2 to 4 growing, 5 ready. Whatever stage
                // results, the image and the stored value are rewritten after the switch, even
                // when nothing changed.
                switch (current_number)
                {
                    //can buy
                    case 0:
                        //Check balance
                        if (Money >= BigInteger.Parse(Math.Pow(10, char.GetNumericValue(button.ClassId[button.ClassId.Length - 1]) - 1).ToString()))
                        {
                            // A plot's purchase price is 10 to the power of its ClassId's last
                            // digit minus one: field1 costs 1, field3 costs 100, field9 costs
                            // 100000000. Math.Pow gives a double, which is turned into text and
                            // parsed as a BigInteger. A purchase leaves the plot at stage 1,
                            // needing water.
                            Money -= BigInteger.Parse(Math.Pow(10, char.GetNumericValue(button.ClassId[button.ClassId.Length - 1]) - 1).ToString());
                            current_number = 1;
                        }
                        break;
                    //Watering
                    case 1:
                        // Watering costs 3, so Money must be at least 3; it moves the plot to
                        // stage 2, from where the timer takes over.
                        if (Money > 2)
                        {
                            Money -= 3;
                            current_number++;
                        }
                        break;
                    //Harvest
                    case 5:
                        // Harvesting adds Amount carrots and returns the plot to stage 1, so it
                        // has to be watered again but not bought.
                        Carrots += Amount;
                        current_number = 1;
                        break;
                    //Everything else
                    default:
                        // Tapping a growing plot speeds it up by one stage only after the first
                        // special upgrade, the watering can, has moved UpgradeState above 0.
                        if (UpgradeState > 0)
                        {
                            current_number++;
                        }
                        break;
                }

                //save
                Application.Current.Properties[button.ClassId] = source.File = "carrot" + current_number + ".png";
            }
            //Market
            else if (button.ClassId.StartsWith("sell"))
            {
                // Sells all carrots at once at the current Price: with Price 5, seven carrots give
                // 35 Money.
                Money += Carrots * Price;
                Carrots = 0;
            }
            //Chest
            else if (button.ClassId.StartsWith("chest"))
            {
                // The chest is disabled and dimmed until ReactivateChest runs after RewardCooldown
                // seconds, read at tap time, so a later cooldown upgrade does not shorten a wait
                // already running.
                Random r = new Random();
                button.IsEnabled = false;
                button.Opacity = 0.5;
                // An even draw picks Money or Carrots, and the gain is 0 to 9 times RewardMulti,
                // so a tap can give nothing.
                switch (r.Next(2))
                {
                    case 0:
                        Money += r.Next(10) * RewardMulti;
                        break;
                    case 1:
                        Carrots += r.Next(10) * RewardMulti;
                        break;
                }
                Device.StartTimer(TimeSpan.FromSeconds(RewardCooldown), ReactivateChest);
            }
            //Upgrades
            //Price upgrade
            else if (button.ClassId.StartsWith("upgrade1"))
            {
                if (Money >= PriceUp)
                {
                    Money -= PriceUp;
                    // Price grows by 1 plus a sixth of itself with integer division: 5 becomes 6,
                    // and 12 becomes 15. The cost grows by a fifth: 25, then 30, then 36.
                    Price += 1 + Price / 6;
                    PriceUp += PriceUp / 5;
                }
            }
            //Reward upgrade
            else if (button.ClassId.StartsWith("upgrade2"))
            {
                if (Money >= RewardUp)
                {
                    Money -= RewardUp;
                    RewardMulti++;
                    // The next cost is about 4.33 times the old one: 70 + 210 + 23 gives 303.
                    RewardUp += RewardUp * 3 + RewardUp / 3;
                }
            }
            //Special upgrade
            else if (button.ClassId.StartsWith("upgrade3"))
            {
                if (Money >= SpecialUp)
                {
                    Money -= SpecialUp;
                    // The cost grows about ninefold before the effect is applied: 13 + 104 + 1
                    // gives 118. The effect switch uses the state before it is incremented, and
                    // state 0 has no case because its effect is UpgradeState becoming positive,
                    // which turns on the tap-to-grow rule for plots.
                    SpecialUp += SpecialUp * 8 + SpecialUp / 8;

                    //Special Upgrade depending on State
                    switch (UpgradeState)
                    {
                        //Carrot
                        case 2:
                        case 4:
                            Amount += 2;
                            break;
                        //Cooldown
                        case 1:
                        case 3:
                        case 5:
                            RewardCooldown -= 5;
                            break;
                        //Win
                        case 6:
                            // Win is not awaited, so the handler returns while the dialog is open;
                            // the early return keeps UpgradeState at 6 and the upgrade image
                            // unchanged.
                            Win();
                            return;
                    }

                    //After upgrade to next state
                    switch (UpgradeState)
                    {
                        //To Carrot upgrade
                        case 1:
                        case 3:
                            // The image now shows what the next state will give, matching the
                            // mapping in Setup: after state 1 or 3 comes a carrot upgrade.
                            source.File = "carrot_up.png";
                            break;
                        //To Cooldown upgrage
                        case 0:
                        case 2:
                        case 4:
                            source.File = "reward_time.png";
                            break;
                        //Second to last upgrade increases the price for the last upgrade to make it actually acquirable
                        case 5:
                            source.File = "win.png";
                            // This replaces the cost computed above, so the final upgrade costs
                            // 1000000000 whatever the previous cost was.
                            SpecialUp = 1000000000;
                            break;
                    }

                    //Dont allow more than state 6
                    if (UpgradeState < 6)
                    {
                        // The increment comes after both switches so that they see the old state.
                        // The full sequence runs 0 watering can, 1 cooldown, 2 carrots, 3
                        // cooldown, 4 carrots, 5 cooldown, 6 win.
                        UpgradeState++;
                    }
                }
            }
        }
    }
}
