// Stands in for ZXing.Net.Mobile (ZXing.Mobile): the camera sees the code a run gives in the data folder's
// file "qrcode" (its text; with no such file the user backs out of the scanner).
using System.IO;
using System.Threading.Tasks;
using Android.App;

namespace ZXing
{
    public enum BarcodeFormat
    {
        QR_CODE = 256,
    }

    public class Result
    {
        public Result(string text, BarcodeFormat format)
        {
            Text = text;
            BarcodeFormat = format;
        }

        public string Text { get; }
        public BarcodeFormat BarcodeFormat { get; }
    }
}

namespace ZXing.Mobile
{
    public class MobileBarcodeScanner
    {
        public static void Initialize(Application app) { }

        public Task<ZXing.Result> Scan()
        {
            var file = Path.Combine(ActivityThread.DataDir, "qrcode");
            return Task.FromResult(File.Exists(file) ? new ZXing.Result(File.ReadAllText(file).Trim(), BarcodeFormat.QR_CODE) : null);
        }
    }
}
