/*
 * Wraps the ZallavioTorrentNative library in Try-style methods that catch exceptions and report
 * them through an error out parameter. Each session method first checks that a native session
 * exists. It then passes its arguments as JSON or UTF-8 strings to the matching entry in
 * LibtorrentNativeMethods and turns the reply into a bool or a parsed JsonObject. TryCreateSession
 * loads the library itself and must succeed before any other session call, or they all fail with
 * "Native session is not created". Native failures are described by ReadLastError. The strings
 * that session calls return are copied into managed memory and then freed through the library.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace GarriRio;

/// <summary>
/// Holds at most one native session and the module handle. Dispose releases both.
/// </summary>
internal sealed class LibtorrentNativeBridge : IDisposable
{
    /// <summary>
    /// Used only as a loaded flag and for freeing in Dispose. The P/Invoke declarations resolve the
    /// library by name on their own. Zero means no module has been loaded.
    /// </summary>
    private nint _libraryHandle;
    /// <summary>
    /// Opaque pointer returned by the native create call. Zero means there is no session, and every
    /// session method checks this first.
    /// </summary>
    private nint _sessionHandle;

    public bool IsLoaded => _libraryHandle != 0;

    public bool HasSession => _sessionHandle != 0;

    /// <summary>
    /// The version string is not passed to FreeString, unlike the strings that session calls
    /// return. A null native pointer is reported as "unknown".
    /// </summary>
    public string Version => ReadNativeStringSafe(LibtorrentNativeMethods.GetVersion()) ?? "unknown";

    /// <summary>
    /// Returns at once when a module is already loaded. Otherwise it tries the application
    /// directory first, with and without the .dll extension, then the bare names left to the OS
    /// search path, and stops at the first one that loads.
    /// </summary>
    public bool TryLoad()
    {
        if (_libraryHandle != 0)
        {
            return true;
        }

        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "ZallavioTorrentNative.dll"),
            Path.Combine(AppContext.BaseDirectory, "ZallavioTorrentNative"),
            "ZallavioTorrentNative.dll",
            "ZallavioTorrentNative"
        };

        foreach (var candidate in candidates)
        {
            // On failure NativeLibrary.TryLoad leaves the handle at zero, so IsLoaded stays false
            // while the loop moves on.
            if (!NativeLibrary.TryLoad(candidate, out _libraryHandle))
            {
                continue;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// When a session already exists this returns true and ignores config. TryApplySettings is the
    /// path that sends settings to a live session.
    /// </summary>
    public bool TryCreateSession(JsonObject config, out string? error)
    {
        error = null;
        if (!TryLoad())
        {
            error = "ZallavioTorrentNative library is not available";
            return false;
        }

        if (_sessionHandle != 0)
        {
            return true;
        }

        try
        {
            var json = config.ToJsonString();
            _sessionHandle = LibtorrentNativeMethods.CreateSession(json);
            // A zero pointer is the native failure signal. ReadLastError is not used here because
            // it needs a session handle.
            if (_sessionHandle == 0)
            {
                error = "Native session creation returned null";
                return false;
            }

            return true;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }

    public bool TryApplySettings(JsonObject config, out string? error)
    {
        error = null;
        if (_sessionHandle == 0)
        {
            error = "Native session is not created";
            return false;
        }

        try
        {
            var json = config.ToJsonString();
            var code = LibtorrentNativeMethods.ApplySettings(_sessionHandle, json);
            // Integer-returning native calls use 1 for success. Any other value is a failure whose
            // text comes from the native last error, with a fixed message when none is available.
            if (code == 1)
            {
                return true;
            }

            error = ReadLastError() ?? "Native settings apply failed";
            return false;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// String-returning calls share one pattern. The native JSON is copied and freed, and a null or
    /// blank result counts as failure. Text that parses to JSON null yields null with no error set.
    /// JSON that is not an object makes AsObject throw, which is caught and reported as the error.
    /// </summary>
    public JsonObject? TryListTorrents(out string? error)
    {
        error = null;
        if (_sessionHandle == 0)
        {
            error = "Native session is not created";
            return null;
        }

        try
        {
            var ptr = LibtorrentNativeMethods.ListTorrents(_sessionHandle);
            var json = ReadAndFreeNativeString(ptr);
            if (string.IsNullOrWhiteSpace(json))
            {
                error = ReadLastError() ?? "Native list returned empty result";
                return null;
            }

            return JsonNode.Parse(json)?.AsObject();
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return null;
        }
    }

    public JsonObject? TryAddTorrent(JsonObject payload, out string? error)
    {
        error = null;
        if (_sessionHandle == 0)
        {
            error = "Native session is not created";
            return null;
        }

        try
        {
            var ptr = LibtorrentNativeMethods.AddTorrent(_sessionHandle, payload.ToJsonString());
            var json = ReadAndFreeNativeString(ptr);
            if (string.IsNullOrWhiteSpace(json))
            {
                error = ReadLastError() ?? "Native add returned empty result";
                return null;
            }

            return JsonNode.Parse(json)?.AsObject();
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return null;
        }
    }

    /// <summary>
    /// Here a null or blank result is not an error: it means no event is pending. Callers can tell
    /// "nothing to report" (null result, null error) apart from a failure (non-null error).
    /// </summary>
    public JsonObject? TryPollEvent(out string? error)
    {
        error = null;
        if (_sessionHandle == 0)
        {
            error = "Native session is not created";
            return null;
        }

        try
        {
            var ptr = LibtorrentNativeMethods.PollEvent(_sessionHandle);
            var json = ReadAndFreeNativeString(ptr);
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            return JsonNode.Parse(json)?.AsObject();
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return null;
        }
    }

    public JsonObject? TryGetTorrent(string torrentId, out string? error)
    {
        error = null;
        if (_sessionHandle == 0)
        {
            error = "Native session is not created";
            return null;
        }

        try
        {
            var ptr = LibtorrentNativeMethods.GetTorrent(_sessionHandle, torrentId);
            var json = ReadAndFreeNativeString(ptr);
            if (string.IsNullOrWhiteSpace(json))
            {
                error = ReadLastError() ?? "Native get returned empty result";
                return null;
            }

            return JsonNode.Parse(json)?.AsObject();
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return null;
        }
    }

    public JsonObject? TryGetSessionInfo(out string? error)
    {
        error = null;
        if (_sessionHandle == 0)
        {
            error = "Native session is not created";
            return null;
        }

        try
        {
            var ptr = LibtorrentNativeMethods.GetSessionInfo(_sessionHandle);
            var json = ReadAndFreeNativeString(ptr);
            if (string.IsNullOrWhiteSpace(json))
            {
                error = ReadLastError() ?? "Native session info returned empty result";
                return null;
            }

            return JsonNode.Parse(json)?.AsObject();
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return null;
        }
    }

    public bool TryPause(string torrentId, out string? error)
    {
        error = null;
        if (_sessionHandle == 0)
        {
            error = "Native session is not created";
            return false;
        }

        try
        {
            var code = LibtorrentNativeMethods.PauseTorrent(_sessionHandle, torrentId);
            if (code == 1)
            {
                return true;
            }

            error = ReadLastError() ?? "Native pause failed";
            return false;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }

    public bool TryResume(string torrentId, out string? error)
    {
        error = null;
        if (_sessionHandle == 0)
        {
            error = "Native session is not created";
            return false;
        }

        try
        {
            var code = LibtorrentNativeMethods.ResumeTorrent(_sessionHandle, torrentId);
            if (code == 1)
            {
                return true;
            }

            error = ReadLastError() ?? "Native resume failed";
            return false;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// The native side takes booleans as integers, so removeFiles is passed as 1 or 0. The
    /// installation-pause and detach flags use the same mapping.
    /// </summary>
    public bool TryRemove(string torrentId, bool removeFiles, out string? error)
    {
        error = null;
        if (_sessionHandle == 0)
        {
            error = "Native session is not created";
            return false;
        }

        try
        {
            var code = LibtorrentNativeMethods.RemoveTorrent(
                _sessionHandle,
                torrentId,
                removeFiles ? 1 : 0);
            if (code == 1)
            {
                return true;
            }

            error = ReadLastError() ?? "Native remove failed";
            return false;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Acts on the whole session rather than one torrent, so it takes only the flag.
    /// </summary>
    public bool TrySetInstallationPause(bool paused, out string? error)
    {
        error = null;
        if (_sessionHandle == 0)
        {
            error = "Native session is not created";
            return false;
        }

        try
        {
            var code = LibtorrentNativeMethods.SetInstallationPause(
                _sessionHandle,
                paused ? 1 : 0);
            if (code == 1)
            {
                return true;
            }

            error = ReadLastError() ?? "Session pause failed";
            return false;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Follows the same 1-means-success rule as the other commands. The non-1 path and the
    /// exception path both fall through to the shared return false.
    /// </summary>
    public bool TryMoveStorage(string id, string destination, out string? error)
    {
        error = null;
        if (_sessionHandle == 0)
        {
            error = "Native session is not created";
            return false;
        }

        try
        {
            var code = LibtorrentNativeMethods.MoveStorage(_sessionHandle, id, destination);
            if (code == 1)
            {
                return true;
            }

            error = ReadLastError() ?? "Move failed";
        }
        catch (Exception exception)
        {
            error = exception.Message;
        }

        return false;
    }

    public bool TryRecheck(string torrentId, out string? error)
    {
        error = null;
        if (_sessionHandle == 0)
        {
            error = "Native session is not created";
            return false;
        }

        try
        {
            var code = LibtorrentNativeMethods.RecheckTorrent(_sessionHandle, torrentId);
            if (code == 1)
            {
                return true;
            }

            error = ReadLastError() ?? "Native recheck failed";
            return false;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Gets a JSON reply rather than a return code, so a blank result marks failure. On success the
    /// parsed object is returned.
    /// </summary>
    public JsonObject? TryDetachGameLink(string torrentId, bool clearSourceCategory,
        out string? error)
    {
        error = null;
        if (_sessionHandle == 0)
        {
            error = "Native session is not created";
            return null;
        }

        try
        {
            var ptr = LibtorrentNativeMethods.DetachGameLink(
                _sessionHandle,
                torrentId,
                clearSourceCategory ? 1 : 0);
            var json = ReadAndFreeNativeString(ptr);
            if (string.IsNullOrWhiteSpace(json))
            {
                error = ReadLastError() ?? "Native detach game link failed";
                return null;
            }

            return JsonNode.Parse(json)?.AsObject();
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return null;
        }
    }

    /// <summary>
    /// Returns null when no session exists, since GetLastError takes the session handle. Otherwise
    /// the native string is freed after copying.
    /// </summary>
    public string? ReadLastError()
    {
        if (_sessionHandle == 0)
        {
            return null;
        }

        return ReadAndFreeNativeString(LibtorrentNativeMethods.GetLastError(_sessionHandle));
    }

    /// <summary>
    /// Destroys the session before releasing the module and zeroes each handle. A second Dispose
    /// then does nothing, and IsLoaded and HasSession report false afterwards.
    /// </summary>
    public void Dispose()
    {
        if (_sessionHandle != 0)
        {
            LibtorrentNativeMethods.DestroySession(_sessionHandle);
            _sessionHandle = 0;
        }

        if (_libraryHandle != 0)
        {
            NativeLibrary.Free(_libraryHandle);
            _libraryHandle = 0;
        }
    }

    /// <summary>
    /// Copies a UTF-8 string without freeing it. A zero pointer yields null.
    /// </summary>
    private static string? ReadNativeStringSafe(nint ptr)
    {
        if (ptr == 0)
        {
            return null;
        }

        return Marshal.PtrToStringUTF8(ptr);
    }

    /// <summary>
    /// Copies a UTF-8 string, then hands the pointer to the native FreeString in a finally block,
    /// so the memory is released even if the copy throws. The pointer must not be used after this
    /// call.
    /// </summary>
    private static string? ReadAndFreeNativeString(nint ptr)
    {
        if (ptr == 0)
        {
            return null;
        }

        try
        {
            return Marshal.PtrToStringUTF8(ptr);
        }
        finally
        {
            LibtorrentNativeMethods.FreeString(ptr);
        }
    }
}
