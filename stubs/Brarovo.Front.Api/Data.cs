// Stand-in for the host SDK's data types (organization, security, results), as the plug-ins read them.
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.Data.Organization
{
    public interface ITerminal
    {
        Guid Id { get; }
        string Name { get; }
    }

    public partial interface ITerminalsGroup
    {
        ITerminal MainTerminal { get; }
    }

    public interface ITerminalSettings
    {
        bool IsMainTerminal { get; }
    }

    public interface ICashRegister
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IPointOfSale
    {
        Guid Id { get; }
        string Name { get; }
        ICashRegister CashRegister { get; }
    }
}

namespace Brarovo.Front.Api.Data.Security
{
    public partial interface IUser
    {
        Guid Id { get; }
        string Name { get; }
        bool IsSessionOpen { get; }
        IReadOnlyDictionary<string, string> PublicExternalData { get; }
    }

    public interface IRole
    {
        string Name { get; }
    }

    /// <summary>Proof of a successful authentication, passed to the calls that need rights.</summary>
    public interface ICredentials
    {
        IUser User { get; }
    }
}

namespace Brarovo.Front.Api.Data.Common
{
    /// <summary>Result of a cash register operation (session open, Z report).</summary>
    public sealed class CashRegisterResult
    {
        public CashRegisterResult(bool success, string message)
        {
            Success = success;
            Message = message;
        }

        public bool Success { get; }
        public string Message { get; }
    }
}
