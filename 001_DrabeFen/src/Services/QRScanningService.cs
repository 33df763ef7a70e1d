/*
 * Opens the ZXing mobile camera scanner with default options and a localized prompt, and returns
 * the decoded barcode text.
 */
using ZXing.Mobile;
using System.Threading.Tasks;
using DrabeFen.Resx;

namespace DrabeFen.Services
{
    public class QRScanningService
    {
        public async Task<string> ScanAsync()
        {
            MobileBarcodeScanningOptions options = new MobileBarcodeScanningOptions();

            MobileBarcodeScanner scanner = new MobileBarcodeScanner()
            {
                TopText = AppResources.QRCodeTopText
            };

            var result = await scanner.Scan(options);

            // A null scan result yields null rather than an exception.
            return result?.Text;
        }
    }
}
