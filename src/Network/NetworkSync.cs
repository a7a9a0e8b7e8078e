/*
 * Carries anomaly, level and effect updates between multiplayer clients through six named REPOLib
 * events. Initialize creates each event and binds it to a handler. The Broadcast methods pack
 * values into object arrays and raise them to the other clients, and the handlers unpack the same
 * positions and hand them to RunSessionManager or ProceduralSfx. Sender and handler must agree on
 * array order and length. Every send is skipped outside multiplayer or before Initialize. A client
 * that needs everything can ask the master client, which answers by rebroadcasting the full state.
 */
using System;
using CursedCargo.Audio;
using CursedCargo.Core;
using CursedCargo.Data;
using ExitGames.Client.Photon;
using REPOLib.Modules;
using UnityEngine;

namespace CursedCargo.Network
{
    public static class NetworkSync
    {
        /// <summary>
        /// Each event stays null until Initialize runs. Every Broadcast method checks its event for
        /// null, so sends made earlier are dropped without error.
        /// </summary>
        private static NetworkedEvent _evtAnomalySpawn;
        private static NetworkedEvent _evtAnomalyState;
        private static NetworkedEvent _evtLevelState;
        private static NetworkedEvent _evtToastBonus;
        private static NetworkedEvent _evtEffectPulse;
        private static NetworkedEvent _evtRequestFullState;
        private static bool _initialized;

        public static void Initialize()
        {
            // Repeat calls return early, so each named event object is created only once.
            if (_initialized) return;
            _initialized = true;

            // Each name ties a sender here to its handler on the receiving clients. Renaming one
            // side, or changing an array layout on one side only, breaks that message.
            _evtAnomalySpawn = new NetworkedEvent("CursedCargo.AnomalySpawn", HandleAnomalySpawn);
            _evtAnomalyState = new NetworkedEvent("CursedCargo.AnomalyState", HandleAnomalyState);
            _evtLevelState = new NetworkedEvent("CursedCargo.LevelState", HandleLevelState);
            _evtToastBonus = new NetworkedEvent("CursedCargo.ToastBonus", HandleToastBonus);
            _evtEffectPulse = new NetworkedEvent("CursedCargo.EffectPulse", HandleEffectPulse);
            _evtRequestFullState = new NetworkedEvent("CursedCargo.RequestFullState", HandleRequestFullState);
        }

        /// <summary>
        /// A non-positive view id is never sent, so a value of 0 for an object without a network
        /// view is ignored here.
        /// </summary>
        public static void BroadcastAnomalySpawn(int viewId, AnomalyType type, float baseOriginalValue, float currentValue,
            int seed, bool overcharged)
        {
            if (_evtAnomalySpawn == null || !SemiFunc.IsMultiplayer() || viewId <= 0) return;
            // Six entries are sent, but the handler accepts five and treats a missing sixth entry
            // as not overcharged.
            object[] data = { viewId, (int)type, baseOriginalValue, currentValue, seed, overcharged };
            // RaiseOthers means the client raising the event does not receive it itself.
            _evtAnomalySpawn.RaiseEvent(data, NetworkingEvents.RaiseOthers, SendOptions.SendReliable);
        }

        public static void BroadcastAnomalyState(int viewId, float currentValue, float originalValue, float meterA, float meterB, string statusNote)
        {
            if (_evtAnomalyState == null || !SemiFunc.IsMultiplayer() || viewId <= 0) return;
            object[] data = { viewId, currentValue, originalValue, meterA, meterB, statusNote ?? string.Empty };
            // Sent unreliably, unlike the other events, so a state update can be lost or arrive
            // out of order. Receivers keep whatever arrived last.
            _evtAnomalyState.RaiseEvent(data, NetworkingEvents.RaiseOthers, SendOptions.SendUnreliable);
        }

