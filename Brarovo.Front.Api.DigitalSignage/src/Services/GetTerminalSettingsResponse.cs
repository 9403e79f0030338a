/*
 * Carries a settings revision, untyped settings data, resource names and optional files; only Data
 * can be replaced after construction.
 */
namespace Brarovo.Front.Api.DigitalSignage.Services
{
	public class GetTerminalSettingsResponse
	{
		public long Revision { get; }
		public object Data { get; set; }

		public string[] Resources { get; }
		public object Files { get; }

		public GetTerminalSettingsResponse(
			long revision,
			object data,
			string[] resources,
			object files = null)
		{
			Revision = revision;
			Data = data;
			Resources = resources;
			Files = files;
		}
	}
}
