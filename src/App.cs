/*
 * Constructing the app makes a new MainPage its root page.
 */
using Xamarin.Forms;

namespace CarrotGame
{
    public class App : Application
    {
        public App()
        {
            MainPage = new MainPage();
        }
    }
}
