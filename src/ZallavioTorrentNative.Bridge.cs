/*
 * Declares the C entry points of the ZallavioTorrentNative library that LibtorrentNativeBridge
 * calls. Strings go in as UTF-8 and come back as native pointers. Sessions are opaque pointers,
 * commands report success as the int 1, and booleans travel as 0 or 1 ints.
 */
using System.Runtime.InteropServices;

namespace GarriRio;

internal static class LibtorrentNativeMethods
{
    /// <summary>
    /// The runtime resolves this name on first call, separately from the handle
    /// LibtorrentNativeBridge loads.
    /// </summary>
    private const string LibraryName = "ZallavioTorrentNative";

    /// <summary>
    /// Every entry names its export explicitly and uses Cdecl, so the C# method names can differ
    /// from the exported symbols.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "stn_is_runtime_available", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int IsRuntimeAvailable();

    [DllImport(LibraryName, EntryPoint = "stn_get_version", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint GetVersion();

    /// <summary>
    /// Returns zero on failure. A non-zero pointer is the handle that every other session call
    /// takes until DestroySession.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "stn_create_session", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint CreateSession(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string settingsJson);

    /// <summary>
    /// After this call the handle must not be passed to any other entry.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "stn_destroy_session", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void DestroySession(nint session);

    [DllImport(LibraryName, EntryPoint = "stn_apply_settings", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int ApplySettings(
        nint session,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string settingsJson);

    /// <summary>
    /// The bridge copies the returned pointer and then frees it with FreeString. It does the same
    /// for every nint-returning call except GetVersion and CreateSession.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "stn_add_torrent", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint AddTorrent(
        nint session,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string requestJson);

    [DllImport(LibraryName, EntryPoint = "stn_pause_torrent", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int PauseTorrent(
        nint session,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string torrentId);

    [DllImport(LibraryName, EntryPoint = "stn_resume_torrent", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int ResumeTorrent(
        nint session,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string torrentId);

    [DllImport(LibraryName, EntryPoint = "stn_remove_torrent", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int RemoveTorrent(
        nint session,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string torrentId,
        int removeFiles);

    /// <summary>
    /// Takes no torrent id and acts on the whole session, with the flag passed as 0 or 1.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "stn_set_installation_pause", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int SetInstallationPause(
        nint session,
        int paused);

    [DllImport(LibraryName, EntryPoint = "stn_move_storage", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int MoveStorage(
        nint session,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string torrentId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string destination);

    [DllImport(LibraryName, EntryPoint = "stn_recheck_torrent", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int RecheckTorrent(
        nint session,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string torrentId);

    /// <summary>
    /// Unlike the other flag-taking commands, this returns a JSON string pointer rather than an int
    /// code.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "stn_detach_game_link", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint DetachGameLink(
        nint session,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string torrentId,
        int clearSourceCategory);

    [DllImport(LibraryName, EntryPoint = "stn_get_session_info", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint GetSessionInfo(nint session);

    [DllImport(LibraryName, EntryPoint = "stn_get_torrent", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint GetTorrent(
        nint session,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string torrentId);

    [DllImport(LibraryName, EntryPoint = "stn_list_torrents", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ListTorrents(nint session);

    [DllImport(LibraryName, EntryPoint = "stn_poll_event", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint PollEvent(nint session);

    /// <summary>
    /// Returns the text of the session's most recent failure, or zero. The bridge frees it like
    /// other returned strings.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "stn_get_last_error", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint GetLastError(nint session);

    /// <summary>
    /// Is given only pointers that came from this library's string-returning calls.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "stn_free_string", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void FreeString(nint value);
}
