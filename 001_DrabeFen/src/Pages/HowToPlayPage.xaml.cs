/*
 * Builds the how-to-play page, then shows the installed app version in place of the label's
 * placeholder.
 */
namespace DrabeFen.Pages {
    [Xamarin.Forms.Xaml.XamlCompilation(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class HowToPlayPage : Xamarin.Forms.ContentPage {
        public HowToPlayPage() {
            InitializeComponent();
            // Must follow InitializeComponent, which creates this label.
            Label_GameVersion.Text = "version " + Xamarin.Essentials.AppInfo.VersionString;
        }
    }
}
