/*
 * Exception for a failed external operation call, tagged with a Reason. GetObjectData writes
 * Reason as an int after the base data, and the private serialization constructor reads it back
 * under the same name, so Reason survives binary serialization. CloudApiClient catches the
 * OperationNotRegistered reason to fall back to another module.
 */
using System;
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.CloudApi.Client
{
	[Serializable]
	public sealed class ExternalOperationCallingException : Exception
	{
		public ExternalOperationCallingException(ExternalOperationCallingExceptionReason reason, String message) : base(message)
		{
			Reason = reason;
		}

		public ExternalOperationCallingException(ExternalOperationCallingExceptionReason reason, String message, Exception innerException) : base(message, innerException)
		{
			Reason = reason;
		}

		private ExternalOperationCallingException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			Reason = (ExternalOperationCallingExceptionReason)info.GetInt32(nameof(Reason));
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue(nameof(Reason), (int)Reason);
		}

		public ExternalOperationCallingExceptionReason Reason { get; }
	}
}
