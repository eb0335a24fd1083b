// Stand-in for the native torrent library ZallavioTorrentNative, which cannot be had here. It gives
// the worker the stn_* entry points that it calls and hands the torrent work to libtorrent-rasterbar.
// Every char* returned, except stn_get_version's, is malloc'd and released by stn_free_string.

#include <libtorrent/alert_types.hpp>
#include <libtorrent/magnet_uri.hpp>
#include <libtorrent/session.hpp>
#include <libtorrent/session_stats.hpp>
#include <libtorrent/torrent_info.hpp>
#include <libtorrent/torrent_status.hpp>
#include <libtorrent/version.hpp>
#include <nlohmann/json.hpp>

#include <chrono>
#include <cstdlib>
#include <cstring>
#include <deque>
#include <map>
#include <mutex>
#include <optional>
#include <sstream>
#include <string>
#include <vector>

namespace lt = libtorrent;
using json = nlohmann::json;

namespace {

struct Torrent
{
    lt::torrent_handle handle;
    // sourceType, source, sourceCategory, addedAt, gameId and gameInstallPath as the add request gave them.
    json meta;
    json moveError;
};

/// One libtorrent session. The worker calls from two threads, so every entry point holds the mutex.
struct Session
{
    explicit Session(lt::session_params params) : session(std::move(params)) {}

