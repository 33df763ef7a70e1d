// Stand-in for ZXing.Net.Mobile and ZXing.Net.Mobile.Forms (not served here; a camera): the
// camera sees the picture file named by DRABEFEN_CAMERA_PICTURE, which ZXing.Net decodes.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SkiaSharp;
using Xamarin.Forms;
using ZXing.Common;
using ZXing.Mobile;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public List<BarcodeFormat> PossibleFormats { get; set; }
    }

    public class MobileBarcodeScanner
    {
        public string TopText { get; set; }

        public Task<Result> Scan(MobileBarcodeScanningOptions options) => Task.Run(() => Camera.Read(options));
    }

    internal static class Camera
    {
        /// <summary>Decodes the picture in front of the camera, null when there is none or no code in it.</summary>
        public static Result Read(MobileBarcodeScanningOptions options)
        {
            string path = Environment.GetEnvironmentVariable("DRABEFEN_CAMERA_PICTURE");
            using SKBitmap picture = path == null ? null : SKBitmap.Decode(path);
            if (picture == null)
                return null;
            using SKBitmap pixels = picture.Copy(SKColorType.Bgra8888);
            var reader = new BarcodeReaderGeneric { Options = new DecodingOptions { PossibleFormats = options?.PossibleFormats, TryHarder = true } };
            return reader.Decode(new RGBLuminanceSource(pixels.Bytes, pixels.Width, pixels.Height, RGBLuminanceSource.BitmapFormat.BGRA32));
        }
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerPage : ContentPage
    {
        public delegate void ScanResultDelegate(Result result);

        public event ScanResultDelegate OnScanResult;

        private readonly MobileBarcodeScanningOptions options;
        private bool isScanning;
        private bool isShown;

        public ZXingScannerPage(MobileBarcodeScanningOptions options = null)
        {
            this.options = options;
        }

        /// <summary>The camera scans while the page is shown and this is true; a code found is reported once.</summary>
        public bool IsScanning
        {
            get => isScanning;
            set
            {
                bool starts = value && !isScanning;
                isScanning = value;
                if (starts && isShown)
                    Scan();
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            isShown = true;
            if (isScanning)
                Scan();
        }

        protected override void OnDisappearing()
        {
            isShown = false;
            base.OnDisappearing();
        }

        private void Scan()
        {
            Task.Run(() =>
            {
                Result result = Camera.Read(options);
                if (result != null && isScanning)
                    OnScanResult?.Invoke(result);
            });
        }
    }
}