        public static void BroadcastLevelState(ContrabandIncidentType incident, SyndicateContract contract, int hostPerkMask)
        {
            if (_evtLevelState == null || !SemiFunc.IsMultiplayer()) return;
            // A null contract is sent as an empty id, zero amounts and false flags, so the handler
            // always sees eight entries.
            object[] data =
            {
                (int)incident,
                contract?.Id ?? string.Empty,
                contract?.TargetAmount ?? 0,
                contract?.RewardCurrency ?? 0,
                contract?.CurrentProgress ?? 0,
                contract?.Completed ?? false,
                contract?.Failed ?? false,
                hostPerkMask
            };
            _evtLevelState.RaiseEvent(data, NetworkingEvents.RaiseOthers, SendOptions.SendReliable);
        }

        public static void BroadcastToastBonus(string title, string subtitle, Color color, int soundKind)
        {
            if (_evtToastBonus == null || !SemiFunc.IsMultiplayer()) return;
            // Only red, green and blue are sent. The receiver builds a new Color from them, which
            // has alpha 1.
            object[] data = { title, subtitle, color.r, color.g, color.b, soundKind };
            _evtToastBonus.RaiseEvent(data, NetworkingEvents.RaiseOthers, SendOptions.SendReliable);
        }

        public static void BroadcastEffectPulse(int viewId, PulseEffectKind kind, Vector3 pos, int extraInt = 0)
        {
            if (_evtEffectPulse == null || !SemiFunc.IsMultiplayer()) return;
            // The Vector3 goes into the payload as is. The handler substitutes the zero vector if
            // it arrives as another type. No view id check is made here, because some pulse kinds
            // work without a live object.
            object[] data = { viewId, (int)kind, pos, extraInt };
            _evtEffectPulse.RaiseEvent(data, NetworkingEvents.RaiseOthers, SendOptions.SendReliable);
        }

        public static void RequestFullStateFromHost()
        {
            if (_evtRequestFullState == null || !SemiFunc.IsMultiplayer() || SemiFunc.IsMasterClient()) return;
            // The payload 1 is never read. Only the master client receives the request, and the
            // master itself never sends one.
            _evtRequestFullState.RaiseEvent(1, NetworkingEvents.RaiseMasterClient, SendOptions.SendReliable);
        }

        private static void HandleAnomalySpawn(EventData eventData)
        {
            // A malformed payload that makes a Convert call throw is caught and logged as a
            // warning, so it never escapes the event callback.
            try
            {
                // Payloads shorter than five entries are ignored without a log message.
                if (eventData.CustomData is not object[] data || data.Length < 5) return;
                int viewId = Convert.ToInt32(data[0]);
                var type = (AnomalyType)Convert.ToInt32(data[1]);
                float baseVal = Convert.ToSingle(data[2]);
                float curVal = Convert.ToSingle(data[3]);
                int seed = Convert.ToInt32(data[4]);
                bool overcharged = data.Length >= 6 && Convert.ToBoolean(data[5]);
                RunSessionManager.ApplySyncedAnomaly(viewId, type, baseVal, curVal, seed, overcharged);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"HandleAnomalySpawn error: {ex.Message}");
            }
        }