    std::mutex mutex;
    lt::session session;
    std::map<std::string, Torrent> torrents;
    std::deque<json> events;
    std::optional<std::string> lastError;
    std::vector<std::int64_t> stats;
};

char* copy(const std::string& text)
{
    auto* result = static_cast<char*>(std::malloc(text.size() + 1));
    std::memcpy(result, text.c_str(), text.size() + 1);
    return result;
}

std::string text(const json& object, const char* key)
{
    auto it = object.find(key);
    return it != object.end() && it->is_string() ? it->get<std::string>() : std::string();
}

bool flag(const json& object, const char* key)
{
    auto it = object.find(key);
    return it != object.end() && it->is_boolean() && it->get<bool>();
}

json value(const json& object, const char* key)
{
    auto it = object.find(key);
    return it != object.end() ? *it : json();
}

/// Copies the config's keys that name a libtorrent setting into the pack; appVersion sets the user agent.
bool to_pack(const json& config, lt::settings_pack& pack, std::string& error)
{
    if (!config.is_object())
    {
        error = "Settings must be a JSON object";
        return false;
    }

    std::string const appVersion = text(config, "appVersion");
    if (!appVersion.empty())
    {
        pack.set_str(lt::settings_pack::user_agent, "GarriRio/" + appVersion);
    }

    for (auto& [key, setting] : config.items())
    {
        int const name = lt::setting_by_name(key);
        if (name < 0)
        {
            continue;
        }

        switch (name & lt::settings_pack::type_mask)
        {
        case lt::settings_pack::string_type_base:
            if (!setting.is_string())
            {
                error = "Setting " + key + " takes a string";
                return false;
            }
            pack.set_str(name, setting.get<std::string>());
            break;
        case lt::settings_pack::int_type_base:
            if (!setting.is_number_integer())
            {
                error = "Setting " + key + " takes a whole number";
                return false;
            }
            pack.set_int(name, setting.get<int>());
            break;
        default:
            if (!setting.is_boolean())
            {
                error = "Setting " + key + " takes true or false";
                return false;
            }
            pack.set_bool(name, setting.get<bool>());
            break;
        }
    }

    return true;
}

template <typename Result>
Result fail(Session& s, const std::string& message, Result result)
{
    s.lastError = message;
    return result;
}

Torrent* find(Session& s, const std::string& id)
{
    auto it = s.torrents.find(id);
    return it == s.torrents.end() ? nullptr : &it->second;
}

Torrent* find(Session& s, const lt::torrent_handle& handle, std::string& id)
{
    for (auto& [key, torrent] : s.torrents)
    {
        if (torrent.handle == handle)
        {
            id = key;
            return &torrent;
        }
    }

    return nullptr;
}

std::string hex(const lt::torrent_status& st)
{
    std::ostringstream out;
    out << st.info_hashes.get_best();
    return out.str();
}

/// The worker's torrent snapshot (TorrentSnapshot.ToJson's keys) plus moving and moveError.
json snapshot(const std::string& id, const Torrent& t, const lt::torrent_status& st, bool sessionPaused)
{
    bool const checking = st.state == lt::torrent_status::checking_files ||
        st.state == lt::torrent_status::checking_resume_data;
    bool const paused = sessionPaused || (st.flags & lt::torrent_flags::paused);
    // A paused torrent does not go on checking, so paused comes first.
    std::string const status = paused ? (st.is_finished ? "Seeding Paused" : "Paused")
        : checking ? "Checking"
        : st.is_finished ? "Seeding" : "Downloading";
    std::int64_t const remaining = st.total_wanted - st.total_wanted_done;

    json result = {
        {"id", id},
        {"name", st.name},
        {"infoHash", hex(st)},
        {"progress", st.total_wanted > 0 ? st.total_wanted_done * 100 / st.total_wanted : 0},
        {"downloaded", st.total_wanted_done},
        {"total", st.total_wanted},
        {"downloadSpeed", st.download_payload_rate},
        {"uploadSpeed", st.upload_payload_rate},
        {"numPeers", st.num_peers},
        {"etaSeconds", st.download_payload_rate > 0 ? remaining / st.download_payload_rate : 0},
        {"status", status},
        {"finalizing", false},
        {"checkingProgress", status == "Checking" ? json(st.progress_ppm / 10000) : json()},
        {"downloadPath", st.save_path},
        {"moving", st.moving_storage},
        {"moveError", t.moveError},
    };
    result.update(t.meta);
    return result;
}

/// The one reader of libtorrent's alerts, called by poll, get and list, so that none is lost.
void pump(Session& s)
{
    std::vector<lt::alert*> alerts;
    s.session.pop_alerts(&alerts);
    for (lt::alert* alert : alerts)
    {
        std::string id;
        if (auto* finished = lt::alert_cast<lt::torrent_finished_alert>(alert))
        {
            if (Torrent* t = find(s, finished->handle, id))
            {
                s.events.push_back({
                    {"event", "torrent-done"},
                    {"payload", snapshot(id, *t, finished->handle.status(), s.session.is_paused())},
                });
            }
        }
        else if (auto* moveFailed = lt::alert_cast<lt::storage_moved_failed_alert>(alert))
        {
            if (Torrent* t = find(s, moveFailed->handle, id))
            {
                t->moveError = moveFailed->message();
            }
        }
        else if (auto* stats = lt::alert_cast<lt::session_stats_alert>(alert))
        {
            auto counters = stats->counters();
            s.stats.assign(counters.begin(), counters.end());
        }
    }
}

/// Statuses are read before the alerts, so a finished move's failure is seen with its status.
json get(Session& s, const std::string& id, Torrent& t)
{
    lt::torrent_status const st = t.handle.status();
    pump(s);
    return snapshot(id, t, st, s.session.is_paused());
}

/// Runs the action on the torrent with this id under the session's lock: 1, or 0 with the error set.
template <typename Action>
int with_torrent(void* session, const char* torrentId, Action action)
{
    auto& s = *static_cast<Session*>(session);
    std::lock_guard<std::mutex> lock(s.mutex);
    Torrent* t = find(s, torrentId);
    if (t == nullptr)
    {
        return fail(s, std::string("No torrent with id ") + torrentId, 0);
    }

    action(s, *t);
    return 1;
}

} // namespace

