/*
 * Lists the outcomes an operation can report, from success through cancellation, timeout and
 * authorization failures.
 */
using System.Runtime.Serialization.Json;
using System.Windows.Resources;
using System.Windows;

namespace YandexDiskClient.Classes
{
    /// <summary>
    /// Типы операций
    /// </summary>
    public enum OperationResult
    {
        /// <summary>
        /// Done is first, so it has value 0 and is what an unassigned OperationResult holds, not
        /// None.
        /// </summary>
        Done,
        Error,
        Canceled,
        AnotherOperationInProcess,
        Timeout,
        NotLogged,
        RequestTokenFailed,
        AccessDenied,
        RequestAccessTokenDenied,
        None
    }
}
