// Stand-in for System.ServiceProcess of Windows: the services are the world file's service lines.
using System;
using WindowsStubs;

namespace System.ServiceProcess
{
	public enum ServiceControllerStatus
	{
		Stopped = 1,
		Running = 4
	}

	public class ServiceController
	{
		private readonly string name;

		public ServiceController(string name)
		{
			this.name = name;
		}

		/// <summary>Throws InvalidOperationException, as Windows does, for a service that is not there</summary>
		public ServiceControllerStatus Status
		{
			get
			{
				lock (World.Settings)
					foreach (string[] service in World.Lines("service"))
						if (service[1] == this.name)
							return service[2] == "stopped" || World.StoppedServices.Contains(this.name)
								? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running;
				throw new InvalidOperationException("Service " + this.name + " was not found on computer '.'.");
			}
		}

		public void Stop()
		{
			// Status throws for a service that is not there
			if (this.Status == ServiceControllerStatus.Running)
				lock (World.Settings)
					World.StoppedServices.Add(this.name);
		}

		public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
		{
			if (this.Status != desiredStatus)
				throw new TimeoutException("The service " + this.name + " did not reach " + desiredStatus + ".");
		}
	}
}
