/*
 * Writes errors to standard error with a local timestamp and the full exception text.
 */
using System;

namespace Oblatix.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception)
        {
            Console.Error.WriteLine($"{DateTime.Now:u} ERROR {exception}");
        }
    }
}
