/*
 * Millisecond pauses that the redirector's Stop and Reset methods sleep for.
 */
namespace RedirectDll
{
	internal static class Constants
	{
        public const int DELAY = 10;
        public const int RESET_TM = 10;
        public const int STOP_TM = 10;
 	}
}
