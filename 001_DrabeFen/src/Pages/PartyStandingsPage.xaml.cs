/*
 * Loads one party's standings each time the app reports this page appearing, filling a new view
 * model and then copying the party name into the title.
 */
using System;
using DrabeFen.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrabeFen.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PartyStandingsPage : ContentPage
    {
        readonly int PartyId;

        public PartyStandingsPage(int partyId)
        {
            this.PartyId = partyId;
            InitializeComponent();

            this.BindingContext = new PartyStandingsViewModel();
            // The event fires for every page in the app, so the handler compares the page with
            // itself first.
            Application.Current.PageAppearing += OnPageAppearing;
        }

        /// <summary>
        /// The page listens to PageAppearing only while it is shown, so a closed page is not kept
        /// alive by the application; it listens again before the event of its next appearance.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            Application.Current.PageAppearing -= OnPageAppearing;
            Application.Current.PageAppearing += OnPageAppearing;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            Application.Current.PageAppearing -= OnPageAppearing;
        }

        public async void OnPageAppearing(object sender, Page e)
        {
            if (e == this)
            {
                var viewModel = (PartyStandingsViewModel)BindingContext;
                await viewModel.LoadStandings(PartyId);

                // Runs only after loading completes.
                Title = viewModel.PartyName;
            }
        }
    }
}
