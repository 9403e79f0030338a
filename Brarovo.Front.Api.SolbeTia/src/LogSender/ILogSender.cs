/*
 * Common base of the file and text log senders, exposing only a Name.
 */
namespace Brarovo.Front.Api.SolbeTia.LogSender
{
    internal interface ILogSender
    {
        string Name { get; }
    }
}
