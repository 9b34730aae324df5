/*
 * Holds one process-wide read-only list of services in a static singleton. FindService resolves a
 * type by asking each service in list order and returns the first non-null answer, or null if none
 * matches. The list must be set before FindService is called, because enumerating a null list
 * throws.
 */
using System.Collections.ObjectModel;
using Elnerex.Wildcat.AceClient;

namespace Elnerex.Wildcat.AceClient.Xmpp.Services
{
	internal class WildcatClientServiceFinder
	{
		private static readonly WildcatClientServiceFinder _instance = new WildcatClientServiceFinder();

		private ReadOnlyCollection<IAceClientService> _services;

		public static ReadOnlyCollection<IAceClientService> Services
		{
			get
			{
				return _instance._services;
			}
			set
			{
				_instance._services = value;
			}
		}

		private WildcatClientServiceFinder()
		{
		}

		public static T FindService<T>() where T : class, IAceClientService
		{
			foreach (IAceClientService service in Services)
			{
				T foundService = service.FindService<T>();
				if (foundService != null)
				{
					return foundService;
				}
			}
			return default(T);
		}
	}
}
