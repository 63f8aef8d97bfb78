namespace BelraVel
{
	/// <summary>
	/// View state shared with the HTML screens; the GUI service keeps it up to date.
	/// </summary>
	public class ViewService
	{
		private static ViewService instance = new ViewService();

		public static ViewService DefaultView
		{
			get
			{
				return instance;
			}
		}

		public bool IsVisibleOverlay { get; set; }
	}
}