extern "C" {

const char* stn_get_version()
{
    static const std::string version = std::string("ZallavioTorrentNative stand-in, libtorrent ") + lt::version();
    return version.c_str();
}

void* stn_create_session(const char* settingsJson)
{
    try
    {
        // The defaults keep libtorrent on this machine; the config may override them.
        lt::settings_pack pack;
        pack.set_str(lt::settings_pack::listen_interfaces, "127.0.0.1:0");
        pack.set_bool(lt::settings_pack::enable_dht, false);
        pack.set_bool(lt::settings_pack::enable_lsd, false);
        pack.set_bool(lt::settings_pack::enable_upnp, false);
        pack.set_bool(lt::settings_pack::enable_natpmp, false);
        pack.set_int(lt::settings_pack::alert_mask,
            lt::alert_category::status | lt::alert_category::storage | lt::alert_category::error);
        std::string error;
        if (!to_pack(json::parse(settingsJson), pack, error))
        {
            return nullptr;
        }

        return new Session(lt::session_params(std::move(pack)));
    }
    catch (const std::exception&)
    {
        return nullptr;
    }
}

void stn_destroy_session(void* session)
{
    auto* s = static_cast<Session*>(session);
    {
        // Lets a call that the other thread has in flight finish first.
        std::lock_guard<std::mutex> lock(s->mutex);
    }
    delete s;
}

int stn_apply_settings(void* session, const char* settingsJson)
{
    auto& s = *static_cast<Session*>(session);
    std::lock_guard<std::mutex> lock(s.mutex);
    try
    {
        lt::settings_pack pack;
        std::string error;
        if (!to_pack(json::parse(settingsJson), pack, error))
        {
            return fail(s, error, 0);
        }

        s.session.apply_settings(std::move(pack));
        return 1;
    }
    catch (const std::exception& e)
    {
        return fail(s, e.what(), 0);
    }
}

char* stn_add_torrent(void* session, const char* requestJson)
{
    auto& s = *static_cast<Session*>(session);
    std::lock_guard<std::mutex> lock(s.mutex);
    try
    {
        json const request = json::parse(requestJson);
        std::string const sourcePath = text(request, "sourcePath");
        std::string const rawSource = text(request, "rawSource");
        lt::add_torrent_params params;
        if (!sourcePath.empty())
        {
            params.ti = std::make_shared<lt::torrent_info>(sourcePath);
        }
        else if (!rawSource.empty())
        {
            params = lt::parse_magnet_uri(rawSource);
        }
        else
        {
            return fail<char*>(s, "The request has neither sourcePath nor rawSource", nullptr);
        }

        params.save_path = text(request, "downloadPath");
        json const announce = value(request, "announce");
        if (announce.is_string())
        {
            params.trackers.push_back(announce.get<std::string>());
        }
        else if (announce.is_array())
        {
            for (auto& url : announce)
            {
                if (url.is_string())
                {
                    params.trackers.push_back(url.get<std::string>());
                }
            }
        }

        params.flags |= lt::torrent_flags::duplicate_is_error;
        params.flags &= ~lt::torrent_flags::auto_managed;
        if (flag(request, "paused"))
        {
            params.flags |= lt::torrent_flags::paused;
        }
        else
        {
            params.flags &= ~lt::torrent_flags::paused;
        }

        lt::error_code ec;
        lt::torrent_handle handle = s.session.add_torrent(std::move(params), ec);
        if (ec)
        {
            return fail<char*>(s, ec.message(), nullptr);
        }

        std::string id = text(request, "appId");
        if (id.empty())
        {
            id = hex(handle.status(lt::torrent_handle::query_name));
        }

        json source = value(request, "source");
        json addedAt = value(request, "addedAt");
        Torrent& t = s.torrents[id];
        t.handle = handle;
        t.meta = {
            {"sourceType", value(request, "sourceType")},
            {"source", source.is_null() ? json(sourcePath.empty() ? rawSource : sourcePath) : source},
            {"sourceCategory", value(request, "sourceCategory")},
            {"addedAt", addedAt.is_null() ? json(std::chrono::duration_cast<std::chrono::milliseconds>(
                std::chrono::system_clock::now().time_since_epoch()).count()) : addedAt},
            {"gameId", value(request, "gameId")},
            {"gameInstallPath", value(request, "gameInstallPath")},
        };
        return copy(get(s, id, t).dump());
    }
    catch (const std::exception& e)
    {
        return fail<char*>(s, e.what(), nullptr);
    }
}

char* stn_get_torrent(void* session, const char* torrentId)
{
    char* result = nullptr;
    with_torrent(session, torrentId, [&](Session& s, Torrent& t) { result = copy(get(s, torrentId, t).dump()); });
    return result;
}

char* stn_list_torrents(void* session)
{
    auto& s = *static_cast<Session*>(session);
    std::lock_guard<std::mutex> lock(s.mutex);
    std::vector<lt::torrent_status> statuses;
    for (auto& entry : s.torrents)
    {
        statuses.push_back(entry.second.handle.status());
    }

    pump(s);
    bool const sessionPaused = s.session.is_paused();
    json items = json::array();
    auto st = statuses.begin();
    for (auto& [id, torrent] : s.torrents)
    {
        items.push_back(snapshot(id, torrent, *st++, sessionPaused));
    }

    return copy(json{{"items", items}}.dump());
}

int stn_pause_torrent(void* session, const char* torrentId)
{
    return with_torrent(session, torrentId, [](Session&, Torrent& t) { t.handle.pause(); });
}

int stn_resume_torrent(void* session, const char* torrentId)
{
    return with_torrent(session, torrentId, [](Session&, Torrent& t) { t.handle.resume(); });
}

int stn_remove_torrent(void* session, const char* torrentId, int removeFiles)
{
    return with_torrent(session, torrentId, [&](Session& s, Torrent& t) {
        s.session.remove_torrent(t.handle, removeFiles == 1 ? lt::session::delete_files : lt::remove_flags_t{});
        s.torrents.erase(torrentId);
    });
}

int stn_set_installation_pause(void* session, int paused)
{
    auto& s = *static_cast<Session*>(session);
    std::lock_guard<std::mutex> lock(s.mutex);
    if (paused == 1)
    {
        s.session.pause();
    }
    else
    {
        s.session.resume();
    }

    return 1;
}

int stn_move_storage(void* session, const char* torrentId, const char* destination)
{
    return with_torrent(session, torrentId, [&](Session&, Torrent& t) {
        t.moveError = nullptr;
        t.handle.move_storage(destination);
    });
}

int stn_recheck_torrent(void* session, const char* torrentId)
{
    return with_torrent(session, torrentId, [](Session&, Torrent& t) { t.handle.force_recheck(); });
}

char* stn_detach_game_link(void* session, const char* torrentId, int clearSourceCategory)
{
    char* result = nullptr;
    with_torrent(session, torrentId, [&](Session& s, Torrent& t) {
        t.meta["gameId"] = "";
        t.meta["gameInstallPath"] = "";
        if (clearSourceCategory == 1)
        {
            t.meta["sourceCategory"] = nullptr;
        }

        result = copy(get(s, torrentId, t).dump());
    });
    return result;
}

char* stn_get_session_info(void* session)
{
    auto& s = *static_cast<Session*>(session);
    std::lock_guard<std::mutex> lock(s.mutex);
    // The DHT and peer counts come from libtorrent's session counters, which arrive as an alert.
    s.stats.clear();
    s.session.post_session_stats();
    auto const deadline = std::chrono::steady_clock::now() + std::chrono::seconds(5);
    while (s.stats.empty() && std::chrono::steady_clock::now() < deadline)
    {
        s.session.wait_for_alert(std::chrono::milliseconds(100));
        pump(s);
    }

    if (s.stats.empty())
    {
        return fail<char*>(s, "libtorrent sent no session counters", nullptr);
    }

    return copy(json{
        {"listenPort", s.session.listen_port()},
        {"dhtNodes", s.stats[lt::find_metric_idx("dht.dht_nodes")]},
        {"numPeers", s.stats[lt::find_metric_idx("peer.num_peers_connected")]},
        {"hasSession", true},
    }.dump());
}

char* stn_poll_event(void* session)
{
    auto& s = *static_cast<Session*>(session);
    std::lock_guard<std::mutex> lock(s.mutex);
    pump(s);
    if (s.events.empty())
    {
        return nullptr;
    }

    json const event = std::move(s.events.front());
    s.events.pop_front();
    return copy(event.dump());
}

char* stn_get_last_error(void* session)
{
    auto& s = *static_cast<Session*>(session);
    std::lock_guard<std::mutex> lock(s.mutex);
    if (!s.lastError)
    {
        return nullptr;
    }

    char* result = copy(*s.lastError);
    s.lastError.reset();
    return result;
}

void stn_free_string(char* value)
{
    std::free(value);
}

} // extern "C"
