/*
 * Shows a camera scanner that only looks for QR codes and reports the outcome through one of two
 * callbacks passed to the constructor. The XAML wires the scanner's result event to
 * Handle_OnScanResult. That handler and the back button both pop the page first, then call the
 * success or abort callback on the UI thread. Scanning starts when the page appears and stops when
 * it leaves.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing;
using ZXing.Net.Mobile.Forms;

namespace DrabeFen.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class QRCodePage : ZXingScannerPage
    {
        public delegate void SuccessfulScanResultCallback(string result);
        public delegate void AbortedScanResultCallback();

        readonly SuccessfulScanResultCallback SuccessCallback;
        readonly AbortedScanResultCallback AbortCallback;

        public QRCodePage(SuccessfulScanResultCallback successCallback, AbortedScanResultCallback abortCallback) : base(GetMobileBarcodeScanningOptions())
        {
            InitializeComponent();
            SuccessCallback = successCallback;
            AbortCallback = abortCallback;
        }

        /// <summary>
        /// Limiting PossibleFormats to QR_CODE stops the scanner from decoding other barcode types.
        /// </summary>
        private static ZXing.Mobile.MobileBarcodeScanningOptions GetMobileBarcodeScanningOptions()
        {
            return new ZXing.Mobile.MobileBarcodeScanningOptions
            {
                PossibleFormats = new System.Collections.Generic.List<BarcodeFormat>
                    {
                        BarcodeFormat.QR_CODE
                    }
            };
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            IsScanning = true;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            IsScanning = false;
        }

        /// <summary>
        /// A null result, or one with null text, is reported as a cancel rather than a success.
        /// Only the first result counts: scanning stops there, and later results are dropped.
        /// </summary>
        public void Handle_OnScanResult(Result result)
        {
            if (!IsScanning)
                return;
            IsScanning = false;
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Because the pop is awaited before the callback, the caller's code runs after
                // this page is off the navigation stack.
                await Navigation.PopAsync();
                if(result == null || result.Text == null)
                    AbortCallback();
                else
                    SuccessCallback(result.Text);
            });
        }

        protected override bool OnBackButtonPressed()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Navigation.PopAsync();
                AbortCallback();
            });
            // Returning true blocks the default back handling, so the PopAsync above removes the
            // page and the abort callback reports the cancel.
            return true;
        }
    }
}
