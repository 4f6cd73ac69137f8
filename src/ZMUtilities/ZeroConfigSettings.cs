using System;
using System.ServiceProcess;

namespace ZMUtilities
{
	/// <summary>
	/// Controls the Windows wireless zero configuration service
	/// </summary>
	public static class ZeroConfigSettings
	{
		/// <summary>
		/// Stops the service and waits until it has stopped. A failure is logged, never thrown.
		/// </summary>
		public static void StopService(string name)
		{
			try
			{
				ServiceController service = new ServiceController(name);
				if (service.Status != ServiceControllerStatus.Stopped)
				{
					service.Stop();
					service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
				}
			}
			catch (Exception ex)
			{
				BugsHandler.Instance.Log(ex, "CyreZo");
			}
		}
	}
}
