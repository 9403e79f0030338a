// Stand-in for the host SDK's exceptions and attributes.
using System;

namespace Brarovo.Front.Api.Attributes
{
    /// <summary>The licence module of a plug-in; the host checks it, the stand-in host only reports it.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;

        public int ModuleId { get; }
    }
}

namespace Brarovo.Front.Api.Exceptions
{
    public enum ExternalOperationCallingExceptionReason
    {
        PluginNotFound,
        OperationNotRegistered
    }

    [Serializable]
    public sealed class ExternalOperationCallingException : Exception
    {
        public ExternalOperationCallingException(ExternalOperationCallingExceptionReason reason, string message, Exception innerException = null)
            : base(message, innerException) => Reason = reason;

        public ExternalOperationCallingExceptionReason Reason { get; }
    }

    public class ConstraintViolationException : Exception
    {
        public ConstraintViolationException(string message) : base(message) { }
    }

    public class PermissionDeniedException : Exception
    {
        public PermissionDeniedException(string message) : base(message) { }
    }

    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message) : base(message) { }
    }

    public class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message) : base(message) { }
    }
}
