/*
 * Keeps one JSON state file per AppsFlyer app id under a data-root folder. LoadOrCreate reads that
 * file if present and falls back to a fresh state when it is missing or unreadable. It repairs
 * null or invalid fields and writes the result back before returning it. Save writes a temporary
 * file first and then swaps it in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace JalbeTo.AppsFlyer
{
    /// <summary>
    /// Stores AppsFlyer lifecycle state on the local filesystem.
    /// </summary>
    internal sealed class AppsFlyerStateStore
    {
        private readonly string _directory;
        private readonly string _statePath;
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        /// <param name="appId">AppsFlyer app identifier used to isolate app-specific state.</param>
        public AppsFlyerStateStore(string appId)
            : this(appId, Path.Combine(ChannelIdentity.DataRoot, "AppsFlyer"))
        {
        }

        internal AppsFlyerStateStore(string appId, string rootDirectory)
        {
            // Each character that is invalid in a file name becomes '_', so an id like app:1 maps
            // to the folder app_1.
            var safeAppId = new string(appId.Select(
                character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character).ToArray());
            _directory = Path.Combine(rootDirectory, safeAppId);
            _statePath = Path.Combine(_directory, "state.json");
        }

        public AppsFlyerState LoadOrCreate()
        {
            AppsFlyerState state = null;
            try
            {
                if (File.Exists(_statePath))
                {
                    state = _serializer.Deserialize<AppsFlyerState>(File.ReadAllText(_statePath,
                        Encoding.UTF8));
                }
            }
            catch (Exception)
            {
                // Corrupt bookkeeping is replaced without affecting app startup.
            }

            state = state ?? new AppsFlyerState();
            state.PendingEvents = state.PendingEvents ?? new List<AppsFlyerQueuedEvent>();
            Guid existingDeviceId;
            // A missing or unparsable device id starts a new identity, and a fresh state's empty
            // id always does. The first-open flag and the queued events tied to the old identity
            // are then dropped.
            if (!Guid.TryParse(state.DeviceId, out existingDeviceId))
            {
                state.DeviceId = Guid.NewGuid().ToString("D");
                state.FirstOpenAccepted = false;
                state.PendingEvents.Clear();
            }
            // This saves even when nothing changed, so any repair is persisted. Unlike the read,
            // write failures are not caught and reach the caller.
            Save(state);
            return state;
        }

        public void Save(AppsFlyerState state)
        {
            Directory.CreateDirectory(_directory);
            var temporaryPath = _statePath + ".tmp";
            var json = _serializer.Serialize(state);
            File.WriteAllText(temporaryPath, json, new UTF8Encoding(false));
            // The full new content is written beside the target before it replaces or becomes
            // state.json, so an interrupted write leaves the previous file in place.
            if (File.Exists(_statePath))
            {
                File.Replace(temporaryPath, _statePath, null);
            }
            else
            {
                File.Move(temporaryPath, _statePath);
            }
        }
    }
}
