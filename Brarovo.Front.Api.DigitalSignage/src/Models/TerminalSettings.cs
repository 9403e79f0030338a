/*
 * Holds terminal settings as an untyped payload with its revision number.
 */
namespace Brarovo.Front.Api.DigitalSignage.Models
{
	public class TerminalSettings
	{
		public long Revision { get; set; }
		public object Data { get; set; }
	}
}
