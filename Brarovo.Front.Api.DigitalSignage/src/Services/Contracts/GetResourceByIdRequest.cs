/*
 * Data-contract request naming one resource by id; the constructor rejects a null id, though an
 * empty string passes.
 */
using System;
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.DigitalSignage.Services.Contracts
{
	[DataContract]
	public class GetResourceByIdRequest
	{
		public GetResourceByIdRequest(string resourceId)
		{
			ResourceId = resourceId ?? throw new ArgumentNullException(nameof(resourceId));
		}
		[DataMember(IsRequired = true)]
		public string ResourceId { get; }
	}
}
