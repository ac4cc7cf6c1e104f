/*
 * Base for windows that, once loaded, move to the second entry of Screen.AllScreens when more than
 * one screen exists; with a single screen they stay where they opened.
 */
namespace lorverel.view.window.vice
{
    public abstract class BaseViceWindow : BaseWindow
    {
        protected override void InitView()
        {
            Loaded += (o, e) =>
            {
                if (System.Windows.Forms.Screen.AllScreens.Length > 1)
                {
                    Move2Screen(System.Windows.Forms.Screen.AllScreens[1]);
                }
            };
        }
    }
}
