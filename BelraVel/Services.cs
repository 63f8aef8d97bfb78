/*
 * Holds the platform services resolved from ServiceContainer, which other files reach through
 * using static.
 */
namespace BelraVel
{
	public class Services
	{
		static IGuiService guiService;
		public static IGuiService GuiService {
			get { return guiService; }
		}

		static IPathService pathService;
		public static IPathService PathService {
			get { return pathService; }
		}

		static IDeviceService deviceService;
		public static IDeviceService DeviceService {
			get { return deviceService; }
		}

		/// <summary>
		/// Runs once, before any member is first used, so each service is resolved a single time
		/// and then shared.
		/// </summary>
		static Services() 
		{
            guiService = ServiceContainer.Resolve<IGuiService>();
			pathService = ServiceContainer.Resolve<IPathService>();
			deviceService = ServiceContainer.Resolve<IDeviceService>();
		}
	}
}
