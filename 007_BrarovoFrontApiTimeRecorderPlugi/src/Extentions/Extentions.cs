// Пространство имён, которое импортируют Td10DeletePunchRequest и PluginHelpers; из него ничего не используется.
namespace Brarovo.Front.Api.TimeRecorderPlugin.Extentions
{
}