        private static void HandleAnomalyState(EventData eventData)
        {
            try
            {
                if (eventData.CustomData is not object[] data || data.Length < 6) return;
                int viewId = Convert.ToInt32(data[0]);
                float curVal = Convert.ToSingle(data[1]);
                float origVal = Convert.ToSingle(data[2]);
                float meterA = Convert.ToSingle(data[3]);
                float meterB = Convert.ToSingle(data[4]);
                // A note that is missing or not a string becomes the empty string.
                string note = data[5] as string ?? string.Empty;
                RunSessionManager.ApplySyncedAnomalyState(viewId, curVal, origVal, meterA, meterB, note);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"HandleAnomalyState error: {ex.Message}");
            }
        }

        private static void HandleLevelState(EventData eventData)
        {
            try
            {
                // All eight entries are required. The BroadcastLevelState layout always supplies
                // them.
                if (eventData.CustomData is not object[] data || data.Length < 8) return;
                var incident = (ContrabandIncidentType)Convert.ToInt32(data[0]);
                string contractId = data[1] as string ?? string.Empty;
                int target = Convert.ToInt32(data[2]);
                int reward = Convert.ToInt32(data[3]);
                int progress = Convert.ToInt32(data[4]);
                bool completed = Convert.ToBoolean(data[5]);
                bool failed = Convert.ToBoolean(data[6]);
                int mask = Convert.ToInt32(data[7]);
                RunSessionManager.ApplySyncedLevelState(incident, contractId, target, reward, progress, completed, failed, mask);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"HandleLevelState error: {ex.Message}");
            }
        }

        private static void HandleToastBonus(EventData eventData)
        {
            try
            {
                if (eventData.CustomData is not object[] data || data.Length < 6) return;
                string title = data[0] as string ?? string.Empty;
                string subtitle = data[1] as string ?? string.Empty;
                float r = Convert.ToSingle(data[2]);
                float g = Convert.ToSingle(data[3]);
                float b = Convert.ToSingle(data[4]);
                var color = new Color(r, g, b);
                int soundKind = Convert.ToInt32(data[5]);
                RunSessionManager.PushToast(title, subtitle, color, 5.2f);
                // Values 1 to 3 each choose a sound. Any other value, including 0, shows the toast
                // with no sound.
                switch (soundKind)
                {
                    case 1:
                        ProceduralSfx.PlayComboFanfare();
                        break;
                    case 2:
                        ProceduralSfx.PlayContractComplete();
                        break;
                    case 3:
                        ProceduralSfx.PlayScanPing();
                        break;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"HandleToastBonus error: {ex.Message}");
            }
        }

        private static void HandleEffectPulse(EventData eventData)
        {
            try
            {
                if (eventData.CustomData is not object[] data || data.Length < 4) return;
                int viewId = Convert.ToInt32(data[0]);
                var kind = (PulseEffectKind)Convert.ToInt32(data[1]);
                // A position that did not arrive as a Vector3 falls back to the world origin.
                Vector3 pos = data[2] is Vector3 v ? v : Vector3.zero;
                int extra = Convert.ToInt32(data[3]);
                // The lookup can return null for an unknown view id. The null-conditional calls
                // below then skip visuals, while sounds and shake still play at pos.
                var live = RunSessionManager.FindByViewId(viewId);

                switch (kind)
                {
                    case PulseEffectKind.ParticleBurst:
                        // A non-positive extra falls back to 16 particles, so the default extraInt
                        // of 0 gives 16.
                        live?.Visuals?.BurstParticles(extra > 0 ? extra : 16);
                        break;
                    case PulseEffectKind.VolatileExplosion:
                        // The detonation is recorded on every receiving client before the sound,
                        // the camera shake and a fixed 32-particle burst.
                        RunSessionManager.RecordVolatileDetonation();
                        ProceduralSfx.PlayExplosion(pos);
                        SemiFunc.CameraShakeDistance(pos, 5.5f, 0.85f, 4f, 22f);
                        live?.Visuals?.BurstParticles(32);
                        break;
                    case PulseEffectKind.AudioProfile:
                        // Here extra carries an AnomalyAudioProfile value cast to int by the
                        // sender.
                        ProceduralSfx.PlayAtPoint((AnomalyAudioProfile)extra, pos, 0.9f, 1f, 18f);
                        break;
                    case PulseEffectKind.StabilizerVent:
                        ProceduralSfx.PlayAtPoint(AnomalyAudioProfile.CryoShimmer, pos, 1f, 1f, 18f);
                        live?.Visuals?.BurstParticles(20);
                        break;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"HandleEffectPulse error: {ex.Message}");
            }
        }

        private static void HandleRequestFullState(EventData eventData)
        {
            // Only the master client or a singleplayer session answers. This handler has no try
            // block, so an exception from the rebroadcast is not caught here.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            RunSessionManager.BroadcastFullStateToClients();
        }
    }
}
