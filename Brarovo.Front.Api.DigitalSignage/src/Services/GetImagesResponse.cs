/*
 * Response envelope for an image query: error and warning flags plus the image payload.
 */
namespace Brarovo.Front.Api.DigitalSignage.Services
{
	public class GetImagesResponse
	{
		public bool error { get; set; }
		public bool warning { get; set; }
		public ImageDto images { get; set; }
	}
}
