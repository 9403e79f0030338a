/*
 * Data-contract request to hide a QR code of a given type, with an optional parameter dictionary.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.DigitalSignage.Services.Contracts
{
	[DataContract]
	public class HideQrRequest
	{
		public HideQrRequest(string qrType, IDictionary<string, object> parameters)
		{
			// Empty and whitespace-only types are rejected too, yet reported as
			// ArgumentNullException.
			if (string.IsNullOrWhiteSpace(qrType))
			{
				throw new ArgumentNullException(nameof(qrType));
			}

			QrType = qrType;
			Parameters = parameters;
		}

		[DataMember(IsRequired = true)]
		public string QrType { get; }

		[DataMember(IsRequired = false)]
		public IDictionary<string, object> Parameters { get; }
	}
}
