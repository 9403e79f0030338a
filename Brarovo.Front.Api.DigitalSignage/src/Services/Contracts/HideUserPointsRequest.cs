/*
 * Data-contract request to hide user points, carrying an optional parameter dictionary stored as
 * given, null included.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.DigitalSignage.Services.Contracts
{
	[DataContract]
	public class HideUserPointsRequest
	{
		public HideUserPointsRequest(IDictionary<string, object> parameters)
		{
			Parameters = parameters;
		}

		[DataMember(IsRequired = false)]
		public IDictionary<string, object> Parameters { get; }
	}
}
