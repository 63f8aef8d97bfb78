/*
 * Supplies IDownloadService on Android; Add takes no arguments and performs no work.
 */
using Android.App;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;


namespace BelraVel.Droid
{
	public class DroidDownloadService : IDownloadService
	{
		public DroidDownloadService()
		{
            
		}

		public void Add()
		{
			
		}
	}
}
