namespace Windows.Win32.Foundation
{
    /// <summary>
    /// System error codes, as returned by the registry functions and GetLastError.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public enum WIN32_ERROR : uint
    {
        /// <summary>
        /// NO_ERROR and ERROR_SUCCESS share the value 0, so they compare equal, and formatting 0
        /// may print either name.
        /// </summary>
        NO_ERROR = 0U,
        ERROR_SUCCESS = 0U,
        ERROR_INVALID_FUNCTION = 1U,
        ERROR_FILE_NOT_FOUND = 2U,
        ERROR_PATH_NOT_FOUND = 3U,
        ERROR_ACCESS_DENIED = 5U,
        ERROR_INVALID_HANDLE = 6U,
        ERROR_NOT_ENOUGH_MEMORY = 8U,
        ERROR_INVALID_DATA = 13U,
        ERROR_OUTOFMEMORY = 14U,
        ERROR_SHARING_VIOLATION = 32U,
        ERROR_HANDLE_EOF = 38U,
        ERROR_NOT_SUPPORTED = 50U,
        ERROR_FILE_EXISTS = 80U,
        ERROR_INVALID_PARAMETER = 87U,
        ERROR_BROKEN_PIPE = 109U,
        ERROR_SEM_TIMEOUT = 121U,
        ERROR_INSUFFICIENT_BUFFER = 122U,
        ERROR_ALREADY_EXISTS = 183U,
        ERROR_PIPE_BUSY = 231U,
        ERROR_NO_DATA = 232U,
        ERROR_PIPE_NOT_CONNECTED = 233U,
        ERROR_MORE_DATA = 234U,
        ERROR_NO_MORE_ITEMS = 259U,
        ERROR_PIPE_CONNECTED = 535U,
        ERROR_PIPE_LISTENING = 536U,
        ERROR_OPERATION_ABORTED = 995U,
        ERROR_IO_INCOMPLETE = 996U,
        /// <summary>
        /// ERROR_IO_PENDING means an overlapped operation is still running, not that it failed.
        /// </summary>
        ERROR_IO_PENDING = 997U,
        ERROR_CANCELLED = 1223U,
        ERROR_CLASS_ALREADY_EXISTS = 1410U,
        ERROR_HOTKEY_ALREADY_REGISTERED = 1409U,
        ERROR_TIMEOUT = 1460U,
    }
}
