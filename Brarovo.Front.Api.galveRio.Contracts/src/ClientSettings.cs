/*
 * Holds fixed name strings for the service, its operation and the cloud service.
 */
namespace Brarovo.Front.Api.galveRio.Contracts {
	
	public static class ClientSettings {
		public const string ServiceName = "galveRio";
		public const string OperationName = "Call";
		public const string CloudServiceName = "braratroCloud";
	}
}
