// Stand-in for the scanner package ZXing.Net.Mobile: MobileBarcodeScanner.Scan() answers what the
// device's camera sees, i.e. the device user's "scan <FORMAT> <text>" (null on "scan cancel"), as a
// result of the real ZXing.Net package.
using System;
using System.Threading.Tasks;
using Android.Host;

namespace ZXing.Mobile
{
	public class MobileBarcodeScanner
	{
		public static void Initialize(Android.App.Application app)
		{
		}

		public async Task<Result> Scan()
		{
			var device = DeviceHost.Current;
			while (true)
			{
				device.Print("[camera] scanning...");
				var seen = await device.Camera();
				if (seen == null)
				{
					return null;
				}
				if (seen.Length == 2 && Enum.TryParse<BarcodeFormat>(seen[0], true, out var format) && Enum.IsDefined(typeof(BarcodeFormat), format))
				{
					return new Result(seen[1], null, null, format);
				}
				device.Print("[error] the camera sees no code: scan <FORMAT> <text> with FORMAT one of " + string.Join(", ", Enum.GetNames(typeof(BarcodeFormat))));
			}
		}
	}
}
