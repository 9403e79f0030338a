/*
 * Millisecond factors: one second is 1000 ms and one minute is 60000 ms.
 */
namespace Brarovo.Front.Api.SolbeTia.Consts
{
    public static class TimeConvertConsts
    {
        public const int SEC_TO_MS = 1000;
        public const int MIN_TO_MS = SEC_TO_MS * 60;
    }
}
